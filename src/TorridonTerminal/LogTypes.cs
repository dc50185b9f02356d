/*
 * Log line kinds, and a connection choice whose explicit values 0, 1 and 2 map Serial, USB and
 * Telnet.
 */
namespace TorridonTerminal {
    public enum CommsLogLine_Type {
        BlockComment,
        LineComment,
        Command,
        SettingQuery,
        StatusQuery,
        StatusQueryComment,
        SystemError,
        ResponseError
    }

    enum CommsSelection {
        Serial = 0,
        USB = 1,
        Telnet = 2
    }
}
