using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace Renmeza.Torridon.Terminal {
    /// <summary>
    /// Serial terminal link at 19200 baud, 8 data bits, no parity and one stop bit, with optional
    /// RTS/CTS handshake.
    /// </summary>
    public class UsartComms : ITerminalComms {

        //Serial port class
        SerialPort mSerialPort;
        bool mIgnoreNulls;

        List<string> mLastErrors;

        public UsartComms( string ComPort, bool HwHandshake) {
            mSerialPort = new SerialPort();
            mSerialPort.PortName = ComPort;
            mSerialPort.BaudRate = 19200;
            mSerialPort.WriteTimeout = 1000;
            mSerialPort.StopBits = StopBits.One;
            mSerialPort.ReadTimeout = 1000;
            mSerialPort.Parity = Parity.None;
            if (HwHandshake) {
                // RequestToSend selects RTS/CTS hardware flow control.
                mSerialPort.Handshake = Handshake.RequestToSend;
            } else {
                mSerialPort.Handshake = Handshake.None;
            }
            mSerialPort.DataBits = 8;

            mIgnoreNulls = false;
          
            mLastErrors = new List<string>();

        }

        /// <summary>
        /// IgnoreNulls strips '\0' characters from the echo and from the reply before they are
        /// compared or split.
        /// </summary>
        public UsartComms(String ComPort, bool HwHandshake, bool IgnoreNulls) 
            : this(ComPort, HwHandshake) {

                mIgnoreNulls = IgnoreNulls;

        }

        /// <summary>
        /// Discard the next line from the buffer
        /// </summary>
        private bool DiscardNextLine(string ExpectedLine) {
            try {
                String temp;

                // SerialPort.ReadLine stops at the port's NewLine, which defaults to "\n", so a
                // trailing '\r' is removed by the Trim below.
                temp = mSerialPort.ReadLine();

                if (ExpectedLine == null) {
                    return true;
                } else {
                    if (mIgnoreNulls)
                    {
                        temp = temp.Replace("\0", "");
                    }
                    if (temp.Trim() == ExpectedLine.Trim()) {
                        return true;
                    } else {
                        throw new Exception("Discarded line does not match expected");
                    }
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// OPEN PORT interface method implementation
        /// </summary>
        /// <returns></returns>
        public bool OpenPort() {
            bool done = true;
            try {
                mLastErrors.Clear();
                // If the port is already open it is closed first, so Open always starts from a
                // closed port.
                if (mSerialPort.IsOpen) {
                    mSerialPort.Close();
                }
                mSerialPort.Open();
                done = mSerialPort.IsOpen;
            } catch {
                done = false;
                mLastErrors.Add("ERROR: CRASHED ON PORT OPEN");
            }
            return done;


        }

        /// <summary>
        /// CLOSE PORT interface method implementation
        /// </summary>
        public void Close() {
            mSerialPort.Close();
        }

        /// <summary>
        /// CHECK IF PORT IS OPEN  interface method implementation
        /// </summary>
        public bool IsPortOpen {
            get {
                return mSerialPort.IsOpen;
            }
        }


        /// <summary>
        /// RUN A COMMAND AND GET RESPONSE interface method implementation
        /// Commands of mss-text-file type (not binary buffer)
        /// </summary>
        /// <param name="Command"></param>
        /// <param name="Timeout"></param>
        /// <param name="Responses"></param>
        /// <returns>True on success, else false</returns>
        public bool RunCommand(string Command, uint Timeout, out List<string> Responses) {
            bool error = false;
            int InitialTimeout = 500;

            Responses = new List<string>();

            try {
                mLastErrors.Clear();
                
                 //Change timeout, record default
                InitialTimeout = mSerialPort.ReadTimeout;
                // Casting a uint above int.MaxValue gives a negative value, which SerialPort
                // rejects. That exception lands in the catch below.
                mSerialPort.ReadTimeout = (int)Timeout;

                //Remove any outstanding data
                mSerialPort.DiscardInBuffer();
                
                //Send command
                mSerialPort.Write(Command+"\r\n");

                //echo check
                if (!DiscardNextLine(Command + "\r\n"))
                {
                    mLastErrors.Add("ERROR:BAD ECHO");
                    error = true;
                }


                //wait for and read response/prompt
                string Data;
                try {
                    // SerialPort.ReadTo throws TimeoutException when no '>' arrives within
                    // ReadTimeout.
                    Data = mSerialPort.ReadTo(">");

                    if (mIgnoreNulls)
                    {
                        Data = Data.Replace("\0", "");
                    }

                } catch {
                    throw new Exception("ERROR:NO RESPONSE");
                }

                 //Split any reponse into seperate lines (include cmd> prompt for parsing)
                if (Data != null && Data.Length > 0) {
                    char[] sep = { '\r','\n' };
                    string[] lines = Data.Split(sep);
                    foreach (String line in lines) {
                        if (line.Length > 0) {
                            Responses.Add(line);
                        }
                    }                    
                }
                else {
                    throw new Exception("ERROR:NO RESPONSE");
                }
                 
                //Remove anything left over
                mSerialPort.DiscardInBuffer();
           

            } catch (Exception ex) {
                mLastErrors.Add(ex.Message);
                error = true;
            } finally {
                mSerialPort.ReadTimeout = InitialTimeout;
            }

            if (!error) {
                return true;
            }
            return false;
        
        }


        /// <summary>
        /// Executes hello? to check the communications
        /// </summary>
        public bool CheckComms() {
            List<string> data;
            if (RunCommand("hello?", 1000, out data)) {
                if (data != null && data.Count >= 1 && data[0].Length > 5) {
                    return true;
                } else {
                    return false;
                }
            } else {
                //If the connection failed, much datad was returned
                if (data != null && data.Count > 0) {
                    //Try user mode
                    RunCommand("conf term user", 1000, out data);
                    //and retry connection
                    if (RunCommand("hello?", 1000, out data)) {
                        if (data != null && data.Count >= 1 && data[0].Length > 5) {
                            return true;
                        } else {
                            return false;
                        }
                    } else {
                        return false;
                    }
                } else {
                    //return the failure
                    return false;
                }
            }
        }

        /// <summary>
        /// GRAB LAST ERRORS interface method implementation
        /// </summary>
        /// <returns>List of string error messages</returns>
        public List<string> GetLastError() {
            return mLastErrors;
        }
    }
}
