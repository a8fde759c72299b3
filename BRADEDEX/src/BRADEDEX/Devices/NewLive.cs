/*
 * Drives a device on a serial port at 9600 baud, 8N1, through a shared LivePCInterface. Every
 * request is a frame addressed to RS485_ADDRESS, and the first data byte of each reply is a status
 * checked against NOERROR. SendReceiveData does one send-and-wait, gathering bytes in recBuffer
 * until it finds a reply with the same command; SendReceiveStandard adds retries and the status
 * check. GetSystemData, UpdateDevice, GetAPNs and SetAPNs each fetch the shared interface for one
 * using block. APN memory is read in 127-byte blocks, written in 128-byte blocks, and parsed into
 * APNs by its separator bytes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

using BRADEDEX.Communication;
using BRADEDEX.Communication.Interface;
using BRADEDEX.Communication.Framing;
using BRADEDEX.Communication.NewLive;
using BRADEDEX.Devices.NewLiveCommunication;
using BRADEDEX.Devices.NewLiveExtensions;
using BRADEDEX.InformationTypes;
using BRADEDEX.Goodies;
using GarriLin;

namespace BRADEDEX.Devices
{
    public class NewLive
    {
        /// <summary>
        /// Serial link handed to LivePCInterface.GetLivePCInstance; it is only used when no
        /// instance is registered under ComPort yet.
        /// </summary>
        protected ICom CommunicationInterface = null;

        /// <summary>
        /// Gathers the bytes of one SendReceiveData exchange across Received callbacks. It holds at
        /// most 255 bytes, drops any bytes beyond that, and is cleared after every exchange.
        /// </summary>
        protected byte[] recBuffer = new byte[255];
        protected int recBufferPtr = 0;

        /// <summary>
        /// Set by Open and cleared by Close; the other methods fetch the shared instance
        /// themselves.
        /// </summary>
        protected LivePCInterface PCInterface { get; private set; }

        public readonly string ComPort;

        //GPRS - RS485 Size 32K
        public const int APN_MEMORY_SIZE = 32768;
        /// <summary>
        /// In APN memory, each field ends with the unit separator, each record with the record
        /// separator, and the stored list with the end-of-file byte.
        /// </summary>
        public const byte APN_MEMORY_RECORD_SEPERATOR = 0x1E; //RS
        public const byte APN_MEMORY_UNIT_SEPARATOR = 0x1F; //US
        public const byte APN_MEMORY_END_OF_FILE = 0x1A; //EOF

        public const byte PIN_STATUS_MEMORY_NEW = 0x01;
        public const byte PIN_STATUS_MEMORY_WORKING = 0x02;
        public const byte PIN_STATUS_MEMORY_WRONG = 0x03;
        /// <summary>
        /// Device address placed in every request frame built by FrameFactory.
        /// </summary>
        public const byte RS485_ADDRESS = 79;

        //One Frame of APN contains not more than 128 Byte.
        public const int MAX_APN_PAR = 128;

        
        

        public string Serialnumber { get; protected set; }
        public string SoftwareVersion { get; protected set; }
        public string HardwareVersion { get; protected set; }
        public string TestVersion { get; protected set; }
        public List<APN> APNs { get; protected set; }
        public string Host { get; protected set; }
        public ushort Port { get; protected set; }
        /// <summary>
        /// Pin code - corresponds to E_PN_PIN
        /// </summary>
        public string PinCode { get; protected set; }        

        /// <summary>
        /// Pin code status read at E_PN_PIN_STATUS
        /// </summary>
        public byte PinCodeStatus { get; protected set; }

        public string IMEI { get; protected set; }
        public string ModemSoftwareVersion { get; protected set; }

        public enum ModemStatusEnum : byte
        {
            NotInit = 0xFF, OK = 0x0, Error = 0x1, Busy = 0x2, SIMError = 0x3, PINError = 0x4, GSMError = 0x5, GPRSError = 0x6, PinNotSet = 0x7, PinWrong = 0x8, APNMissing = 0x9
        }

        /// <summary>
        /// Constructor of the NewLive Class
        /// </summary>
        /// <param name="ComPort">COM Port string to which the device is connected.</param>
        public NewLive(string ComPort)
        {
            this.ComPort = ComPort;

            // The chained assignment starts these strings empty rather than null; IMEI and
            // ModemSoftwareVersion are not set here and are only assigned by GetSystemData.
            this.Host = this.PinCode = this.TestVersion = this.HardwareVersion = this.SoftwareVersion = this.Serialnumber = string.Empty;
            this.Port = 0;
            this.PinCodeStatus = 0;
            this.APNs = new List<APN>();

            //Initialize with speed 9.6 kBaud, no Parity, 8 Data Bits, 1 Stop Bit
            this.CommunicationInterface = new Serial(this.ComPort, 9600, Parity.None, 8, StopBits.One);
        }

        

        /// <summary>
        /// Function sends data via specififed half-duplex communication interface and wait for a certain amount of time for a response.
        /// </summary>
        /// <param name="send">Frame to send.</param>
        /// <param name="waitTimeout">Value specifying how long to wait for a response. If specifed a value of 0 or lower, the package will be send without listening to a response.</param>
        /// <returns></returns>
        protected Frame SendReceiveData(Frame send, PCInterface comInterface, int waitTimeout = 300)
        {
         

            // Set by the receive handler once a valid reply frame is found; until then the sender
            // blocks on it up to the timeout.
            EventWaitHandle _waithandle = new AutoResetEvent(false);
            Frame _recFrame = null;

            //Disable the polling while the special communication is running.
            comInterface.SetPollFrame(null);

            // Accepts only frames that start with the slave delimiter and carry the command byte
            // that was sent, so replies to other commands are ignored.
            FrameInterpreter _interpreter = new FrameInterpreter();
            _interpreter.SetValidDelimiters(new byte[] { FrameFactory.STARTDELIMITERSLAVE });
            _interpreter.RestrictDelimiter = true;
            _interpreter.SetValidCommands(new byte[] { send.Command });
            _interpreter.RestrictCommand = true;            

            ReceiveHandler rcvH = delegate(byte[] data)
            {
                // The copy is clamped to the space left. Example: with recBufferPtr at 250 and 10
                // bytes arriving, only 5 are copied and the pointer stops at 255, after which
                // further bytes are dropped.
                Array.Copy(data, 0, recBuffer, recBufferPtr, Math.Min(data.Length, recBuffer.Length - recBufferPtr));
                recBufferPtr += Math.Min(data.Length, recBuffer.Length - recBufferPtr);
               
                // The whole buffer is searched again on every callback, because a reply may arrive
                // split across several callbacks.
                _recFrame = _interpreter.SearchForValidFrame(recBuffer);

                if (_recFrame != null)
                {
                    Array.Clear(recBuffer, 0, Math.Min(recBufferPtr + 1, recBuffer.Length));
                    recBufferPtr = 0;
                    _waithandle.Set();
                }
            };
            // The handler is attached before opening and sending so that no early reply bytes are
            // missed.
            comInterface.Received += rcvH;

            if (!comInterface.IsOpen)
            {
                // If the link cannot be opened, the handler is detached and null is returned,
                // which callers treat as no answer.
                if (!comInterface.Open())
                {
                    comInterface.Received -= rcvH;
                    return null;
                }
            }

            try
            {
                comInterface.SendData(send.GetByteArray());
                // The result of WaitOne is not checked; after a timeout _recFrame is still null
                // and is returned as such.
                _waithandle.WaitOne(waitTimeout);
            }
            finally
            {
                // Runs even if sending throws, so the handler never stays attached and the next
                // exchange starts with an empty buffer.
                comInterface.Received -= rcvH;

                Array.Clear(recBuffer, 0, recBuffer.Length);
                recBufferPtr = 0;
            }

         

            return _recFrame;
        }

        /// <summary>
        /// Convert or extract the APNs from a received byte array.
        /// </summary>
        /// <param name="data">Data to convert to APNs</param>
        /// <param name="indexEndOfAPNs">Index till which to extract the APNs (this value must be the end of APNs, as the component cannot know for itself)</param>
        /// <returns>True on success, false in case of an error</returns>
        protected bool ExtractAPNsFromByteArray(byte[] data, int indexEndOfAPNs)
        {
            bool _success = true;
            try
            {
                int _start = 0;
                int _end = 0;

                // Each record is cut up to and including its record separator, because
                // ExtractAPNFromByteArray needs that byte to find where the last field ends.
                while (_start < indexEndOfAPNs)
                {
                    _end = Array.IndexOf<byte>(data, APN_MEMORY_RECORD_SEPERATOR, _start);
                    // Without a further record separator, the loop stops and the result stays
                    // true.
                    if (_end == -1)
                    {
                        break;
                    }
                    byte[] _rawAPN = data.SubArray(_start, _end - _start + 1);

                    APN deviceAPN = ExtractAPNFromByteArray(_rawAPN);
                    if (deviceAPN != null)
                    {
                        APNs.Add(deviceAPN);
                        _start = _end + 1;
                    }
                    else
                    {
                        // Parsing stops at the first record that cannot be read; the records
                        // already added stay in the list and the method returns false.
                        _success = false;
                        break;
                    }
                }
            }
            catch
            {
                // Any exception gives false, and records added before it remain in APNs.
                _success = false;
            }
            return _success;
        }

        /// <summary>
        /// Extract a single APN from a byte array.
        /// </summary>
        /// <param name="data">Bytes to convert</param>
        /// <returns>APN read from the bytes, or null in case of an error.</returns>
        protected APN ExtractAPNFromByteArray(byte[] data)
        {
            //Parser pointer
            int _start = 0;
            int _end;

            string
                _PLMN = string.Empty
                , _user = string.Empty
                , _pass = string.Empty
                , _name = string.Empty
                , _authentication = "NONE";
            
            try
            {
                // Fields are read in the order PLMN, name, user, password and an optional
                // authentication, which is the order APNExtender.GetByteArray writes them in.
                _end = Array.IndexOf<byte>(data, APN_MEMORY_UNIT_SEPARATOR, _start);
                // A missing unit separator makes the record unreadable; a result of 0 leaves the
                // field empty.
                if (_end < 0)
                    return null;
                if (_end > 0)
                {
                    _PLMN = ASCIIEncoding.ASCII.GetString(data.SubArray(_start, _end - _start));
                }
                _start = _end + 1;

                _end = Array.IndexOf<byte>(data, APN_MEMORY_UNIT_SEPARATOR, _start);
                if (_end < 0)
                    return null;
                if (_end > 0)
                {
                    _name = ASCIIEncoding.ASCII.GetString(data.SubArray(_start, _end - _start));
                }
                _start = _end + 1;

                _end = Array.IndexOf<byte>(data, APN_MEMORY_UNIT_SEPARATOR, _start);
                if (_end < 0)
                    return null;
                if (_end > 0)
                {
                    _user = ASCIIEncoding.ASCII.GetString(data.SubArray(_start, _end - _start));
                }
                _start = _end + 1;

                // A unit separator after the password means an authentication field follows.
                // Otherwise the password runs to the record separator and _authentication keeps
                // "NONE". Example: "P US N US U US W RS" yields password "W" and authentication
                // "NONE".
                int _authEnd = Array.IndexOf<byte>(data, APN_MEMORY_UNIT_SEPARATOR, _start);
                bool containsAuthentication = _authEnd > 0;

                if (_authEnd > 0)
                    _end = _authEnd;
                else 
                    _end = Array.IndexOf<byte>(data, APN_MEMORY_RECORD_SEPERATOR, _start);

                // If neither separator is found, _end is -1 and the password stays empty.
                if (_end > 0)
                {
                    _pass = ASCIIEncoding.ASCII.GetString(data.SubArray(_start, _end - _start));
                }
                _start = _end + 1;

                if (containsAuthentication)
                {                    
                    _end = Array.IndexOf<byte>(data, APN_MEMORY_RECORD_SEPERATOR, _start);
                    if (_end > 0)
                    {
                        _authentication = ASCIIEncoding.ASCII.GetString(data.SubArray(_start, _end - _start));
                    }
                    _start = _end + 1;
                }

                // The constructor takes the name first and the PLMN fourth, which differs from the
                // order of the fields in the bytes.
                return new APN(_name, _user, _pass, _PLMN, _authentication);
            }
            catch
            { 
                // In case an error occured. Something different than the expected got sent or something is missing.
                return null;
            }
        }

        /// <summary>
        /// Open communication with device.
        /// </summary>
        public void Open()
        {
            // The instance is fetched only once; further calls keep the existing reference until
            // Close.
            if (PCInterface == null)
            {
                PCInterface = LivePCInterface.GetLivePCInstance(CommunicationInterface, this.ComPort);
            }
        }

        /// <summary>
        /// Close communication with device.
        /// </summary>
        public void Close()
        {
            if (PCInterface != null)
            {
                // Disposing removes the instance from the shared registry, so the next Open gets a
                // new one unless another caller has registered one under the same port.
                PCInterface.Dispose();
                PCInterface = null;
            }
        }

        /// <summary>
        /// Reads out all necessary device data.
        /// </summary>
        /// <returns>True on success or false in case of an error.</returns>
        public bool GetSystemData()
        {
            bool _success = false;
            try
            {
                // Disposing at the end of this block closes the link; the shared instance stays in
                // the registry until Close.
                using (LivePCInterface _interface = LivePCInterface.GetLivePCInstance(CommunicationInterface, this.ComPort))
                {
                    // Reply layout: Data[0] is the status, Data[1] and Data[2] are the software
                    // and hardware versions as two nibbles (0x23 gives "2.3"), Data[3..5] is the
                    // serial number as hex, Data[6..20] is a 15-character ASCII IMEI, and
                    // Data[21..35] is the modem software version.
                    Frame sndFrame = FrameFactory.GetParameterRequestFrame(RS485_ADDRESS);
                    Console.WriteLine(">> " + sndFrame);
                    Frame rcvFrame = SendReceiveData(sndFrame, _interface);
                    if (rcvFrame != null)
                        Console.WriteLine("<< " + rcvFrame);
                    else
                        Console.WriteLine("<< nothing");

                    if (rcvFrame != null && rcvFrame.Data[0] == FrameFactory.NOERROR)
                    {
                        //Software and Hardware versions
                        int pointer = 1;
                        SoftwareVersion = ((rcvFrame.Data[pointer] & 0xF0) >> 4).ToString() + "." + ((rcvFrame.Data[pointer]) & 0x0F).ToString();
                        HardwareVersion = ((rcvFrame.Data[pointer + 1] & 0xF0) >> 4).ToString() + "." + ((rcvFrame.Data[pointer + 1]) & 0x0F).ToString();
                        Serialnumber = rcvFrame.Data.SubArray(pointer + 2, 3).ToHexString();

                        IMEI = Encoding.ASCII.GetString(rcvFrame.Data.SubArray(pointer + 5, 15));
                        ModemSoftwareVersion = Encoding.ASCII.GetString(rcvFrame.Data.SubArray(pointer + 20, 15));
                        _success = true;

                    }

                    // The second request is sent even if the first one failed; its reply contains
                    // the test version as one ASCII character at Data[12].
                    sndFrame = FrameFactory.GetDeviceInfoRequestFrame(RS485_ADDRESS);
                    Console.WriteLine(">> " + sndFrame);
                    rcvFrame = SendReceiveData(sndFrame, _interface);
                    if (rcvFrame != null)
                        Console.WriteLine("<< " + rcvFrame);
                    else
                        Console.WriteLine("<< nothing");
                    if (rcvFrame != null && rcvFrame.Data[0] == FrameFactory.NOERROR)
                    {
                        //Scan code or Test version
                        TestVersion = Encoding.ASCII.GetString(new byte[] { rcvFrame.Data[12] });
                    }
                    else
                    {
                        // Success needs both replies.
                        _success = false;
                    }

                }
            }
            catch(Exception e)
            {
                // A reply that is too short makes the indexing throw; the exception lands here and
                // the result is false.
                Console.WriteLine(e.Message);
                _success = false;
            }

            return _success;
        }

        protected bool SendReceiveStandard(Frame frame, PCInterface _interface, int retries = 0, int waitForAnswerTimeout = -1)
        {
            // Same as the overload below, with the reply discarded.
            return SendReceiveStandard(frame, out _, _interface, retries, waitForAnswerTimeout);
        }

        protected bool SendReceiveStandard(Frame frame, out Frame response, PCInterface _interface, int retries = 0, int waitForAnswerTimeout = -1)
        {
            bool _success = false;
            try
            {
                // The loop sends once plus up to `retries` more times and stops at the first
                // NOERROR reply. Example: retries 3 allows 4 sends, because the postfix decrement
                // is tested before it decrements, giving 3>0, 2>0, 1>0 and then 0>0.
                do
                {
                    Frame rcvFrame;
                    // A timeout of 0 or less uses the 300 ms default of SendReceiveData.
                    if (waitForAnswerTimeout > 0)
                        rcvFrame = SendReceiveData(frame, _interface, waitForAnswerTimeout);
                    else
                        rcvFrame = SendReceiveData(frame, _interface);
                    // response holds the last reply received, which may be null or a frame with an
                    // error status when the method returns false.
                    response = rcvFrame;
                    if (rcvFrame != null && rcvFrame.Data[0] == FrameFactory.NOERROR)
                        _success = true;

                    if (!_success)
                    {
                        // In a do-while loop, continue jumps to the retry condition rather than
                        // back to the top of the body.
                        continue;
                    }
                    break;


                } while (retries-- > 0);
            }
            catch (Exception e)
            {
                response = null;
                Console.WriteLine(e.Message);
                _success = false;
            }
            return _success;
        }

        public bool InitializeUpdate(PCInterface _interface, uint fileLength, ushort crc)
        {
            // Initialization is allowed a longer 2000 ms wait per send, with up to 4 sends.
            return this.SendReceiveStandard(FrameFactory.GetInitializeUpdateRequestFrame(RS485_ADDRESS, fileLength, crc), _interface, 3, 2000);
        }

        public bool SendFWData(PCInterface _interface, ushort packetNumber, byte[] data)
        {
            return this.SendReceiveStandard(FrameFactory.GetUpdateDataRequestFrame(RS485_ADDRESS, data, packetNumber), _interface, 3);
        }

        public bool StartUpdate(PCInterface _interface)
        {
            return this.SendReceiveStandard(FrameFactory.GetStartUpdateRequestFrame(RS485_ADDRESS), _interface, 3);
        }

        public delegate void UpdateProcessEventHandler(NewLive sender, int percentDone);
        public delegate void UpdateProcessFinishedEventHandler(NewLive sender);
        public event UpdateProcessEventHandler UpdateProcessReport;
        public event UpdateProcessFinishedEventHandler UpdateFinished;

        public bool UpdateDevice(string pathToFile)
        {
            bool _success = false;

            // A missing file returns false before any link is fetched.
            if (!File.Exists(pathToFile))
            {
                return false;
            }

            try
            {
                using (LivePCInterface _interface = LivePCInterface.GetLivePCInstance(CommunicationInterface, this.ComPort))
                {
                    byte[] fileArray = File.ReadAllBytes(pathToFile);
                    int length = fileArray.Length;
                    // The CRC of the whole file is sent together with the length in the initialize
                    // frame.
                    ushort crc = Crc16.CRC_calc(fileArray);

                    // Files over 512000 bytes are rejected without contacting the device.
                    if (length <= 512000)
                        _success = true;

                    if (_success)
                        _success = InitializeUpdate(_interface, (uint)length, crc);

                    if (_success)
                    {
                        ushort packetCounter = 0;
                        int _progress = 0;
                        if (UpdateProcessReport != null)
                            UpdateProcessReport(this, _progress);
                        // The file is sent in packets of MAX_APN_PAR bytes, with a shorter last
                        // packet. The loop ends at the first packet that still fails after 3
                        // SendFWData calls, which is up to 12 sends.
                        for (int offset = 0; _success && (offset < length); offset += MAX_APN_PAR)
                        {
                            int bytesLeft = length - offset;                            

                            int retries = 0;
                            while (retries < 3)
                            {
                                _success = SendFWData(_interface, packetCounter, fileArray.SubArray(offset, Math.Min(bytesLeft, MAX_APN_PAR)));

                                if (_success)
                                {
                                    //MAX_APN_PAR bytes per packet: percent done = 100 * MAX_APN_PAR * packetCounter / file length
                                    int percentDone = Convert.ToInt32(Math.Round((double)MAX_APN_PAR / length * packetCounter * 100));                                    
                                    // Progress is reported only when it rises, so a rounded value
                                    // that repeats is not reported twice.
                                    if (percentDone > _progress)
                                    {
                                        _progress = percentDone;
                                        if (UpdateProcessReport != null)
                                            UpdateProcessReport(this, _progress);
                                    }
                                    break;
                                }

                                // This part is only reached if the transmission failed. Otherwise break would've taken place beforehand
                                // In case retries should ever reach three, the loop will end.
                                retries++;
                            }

                            // Packets are numbered from 0, one number per packet offset.
                            packetCounter++;
                        }
                    }

                    // The device is told to start the update only after every packet has been
                    // acknowledged.
                    if (_success)
                        _success = StartUpdate(_interface);
                }

                
                // UpdateFinished is raised after the using block has ended.
                if (_success)
                {
                    if (UpdateFinished != null)
                        UpdateFinished(this);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                _success = false;
            }

            return _success;

        }

        public bool GetAPNs()
        {
            bool _success = true;

            // Local image of the whole APN memory; blocks are copied into it at their start
            // address.
            byte[] data = new byte[APN_MEMORY_SIZE];
            bool _finished = false;
            bool _cleared = false;

            short _startPointer = 0;
            int _index = 0;
            int tries = 0;
            // Block n is requested at address n*127. Example: block 2 starts at 254.
            int blockLength = 127; // cannot be higher than 127

            using (LivePCInterface _interface = LivePCInterface.GetLivePCInstance(CommunicationInterface, this.ComPort))
            {
                do
                {
                    Frame response;
                    // _index is post-incremented, so the first block starts at address 0.
                    _startPointer = (short)(_index++ * blockLength);

                    bool success = false;
                    tries = 0;
                    // Each block is requested up to seven times, each time as a single send with a
                    // 200 ms wait. The count left in tries decides below whether the block counts
                    // as failed.
                    do
                    {
                        success = SendReceiveStandard(FrameFactory.GetAPNRequestFrame(RS485_ADDRESS, _startPointer, (byte)Math.Min(APN_MEMORY_SIZE - _startPointer, blockLength)), out response, _interface, 0, 200);
                        if (success)
                            break;
                    } while (tries++ < 6);
                    if (tries >= 6)
                    {
                        _success = false;
                    }
                    else
                    {
                        // The reply data after the status byte is copied to the block address, so
                        // the reply length decides how many bytes are stored.
                        Array.Copy(response.Data, 1, data, _startPointer, response.Data.Length - 1);

                        // The whole buffer is searched, so an end-of-file byte in any block read
                        // so far ends the loop. Continue jumps to the loop condition, which then
                        // stops the loop.
                        if (Array.IndexOf<byte>(data, APN_MEMORY_END_OF_FILE) >= 0)
                        {
                            _finished = true;
                            continue;
                        }

                        // A 0xFF byte stops reading. Because _finished stays false in that case,
                        // the method returns false.
                        if (Array.IndexOf<byte>(data, 0xFF) >= 0)
                        {
                            _cleared = true;
                            continue;
                        }
                    }
                } while (_success && !_finished && !_cleared && ((_index * blockLength) < APN_MEMORY_SIZE));
            }

            // Success requires that an end-of-file byte was found; stopping on 0xFF or after
            // reading the whole memory without one gives false.
            _success = _success & _finished;

            if (_success)
            {
                // The list is replaced only after a complete read, so a failed read keeps the
                // previous APNs.
                APNs.Clear();
                int endOfAPNs = Array.IndexOf<byte>(data, APN_MEMORY_END_OF_FILE);
                _success = _success && ExtractAPNsFromByteArray(data, endOfAPNs);                
            }

            return _success;
        }

        public bool SetAPNs(List<APN> apnList)
        {
            bool _success = true;
            // A null or empty list returns true without contacting the device.
            if (apnList == null || apnList.Count == 0)
            {
                return _success;
            }

            bool _blockWritten;
            int tries = 0;
            short _startPointer = 0;
            
            // Starts at 1 to make room for the trailing end-of-file byte. Example: records of 20
            // and 30 bytes give 51 bytes.
            int apnBytesLength = 1;
            foreach (APN apn in apnList)
            {
                apnBytesLength += apn.GetByteArrayLength();
            }

            byte[] apnBytes = new byte[apnBytesLength];
            int pointer = 0;
            foreach (APN apn in apnList)
            {
                Array.Copy(apn.GetByteArray(), 0, apnBytes, pointer, apn.GetByteArrayLength());
                pointer += apn.GetByteArrayLength();
            }
            apnBytes[pointer] = APN_MEMORY_END_OF_FILE;

            using (LivePCInterface _interface = LivePCInterface.GetLivePCInstance(CommunicationInterface, this.ComPort))
            {
                // The bytes are written in 128-byte blocks at addresses 0, 128, 256 and so on, and
                // writing stops after the first block that fails. Example: 300 bytes go out as
                // 128, 128 and 44.
                for (int i = 0; (i * MAX_APN_PAR < apnBytes.Length) & _success; i++)
                {                    
                    _startPointer = (short)(MAX_APN_PAR * i);

                    tries = 0;
                    // Each block is sent up to seven times, each time with one send and the
                    // default wait.
                    do
                    {
                        _blockWritten = SendReceiveStandard(FrameFactory.GetAPNSetFrame(RS485_ADDRESS, _startPointer, 
                            apnBytes.SubArray(_startPointer, Math.Min(MAX_APN_PAR, apnBytes.Length - _startPointer))), _interface);
                        if (_blockWritten)
                            break;
                    } while (tries++ < 6);

                    if (_blockWritten)
                        _success = true;
                    else
                        _success = false;
                }
            }
            // The written memory is read back; GetAPNs replaces this.APNs with what the device
            // returns.
            _success = _success && this.GetAPNs();

            // The read-back list must have the same count as the input, and each read-back APN
            // must equal some input entry under the == operator.
            _success = _success && this.APNs.Count == apnList.Count;

            if (_success)
            {
                foreach (APN apn1 in this.APNs)
                {
                    bool found = false;
                    foreach(APN apn2 in apnList)
                    {
                        if (apn1 == apn2)
                        {
                            found = true;
                            break;
                        }
                    }
                    _success &= found;
                }
            }

            return _success;
        }

        
    }
}
