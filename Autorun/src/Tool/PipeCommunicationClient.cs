/*
 * Client end of a named pipe that reports progress to a pipe server as fixed-size text frames. A
 * constructor builds the NamedPipeClientStream with a StreamWriter over it, and connects at once
 * when asked; otherwise ConnectClient must run before anything can be sent. SetSteps,
 * ReportProgress and ReportFinish each check IsConnected, then send "STEPS=n", "STEP=n" or
 * "FINISH" through SendMessage. SendMessage wraps the text in start and end tags and pads it with
 * NUL characters to 1024 characters. Errors while creating, connecting or closing are only logged,
 * while send errors are shown in a message box.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using Autorun.Tool.Logging;

namespace Autorun.Tool
{
    class PipeCommunicationClient
    {
        private NamedPipeClientStream _PipeClient;
        private StreamWriter _PipeWriter;

        private string _PipeName { get; set; }

        private readonly string PIPE_MESSAGE_START = "<msg:start>";
        private readonly string PIPE_MESSAGE_END = "<msg:end>";
        /// <summary>
        /// Frame length counted in characters, not bytes. The StreamWriter encodes them as UTF-8 by
        /// default, so non-ASCII text makes the frame longer in bytes.
        /// </summary>
        private readonly int PIPE_MESSAGE_MAX_LENGTH = 1024;

        /// <summary>
        /// With AutoConnect true, the constructor blocks in ConnectClient until a server on this
        /// pipe name accepts, because Connect is called without a timeout.
        /// </summary>
        public PipeCommunicationClient(bool AutoConnect)
        {
            _PipeName = "PPDFSetupLauncherPipe";
            CreatePipeClient();
            if (AutoConnect)
            {
                ConnectClient();
            }
        }

        public PipeCommunicationClient(string PipeName, bool AutoConnect)
        {
            this._PipeName = PipeName;
            CreatePipeClient();
            if (AutoConnect)
            {
                ConnectClient();
            }
        }

        private void CreatePipeClient()
        {
            try
            {
                // The one-argument constructor targets the local machine with a two-way pipe.
                // Constructing does not open the pipe, so this step succeeds even when no server
                // exists yet.
                _PipeClient = new NamedPipeClientStream(this._PipeName);
                _PipeWriter = new StreamWriter(_PipeClient);
            }
            catch (Exception e)
            {
                Log.WriteError("Failed to create pipe server.");
                Log.WriteError(e.Message);
            }
        }

        /// <summary>
        /// Connect without a timeout waits until the server is available. Failures, including a
        /// client that was never created, are only logged, so IsConnected is the way to learn
        /// whether this worked.
        /// </summary>
        public void ConnectClient()
        {
            try
            {
                if (_PipeClient == null)
                {
                    throw new Exception("No pipe client was created. It is 'null'.");
                }
                _PipeClient.Connect();

            }
            catch (Exception e)
            {
                Log.WriteError("Unable to connent to the pipe server.");
                Log.WriteError(e.Message);
            }
        }

        /// <summary>
        /// The stream is disposed, so ConnectClient cannot reopen it afterwards; sending again
        /// needs a new PipeCommunicationClient.
        /// </summary>
        public void DisconnectClient()
        {
            try
            {
                _PipeClient.Close();
                _PipeClient.Dispose();
            }
            catch (Exception e)
            {
                Log.WriteError("Unable to close the pipe client.");
                Log.WriteError(e.Message);
            }
        }

        public bool IsConnected()
        {
            return (_PipeClient != null && _PipeClient.IsConnected) ? true : false;
        }

        private bool SendMessage(string message)
        {
            bool bSuccess = true;
            try
            {
                Log.WriteInfo("Sending pipe message '{0}'", new object[] { message });

                // Example: "STEP=3" has 6 characters and the tags add 11 and 9, giving 26, so 998
                // NUL characters follow and the frame is exactly 1024 characters. A message longer
                // than 1004 characters makes nCharsLeft negative, so StringBuilder.Insert throws;
                // the catch shows the error and returns false.
                string sMessage = string.Format("{0}{1}{2}", PIPE_MESSAGE_START, message, PIPE_MESSAGE_END);
                int nCharsLeft = PIPE_MESSAGE_MAX_LENGTH - sMessage.Length; 
                sMessage += new StringBuilder().Insert(0, "\0", nCharsLeft).ToString();

                _PipeWriter.Write(sMessage);
                // Flush pushes the frame into the pipe at once; without it the StreamWriter could
                // keep it in its buffer.
                _PipeWriter.Flush();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Each of the three report methods returns false without sending when the pipe is not
        /// connected, and otherwise passes on SendMessage's result.
        /// </summary>
        public bool SetSteps(int steps)
        {
            if (IsConnected() == false)
            {
                return false;
            }

            return SendMessage(string.Format("STEPS={0}", steps));
        }

        public bool ReportProgress(int progressValue)
        {
            if (IsConnected() == false)
            {
                return false;
            }
            
            return SendMessage(string.Format("STEP={0}", progressValue));
        }

        public bool ReportFinish()
        {
            if (IsConnected() == false)
            {
                return false;
            }

            return SendMessage(string.Format("FINISH"));
        }
    }
}
