using System;
using System.Collections.Generic;
using System.Linq;
using BRADEDEX.Goodies;

namespace BRADEDEX.Communication.Framing
{
	/// <summary>
	/// Frame.
	/// </summary>
	public class Frame
	{
		/// <summary>
		/// Contains the start delimiter of the frame.
		/// </summary>
		protected byte delimiter;
		/// <summary>
		/// Starting delimiter.
		/// </summary>
		/// <value>The st delimiter.</value>
		public byte Delimiter{
			set{
				delimiter = value;
			}
			get{
				return delimiter;
			}
		}
		/// <summary>
		/// Contains the device address of the frame.
		/// </summary>
		protected byte address;
		/// <summary>
		/// Source or destination device address.
		/// </summary>
		/// <value>The address.</value>
		public byte Address{
			set{
				address = value;
			}
			get{
				return address;
			}
		}
		/// <summary>
		/// Contains the command of the frame.
		/// </summary>
		protected byte command;
		/// <summary>
		/// The command descales the function of the responding device
		/// </summary>
		/// <value>The command.</value>
		public byte Command{
			set{
				command = value;
			}
			get{
				return command;
			}
		}
		/// <summary>
		/// Caontains the raw data of the data payload.
		/// </summary>
		protected byte[] data = new byte[0];
		/// <summary>
		/// Gets or sets the data.
		/// !!!CAREFUL THIS DOES NOT CONTAIN THE RAW DATA!!!
		/// </summary>
		/// <value>The data.</value>
		public byte[] Data{
			set{
				//shouldn't longer than 255 as this is max number that should fit into a byte! -> needst to be splitted 
				if (value.Length > 255)
					throw new ArgumentException ("Only arrays with length up to 255 allowed.");
				// The array is stored by reference, so later changes to the caller's array also
				// change this frame's payload and checksum.
				data = value;
			}
			get{
				return data;
			}
		}
		/// <summary>
		/// Gets the length of the frame payload.
		/// </summary>
		/// <value>The length.</value>
		public byte Length{
			// The cast cannot truncate, because the Data setter rejects arrays longer than 255.
			get{ return (byte) Data.Length;}
		}
		/// <summary>
		/// Gets the Frame check sum of all bytes (including the start Delimiter) in the frame.
		/// </summary>
		public byte FCS{
			get{ 
				// Byte addition wraps modulo 256, so the checksum is the low byte of the sum of
				// every frame byte before it. For example, AA 01 10 02 50 60 sums to 0x16D, giving
				// FCS 0x6D.
				byte summedData = 0;
				//start with delimiter, address, command and length:
				summedData += (byte)(Delimiter + Address + Command + Length);
				//add data bytes
				foreach (byte dataByte in Data) {
					summedData += dataByte;
				}
				return summedData;
			}
		}
		/// <summary>
		/// Gets the byte array representation of the frame.
		/// </summary>
		/// <returns>The byte array.</returns>
		public byte[] GetByteArray()
		{
			// The 5 extra bytes are the start byte, address, command and length in front, plus the
			// checksum at the end. An empty payload gives a 5-byte frame.
			byte[] currentWork = new byte[Data.Length + 5];
			currentWork[0] = Delimiter;
			currentWork[1] = Address;
			currentWork[2] = Command;
			currentWork[3] = Length;
			Data.CopyTo(currentWork, 4);
			// The checksum must come last because FCS covers only the header and payload, not
			// itself.
			currentWork[currentWork.Length - 1] = FCS;

			return currentWork;
		}
		public override string ToString ()
		{
			return GetByteArray ().ToHexString ();
		}
		public override bool Equals (object obj)
		{
			if (!(obj is Frame))
				return false;
			Frame b = (Frame)obj;
			return ((Delimiter == b.Delimiter) && (Address == b.Address) && (Command == b.Command) && (Data.SequenceEqual (b.Data)));
		}

		public static bool operator == (Frame a, Frame b)
		{
			// Two null references compare equal, and null never equals a non-null frame. Equals is
			// only reached with both operands non-null.
			if (Object.ReferenceEquals (a, null))
				return Object.ReferenceEquals (b, null);
			if (Object.ReferenceEquals (b, null))
				return false;
			return a.Equals (b);
		}

		public static bool operator != (Frame a, Frame b)
		{
			if (Object.ReferenceEquals (a, null))
				return !Object.ReferenceEquals (b, null);
			if (Object.ReferenceEquals (b, null))
				return true;
			return !a.Equals (b);
		}
	}
	/// <summary>
	/// Frame interpreter.
	/// It helps to split received raw data into frame-packages and discard irrelevant frame/data, as well as
	/// to add useful filters to search only for Frames with specific Delimiters, addresses or commands.
	/// </summary>
	public class FrameInterpreter
	{
		/// <summary>
		/// Contains all byte-values of valid start frame delimiters.
		/// </summary>
		protected List<byte> validStartDelimiters = new List<byte>();
		/// <summary>
		/// Gets or sets a value indicating whether valid delimiters should be restricted for a given list.
		/// </summary>
		/// <value><c>true</c> if restrict delimiter; otherwise, <c>false</c>.</value>
		public bool RestrictDelimiter{
			set;
			get;
		}
		/// <summary>
		/// Contains all byte-values of valid addresses.
		/// </summary>
		protected List<byte> validAddresses = new List<byte>();
		/// <summary>
		/// Gets or sets a value indicating whether [restrict address].
		/// </summary>
		/// <value><c>true</c> if [restrict address]; otherwise, <c>false</c>.</value>
		public bool RestrictAddress{
			set;
			get;
		}
		/// <summary>
		/// Contains all valid commands for the device that are accepted.
		/// </summary>
		protected List<byte> validCommands = new List<byte>();
		/// <summary>
		/// Gets or sets a value indicating whether [restrict commands].
		/// </summary>
		/// <value><c>true</c> if [restrict commands]; otherwise, <c>false</c>.</value>
		public bool RestrictCommand{
			set;
			get;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="BRADEDEX.Communication.Framing.FrameInterpreter"/> class.
		/// </summary>
		public FrameInterpreter ()
		{
			// With every filter off, any byte sequence with a matching checksum is accepted as a
			// frame.
			RestrictAddress = RestrictCommand = RestrictDelimiter = false;
		}
		#region Commands
		/// <summary>
		/// Adds one or more new valid commands to internal list.
		/// </summary>
		/// <param name="commands">Byte parameters with the commands to add.</param>
		public void AddCommandsToValidCommands(params byte[] commands)
		{
			// Duplicates are not filtered, which matters for removal because each copy has to be
			// removed separately.
			validCommands.AddRange(commands);
		}
		/// <summary>
		/// Clears existing commands and sets new valid ones.
		/// </summary>
		/// <param name="commands">Byte parameters with the commands to add.</param>
		public void SetValidCommands(params byte[] commands)
		{
			// The list is cleared first so that only the given commands stay valid. Calling this
			// with no arguments leaves the list empty.
			validCommands.Clear();
			AddCommandsToValidCommands(commands);
		}
		/// <summary>
		/// Removes the invalid commands.
		/// </summary>
		/// <param name="commands">The command to remove.</param>
		public void RemoveCommandsFromValidCommands(params byte[] commands)
		{
			// List.Remove drops only the first occurrence, so a value added twice stays valid
			// after one removal.
			foreach(byte command in commands)
				validCommands.Remove(command);
		}
		/// <summary>
		/// Gets all byte values for valid commands.
		/// </summary>
		/// <returns>The byte valid commands.</returns>
		public byte[] GetValidCommands()
		{
			// This returns a copy, so editing the result does not change the filter.
			return validCommands.ToArray();
		}
		#endregion
		#region Delimiter
		/// <summary>
		/// Adds a byte value for a valid new start frame delimiter.
		/// </summary>
		/// <param name="delimiters">Delimiters.</param>
		public void AddDelimitersToValidDelimiters(params byte[] delimiters)
		{
			validStartDelimiters.AddRange(delimiters);
		}
		/// <summary>
		/// Discards all former delimiters and sets new valid ones.
		/// </summary>
		/// <param name="delimiters">Delimiters.</param>
		public void SetValidDelimiters(params byte[] delimiters)
		{
			// The list is cleared first, so calling this with no arguments leaves no valid
			// delimiters.
			validStartDelimiters.Clear();
			AddDelimitersToValidDelimiters(delimiters);
		}
		/// <summary>
		/// Removes the former valid start delimiter.
		/// </summary>
		/// <param name="delimiters">Delimiters.</param>
		public void RemoveDelimitersFromValidDelimiters(params byte[] delimiters)
		{
			// Only one occurrence per value is removed, so delimiters added more than once stay
			// valid.
			foreach(byte delimiter in delimiters)
				validStartDelimiters.Remove(delimiter);
		}
		/// <summary>
		/// Gets all byte values for valid start delimiters.
		/// </summary>
		/// <returns>The byte valid start delimiter.</returns>
		public byte[] GetValidDelimiters()
		{
			return validStartDelimiters.ToArray();
		}
		#endregion
		#region Addresses
		/// <summary>
		/// Adds a byte value for a valid new address.
		/// </summary>
		/// <param name="addresses">Address.</param>
		public void AddAddressesToValidAddresses(params byte[] addresses)
		{
			validAddresses.AddRange(addresses);
		}
		/// <summary>
		/// Discards all former valid addresses and sets new valid ones.
		/// </summary>
		/// <param name="addresses">Address.</param>
		public void SetValidAddresses(params byte[] addresses)
		{
			// The list is cleared first, so calling this with no arguments leaves no valid
			// addresses.
			validAddresses.Clear();
			AddAddressesToValidAddresses(addresses);
		}
		/// <summary>
		/// Removes the former valid addresses.
		/// </summary>
		/// <param name="addresses">Addresses.</param>
		public void RemoveAddressesFromValidAddresses(params byte[] addresses)
		{
			// Only one occurrence per value is removed, so addresses added more than once stay
			// valid.
			foreach(byte address in addresses)
				validAddresses.Remove(address);
		}
		/// <summary>
		/// Gets all byte values for valid addresses.
		/// </summary>
		/// <returns>The byte valid addresses.</returns>
		public byte[] GetValidAddresses()
		{
			return validAddresses.ToArray();
		}
		#endregion
		/// <summary>
		/// Returns the first frame in the buffer that passes the enabled filters and the checksum,
		/// and ignores any later frames. Input shorter than 5 bytes never enters the loop and
		/// yields null. If a restriction is enabled while its list is empty, every candidate is
		/// rejected.
		/// </summary>
		public Frame SearchForValidFrame(byte[] rawData)
		{
			//go from the beginning to the end
			for (int i = 0; i < rawData.Length - 4; i++) {
				//check if delimiter is restricted
				if ((RestrictDelimiter && validStartDelimiters.Contains (rawData [i])) || !RestrictDelimiter) {
					//check address
					if ((RestrictAddress && validAddresses.Contains (rawData [i +1])) || !RestrictAddress) {
						//check command
						if ((RestrictCommand && validCommands.Contains (rawData [i + 2])) || !RestrictCommand) {
							//get data length
							byte dataLength = rawData [i + 3];
							//check if package is long enough
							if (rawData.Length >= i + dataLength + 5) {
								//get checksum
								byte checkSum = rawData [i + dataLength + 4];
								//calculate own checksum
								byte ownCheckSum = 0;
								//sum all values
								for (int index = i; index <= i + dataLength + 3; index++) {
									// This sums the same bytes as Frame.FCS: start byte, address,
									// command, length and payload. A frame built by GetByteArray
									// therefore passes this check unchanged.
									ownCheckSum += rawData [index];
								}
								//compare checksums
								if (ownCheckSum == checkSum) {
									//generate frame
									Frame foundFrame = new Frame ();
									foundFrame.Delimiter = rawData [i];
									//set source
									foundFrame.Address = rawData [i+1];
									//set command
									foundFrame.Command = rawData [i+2];
									//get data
									byte[] data = new byte[rawData [i + 3]];
									// The length check above guarantees that payload and checksum
									// lie inside rawData, so this copy stays in range.
									Array.Copy (rawData, i + 4, data, 0, data.Length);
									// The length byte caps the payload at 255, so the setter's
									// length check cannot throw here.
									foundFrame.Data = data;
									//return data
									return foundFrame;
								}
							}
						}
					}
				}
			}
			return null;
		}
	}
}
