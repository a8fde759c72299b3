/*
 * Wraps a SerialPort as an ICom device that writes raw byte arrays and raises Received with each
 * chunk of incoming bytes. Open attaches the DataReceived handler and opens the port only if its
 * name is listed. Close only detaches that handler, while Dispose also shuts the port down. An
 * AutoResetEvent used as a lock keeps Close, Dispose and the receive handler from running at the
 * same time. Teardown stops the internal stream's event loop through reflection before closing the
 * stream and port.
 */
namespace BRADEDEX.Communication.Interface
{
	using System;
	using System.IO;
	using System.IO.Ports;
	using System.Linq;
	using System.Reflection;
	using System.Threading;
	
	using SerialPortTester;
	
	public class Serial : ICom, IDisposable
	{
	    private SerialPort port;
	    /// <summary>
	    /// Starts signalled so the first WaitOne passes; every WaitOne here is paired with Set, so
	    /// it behaves as a lock.
	    /// </summary>
	    protected readonly EventWaitHandle waitHandle = new AutoResetEvent(true);

	    public string PortName
	    {
	        get
	        {
	            return port.PortName;
	        }
	    }

	    /// <summary>
	    /// Says whether this wrapper delivers data, which can differ from port.IsOpen because Close
	    /// leaves the port open.
	    /// </summary>
	    public bool IsOpen { get; private set; }

	    public event ReceiveHandler Received;

	    public Serial(string portName, int baudRate = 9600, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One) : this(new SerialPort (portName, baudRate, parity, dataBits, stopBits))
	    {
        }

	    public Serial(SerialPort port)
	    {
	        this.port = port;
	        this.IsOpen = false;
	    }

	    public bool Open()
	    {
	        // A name missing from the system's port list returns false without touching the port.
	        if (SerialPort.GetPortNames().Contains(PortName))
	        {
	            try
	            {
	                port.ReceivedBytesThreshold = 1;
					SerialPortFixer.Execute (PortName);
	                // Close leaves the port itself open, so a reopen only attaches the handler again.
	                if (!port.IsOpen)
	                    port.Open();
	                IsOpen = true;

	                // Removing before adding keeps the handler attached once, however many times
	                // Open is called.
	                port.DataReceived -= port_DataReceived; 
	                port.DataReceived += port_DataReceived; 
	                return true;
	            }
	            catch
	            {
	                IsOpen = false;
	                return false;
	            }
	        } 
	        else
	        {
	            IsOpen = false;
	            return false;
	        }
	    }

	    public bool Close()
	    {
	        // Blocks until no receive handler is reading, so the handler is not detached in the
	        // middle of a read.
	        waitHandle.WaitOne();

	        port.DataReceived -= port_DataReceived;
			IsOpen = false;

	        waitHandle.Set();

	        return true;
	    }

		public void Send(byte[] data)
        {
            port.Write (data, 0, data.Length);
        }
	    
	    public void Dispose()
	    {
	        Dispose(true);
	    }

	    protected void Dispose(bool disposing)
	    {
	        waitHandle.WaitOne();

	        port.DataReceived -= port_DataReceived;
	        IsOpen = false;

	        // BaseStream throws on a port that never opened, which has nothing to disconnect.
	        if (port.IsOpen)
	            SafeDisconnect (port, port.BaseStream);

	        if (disposing)
	            GC.SuppressFinalize (this);

	        waitHandle.Set();
	    }

	    /// <summary>
	    /// Finalizers are suppressed before the manual shutdown, and each close swallows its own
	    /// exception so the port close still runs if the stream close fails.
	    /// </summary>
	    private static void SafeDisconnect(SerialPort port, Stream internalSerialStream)
	    {
	        GC.SuppressFinalize (port);
	        GC.SuppressFinalize (internalSerialStream);
	        ShutdownEventLoopHandler (internalSerialStream);
	        try
	        {
	            internalSerialStream.Close ();
	        }
	        catch (Exception)
	        {
	        }
	        try
	        {
	            port.Close ();
	        }
	        catch (Exception)
	        {
	        }
	    }

	    private static void ShutdownEventLoopHandler(Stream internalSerialStream)
	    {
	        try
	        {
	            // Looks up private fields of the stream's runtime type by name; if any field is
	            // absent nothing is changed, and any exception is swallowed.
	            var eventRunnerField = internalSerialStream.GetType ().GetField ("eventRunner", BindingFlags.NonPublic | BindingFlags.Instance);
	            if (eventRunnerField != null)
	            {
	                var eventRunner = eventRunnerField.GetValue (internalSerialStream);
	                var eventRunnerType = eventRunner.GetType ();
	                var endEventLoopField = eventRunnerType.GetField ("endEventLoop", BindingFlags.NonPublic | BindingFlags.Instance);
	                var eventLoopEndedSignalField = eventRunnerType.GetField ("eventLoopEndedSignal", BindingFlags.NonPublic | BindingFlags.Instance);
	                var waitCommEventWaitHandleField = eventRunnerType.GetField ("waitCommEventWaitHandle", BindingFlags.NonPublic | BindingFlags.Instance);
	                if (endEventLoopField != null && eventLoopEndedSignalField != null && waitCommEventWaitHandleField != null)
	                {
	                    var eventLoopEndedSignal = (WaitHandle)eventLoopEndedSignalField.GetValue (eventRunner);
	                    var waitCommEventWaitHandle = (ManualResetEvent)waitCommEventWaitHandleField.GetValue (eventRunner);
	                    // After the end flag is set, the loop's wait handle is signalled again
	                    // every 2000 ms until the loop reports it has ended.
	                    endEventLoopField.SetValue (eventRunner, true);
	                    do
	                        waitCommEventWaitHandle.Set ();
	                    while (!eventLoopEndedSignal.WaitOne (2000));
	                }
	            }
	        }
	        catch (Exception)
	        {
	        }
	    }

	    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	    {
	        if (Received != null)
	        {
	            waitHandle.WaitOne();
	            // Syncs the flag with the port's real state before deciding whether to read.
	            if (port.IsOpen != IsOpen)
	            {
	                IsOpen = port.IsOpen;
	            }

	            if (IsOpen)
	            {
			        int byteCount;
			        // Each pass reads what BytesToRead reports; for example, 5 bytes waiting and
			        // then 3 more arriving give two Received calls, of 5 and 3 bytes.
			        while ((byteCount = port.BytesToRead) > 0)
			        {
				        byte[] buffer = new byte[byteCount];

				        port.Read (buffer, 0, buffer.Length);

				        Received (buffer);
			        }
                }

	            waitHandle.Set();
	        }
	    }
	}
}
