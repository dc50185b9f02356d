using System.Collections.Generic;

namespace Renmeza.Torridon.Terminal {
    /// <summary>
    /// Shared by the serial, telnet and USB links. RunCommand returns false on failure, and the
    /// reasons are in GetLastError.
    /// </summary>
    public interface ITerminalComms {
        //abstract comms interface used in factory.
        bool OpenPort();
        void Close();
        bool IsPortOpen { get; }

        /// <summary>
        /// Timeout is in milliseconds.
        /// </summary>
        bool RunCommand(string Command, uint Timeout ,out List<string> Responses);

        //Check that the comms are operational
        bool CheckComms();
        List<string> GetLastError();
    }
}
