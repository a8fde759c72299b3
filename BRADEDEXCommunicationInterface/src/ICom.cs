namespace BRADEDEX.Communication.Interface
{
	public delegate void ReceiveHandler(byte[] data);

	/// <summary>
	/// A communication link that sends bytes and raises Received with incoming bytes.
	/// </summary>
	public interface ICom
	{
		bool IsOpen { get; }
		event ReceiveHandler Received;
		bool Open();
		bool Close();
		void Send(byte[] data);
	}
}
