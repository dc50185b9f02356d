using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Renmeza.Torridon.Terminal {
    /// <summary>
    /// Telnet-style terminal link over a plain TCP socket, with a 6 s connect wait and a 3 s
    /// default read and write timeout.
    /// </summary>
    public class TelnetComms : ITerminalComms {
        IPAddress mIpAddr;
        Socket mSocket;
        IPEndPoint mEndPoint;
        NetworkStream mTelnetPort;
        int mPort;

        List<string> mLastErrors;

        public TelnetComms(string Target, int Port) {
            // A literal address is used as given, and any other text is resolved through DNS,
            // taking the first IPv4 address returned.
            if (!IPAddress.TryParse(Target, out mIpAddr)) {
                //Failed to parse, so try a DNS lookup
                IPAddress[] addrs = Dns.GetHostAddresses(Target);
                if (addrs != null && addrs.Length > 0) {
                    mIpAddr = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
            }

            mPort = Port;
            mLastErrors = new List<string>();
        }

        /// <summary>
        /// Discards all bytes in the data buffer
        /// </summary>
        private void DiscardInBuffer() {
            // This drains only bytes that have already arrived, so a reply still in transit can be
            // left behind to be read later.
            while (mTelnetPort.DataAvailable) {
                mTelnetPort.ReadByte();
            }
        }


        /// <summary>
        /// Writes a string to the telnet
        /// </summary>
        /// <param name="SendStr">String to send</param>
        private void WriteString(string SendStr) {
            // The byte count is the string length, which only matches the encoded length because
            // ASCII gives one byte per character.
            mTelnetPort.Write(Encoding.ASCII.GetBytes(SendStr), 0, SendStr.Length);
            // Every write costs a fixed 100 ms pause before the caller can start reading.
            Thread.Sleep(100);  //Just to give the other side a chance to kick off any actions
        }

        /// <summary>
        /// Reads bytes from the port until a stop char is found, or timeout
        /// </summary>
        /// <param name="StopChar">Char to stop at</param>
        /// <returns></returns>
        private string ReadTo(char StopChar) {
            byte[] ReadBuffer = new byte[1];
            List<byte> FullBuffer = new List<byte>();
            int BytesRead = 0;

            byte[] ReturnData;

            //Read until we meet stop char
            try {
                while (true) {
                    BytesRead = mTelnetPort.Read(ReadBuffer, 0, 1);
                    // A Read that returns 0 means the peer has closed, and it ends the loop the
                    // same way as the stop char.
                    if (ReadBuffer[0] == (StopChar) || BytesRead == 0) {
                        break;
                    }
                    FullBuffer.Add(ReadBuffer[0]);
                }
                //Create a return buffer
                if (FullBuffer.Count > 0) {
                    ReturnData = new byte[FullBuffer.Count];
                    FullBuffer.CopyTo(ReturnData, 0);

                } else {
                    ReturnData = null;
                }
            } catch {
                // Any read failure, including the stream's ReadTimeout expiring, comes out here as
                // this single generic exception.
                throw new Exception("Read probably timed out");
            }

            //Convert bytes to string
            if (ReturnData != null) {
                return Encoding.ASCII.GetString(ReturnData);
            }

            return null;
        }

        /// <summary>
        /// Discard the next line from the buffer
        /// </summary>
        private bool DiscardNextLine(string ExpectedLine) {
            try {
                String temp;

                temp = ReadLine();

                if (ExpectedLine == null) {
                    return true;
                } else if (temp.Trim() == ExpectedLine.Trim()) {
                    return true;
                } else {
                    throw new Exception("Discarded line does not match expected");
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Read the next line, either waiting for a new line, or timimng out
        /// </summary>
        /// <returns>String of line read</returns>
        private string ReadLine() {
            string rtn = null;

            rtn = ReadTo('\n');

            if (rtn != null) {
                rtn.TrimEnd('\r');
            }

            return rtn;
        }


        /// <summary>
        /// interface method implementation
        /// </summary>
        /// <returns></returns>
        public bool OpenPort() {
            // done starts as true, so it only turns false on a connect timeout or an exception.
            bool done = true; bool connectSuccess = false;
            IAsyncResult Output;
            
            try {
                mLastErrors.Clear();

                //Tidy up if we are already open
                if (mTelnetPort != null) {
                    mTelnetPort.Close();
                    mTelnetPort = null;
                }

                if (mSocket != null) {
                    mSocket.Close();
                    mSocket = null;
                }

                // An IPv4 stream socket is used, so an address resolved only to IPv6 will not
                // connect.
                mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                mEndPoint = new IPEndPoint(mIpAddr, mPort);
                        
                Output = mSocket.BeginConnect(mEndPoint, null, null);
                // Waits up to 6000 ms for the connect to finish. On timeout the socket is closed
                // and the call fails.
                connectSuccess = Output.AsyncWaitHandle.WaitOne(6000, true);
                if (connectSuccess) {
                    
                    mTelnetPort = new NetworkStream(mSocket);
                    mTelnetPort.ReadTimeout = 3000;
                    mTelnetPort.WriteTimeout = 3000;
                    // Gives the far end a second to settle after the connect before any command is
                    // sent.
                    Thread.Sleep(1000);

                } else {
                    mSocket.Close();
                    done = false;
                    mLastErrors.Add("ERROR: Timed out while opening socket");
                }                
            } catch {                
                done = false;                
                mLastErrors.Add("ERROR: Crashed while opening port");
            }

            return done;
        }

        /// <summary>
        /// interface method implementation
        /// </summary>
        public void Close() {
            if (mTelnetPort != null) {
                mTelnetPort.Close();
                mTelnetPort = null;
            }

            if (mSocket != null) {
                mSocket.Close();
                mSocket = null;
            }

            // Short pause after closing, before the port can be opened again.
            Thread.Sleep(200);
        }



        /// <summary>
        /// interface method implementation
        /// </summary>
        public bool IsPortOpen {
            // Only the stream is checked here, not whether the peer is still connected.
            get { return mTelnetPort != null; }
        }


        /// <summary>
        /// Sends one command, checks its echo, and collects the reply lines up to the '&gt;'
        /// prompt. Timeout is in ms and replaces the stream's ReadTimeout only for this call.
        /// </summary>
        public bool RunCommand(string Command, uint Timeout, out List<string> Responses) {
            bool error = false;

            int InitialTimeout = 500;
            Responses = new List<string>();
        
            mLastErrors.Clear();
            try {
                // The previous timeout is saved first so that the finally block can put it back.
                InitialTimeout = mTelnetPort.ReadTimeout;
                mTelnetPort.ReadTimeout = (int)Timeout;
                
                //Remove any old content.
                DiscardInBuffer();

                System.Diagnostics.Debugger.Log(1, "Comms", "OUT: " + Command + "\n");

                //Send the command to the device
                WriteString(Command + "\r\n");

                //Read back confirming the command (echo)
                if (!DiscardNextLine(Command + "\r\n")) {
                    mLastErrors.Add("BAD ECHO");
                    error = true;
                }
                                
                //Read the response up to the prompt;
                string Data;
                try {
                    // The text is read up to the '>' prompt, and the '>' itself is dropped.
                    Data = ReadTo('>');
                } catch {
                    throw new Exception("NO RESPONSE");
                }

                //Split any reponse into seperate lines (include cmd> prompt for parsing later)
                if (Data != null && Data.Length > 0) {
                    char[] sep = { '\r', '\n' };
                    // CR and LF are split separately, so a "\r\n" pair produces an empty string
                    // that the length check below skips.
                    string[] lines = Data.Split(sep);
                    foreach (String line in lines) {
                        if (line.Length > 0) {
                            Responses.Add(line);
                            System.Diagnostics.Debugger.Log(1, "Comms", "IN: " + (line + "\n"));
                        }
                    }
                } else {
                    throw new Exception("NO RESPONSE");
                }

                //If there is anything left in the input buffer, discard it, then the comms should be clean.
                DiscardInBuffer();
                
            } catch(Exception ex) {
                mLastErrors.Add("ERROR:" + ex.Message);
                error = true;
            
            } finally {
                if (mTelnetPort != null) mTelnetPort.ReadTimeout = InitialTimeout;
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
            // The link counts as working only when the first reply line to "hello?" is longer than
            // 5 characters.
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
                    RunCommand("conf term user",1000,out data);
                    //and retry connection
                    if (RunCommand("hello?", 1000, out data)) {
                        if (data != null && data.Count >= 1 && data[0].Length > 5) {
                            return true;
                        } else {
                            return false;
                        }
                    }
                    else {
                        return false;
                    }
                } else {
                    //return the failure
                    return false;
                }
            }
        }

        /// <summary>
        /// interface method implementation
        /// </summary>
        /// <returns></returns>
        public List<string> GetLastError() {
            // This is the live list, and it is cleared at the start of the next OpenPort or
            // RunCommand.
            return mLastErrors;
        }

        public IPAddress TargetIp {
            get {
                return mIpAddr;
            }
        }
    }
}
