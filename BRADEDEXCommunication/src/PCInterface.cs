using System;
using System.Threading;
using BRADEDEX.Communication.Interface;
using BRADEDEX.Communication.Framing;


namespace BRADEDEX.Communication
{
    public class PCInterface : IDisposable
    {
        public bool IsOpen => communicationInterface.IsOpen;

        protected int foundPollFrameIndex;
        protected ICom communicationInterface;

        protected byte[] PollFrame = null;

        public event ReceiveHandler Received;
        protected event ReceiveHandler PollFrameFound;

        /// <summary>
        /// AutoResetEvent starts unsignalled so SendDataOnPoll waits for a real poll;
        /// waitHandleChangePoll starts signalled so the first receive or change can proceed.
        /// </summary>
        protected readonly EventWaitHandle waitHandleSendOnPoll = new AutoResetEvent(false);
        protected readonly EventWaitHandle waitHandleChangePoll = new AutoResetEvent(true);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="communicationInterface">Communication interface</param>
        public PCInterface(ICom communicationInterface)
        {
            this.communicationInterface = communicationInterface;
            this.communicationInterface.Received += ReceiveData;
        }

        /// <summary>
        /// Receive data handler
        /// </summary>
        /// <param name="data">Data received</param>
        protected void ReceiveData(byte[] data)
        {
            //If a poll frame has been set
            //Locking for better stateless
            waitHandleChangePoll.WaitOne();
            // A poll split across calls is still detected because foundPollFrameIndex survives
            // between calls; bytes of an unfinished match are held back until a later byte decides
            // them.
            if (PollFrame != null)
            {
                try
                {
                    //Determine if the data contains a poll frame
                    for (int iData = 0; iData < data.Length; iData++)
                    {
                        //Right now searching for poll
                        if (foundPollFrameIndex < PollFrame.Length && data[iData] == PollFrame[foundPollFrameIndex])
                        {
                            //Poll with index found
                            if ((++foundPollFrameIndex) >= PollFrame.Length)
                            {
                                //Polling frame found => Reset found index
                                foundPollFrameIndex = 0;
                                //Poll frame found => Broadcast event
                                if (PollFrameFound != null)
                                {
                                    // Runs while waitHandleChangePoll is held, so a handler that calls
                                    // SetPollFrame on an open connection would wait on itself.
                                    PollFrameFound(PollFrame);
                                }
                            }
                        }
                        else if (data[iData] == PollFrame[0])
                        {
                            //Not polling
                            //The new frame is a possible start frame, broadcast old data
                            if (Received != null)
                            {
                                // The byte restarts a possible poll, so the partial match so far is
                                // released as ordinary data; with foundPollFrameIndex 0 this sends an
                                // empty array.
                                byte[] pollMatchFrame = new byte[foundPollFrameIndex]; //Data in PollFrame array not data-received-array
                                Array.Copy(PollFrame, 0, pollMatchFrame, 0, foundPollFrameIndex);
                                Received(pollMatchFrame);
                            }

                            //Reset found index and recheck the current byte
                            foundPollFrameIndex = 0;

                            //Retry data from start
                            iData--;
                        }
                        else
                        {
                            //Known data, no polling, broadcast
                            if (Received != null)
                            {
                                // On a mismatch the partial poll prefix plus the current byte is
                                // passed on, e.g. poll AA BB CC, received AA BB 11 gives listeners AA
                                // BB 11 in one array.
                                byte[] mismatch = new byte[foundPollFrameIndex+1];//Data in PollFrame array not data-received-array, +1 because of the current byte
                                Array.Copy(PollFrame, 0, mismatch, 0, foundPollFrameIndex);
                                mismatch[mismatch.Length - 1] = data[iData];
                                Received(mismatch);
                            }
                            //Reset found index
                            foundPollFrameIndex = 0;
                        }
                    }
                }
                finally
                {
                    //Free the lock, also when a handler throws
                    waitHandleChangePoll.Set();
                }
            }
            else
            {
                //Normal events if no poll frame is used
                //Free the lock
                waitHandleChangePoll.Set();

                if (Received != null)
                {
                    Received(data);
                }
            }
        }

        /// <summary>
        /// Open interface
        /// </summary>
        /// <returns>Opened or not</returns>
        public bool Open()
        {
            return communicationInterface.Open();
        }

        /// <summary>
        /// Close interface
        /// </summary>
        /// <returns>Closed or not</returns>
        public bool Close()
        {
            // A partial poll match must not carry over into data received after reopening.
            foundPollFrameIndex = 0;
            return communicationInterface.Close();
        }

        public void Dispose()
        {
            this.Close();
            ((IDisposable)communicationInterface).Dispose();
        }

        public FrameInterpreter Interpreter { get; set; }

        /// <summary>
        /// Set the byte field that represents a poll frame
        /// </summary>
        /// <param name="pollFrame">Field defining polling</param>
        public void SetPollFrame(byte[] pollFrame)
        {
            if (IsOpen)
            {
                // Taking the lock keeps a running ReceiveData from seeing the frame change halfway
                // through a search, and resets the partial match so it is not compared against the
                // new frame.
                waitHandleChangePoll.WaitOne();
                foundPollFrameIndex = 0;
            }
            PollFrame = pollFrame;
            if (IsOpen)
            {
                waitHandleChangePoll.Set();
            }
        }

        /// <summary>
        /// Sends the data after finding a poll frame
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <param name="timeout">Timeout</param>
        /// <returns>Data sent</returns>
        public bool SendDataOnPoll(byte[] data, TimeSpan? timeout = null)
        {
            bool result = false;

            if (timeout == null)
            {
                timeout = TimeSpan.FromSeconds(1);
            }

            result = IsOpen;
            if (!result)
            {
                result = Open();
            }

            if (result)
            {
                ReceiveHandler receiveHandler = null;
                bool sent = false;

                // The handler runs on the receive thread inside ReceiveData; it sends on the first
                // poll while subscribed and signals the waiting caller.
                receiveHandler = frame =>
                    {
                        if (sent)
                            return;
                        communicationInterface.Send(data);
                        sent = true;
                        waitHandleSendOnPoll.Set();
                    };
                // A signal left by a poll after an earlier call's timeout must not end this wait.
                waitHandleSendOnPoll.Reset();
                PollFrameFound += receiveHandler;
                // The return value is ignored; sent tells whether a poll arrived within the
                // timeout (default one second).
                waitHandleSendOnPoll.WaitOne((TimeSpan)timeout);
                PollFrameFound -= receiveHandler;

                result = sent;
            }
            return result;
        }

        /// <summary>
        /// Sends the data
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <returns>Data sent</returns>
        public bool SendData(byte[] data)
        {
            bool sent = IsOpen;
            if (!sent)
            {
                sent = Open();
            }
            if (sent)
            {
                communicationInterface.Send(data);
            }

            return sent;
        }
    }
}
