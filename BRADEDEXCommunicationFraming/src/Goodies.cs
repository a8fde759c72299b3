using System;

namespace BRADEDEX.Goodies
{
	/// <summary>
	/// Helpers on byte arrays.
	/// </summary>
	public static class ByteArrayExtensions
	{
		/// <summary>
		/// Two upper-case hex digits a byte, no separator: 0A 1B 2C gives "0A1B2C".
		/// </summary>
		public static string ToHexString(this byte[] data)
		{
			return Convert.ToHexString(data);
		}
		/// <summary>
		/// Copies length bytes from start into a new array.
		/// </summary>
		public static byte[] SubArray(this byte[] data, int start, int length)
		{
			byte[] result = new byte[length];
			Array.Copy(data, start, result, 0, length);
			return result;
		}
	}
}
