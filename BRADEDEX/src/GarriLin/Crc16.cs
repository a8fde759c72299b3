namespace GarriLin
{
    /// <summary>
    /// Computes a 16-bit CRC over a whole buffer, starting from zero, using byte-wise shifts and
    /// XORs rather than a lookup table.
    /// </summary>
    public abstract class Crc16
    {
        //XMODEM is also known
        //slightly adapted, since C and C# differ
        /// <summary>
        /// Calculate the CRC16 on the provided data.
        /// </summary>
        /// <param name="data">Data to calculate the CRC16 on</param>
        /// <returns>CRC16 value</returns>
        public static ushort CRC_calc(byte[] data)
        {
            int wCRCin = 0;

            // calc CRC
            for (int i = 0; i < data.Length; i++)
            {
                // Swapping the two bytes of the running value brings the next byte into place;
                // bits above 16 are dropped by the ushort cast at the end of each pass.
                wCRCin = (wCRCin >> 8) | (wCRCin << 8);
                wCRCin ^= data[i];
                wCRCin ^= (wCRCin & 0xff) >> 4;
                wCRCin ^= wCRCin << 12;
                wCRCin ^= (wCRCin & 0xff) << 5;

                //Without the cast to ushort, C# uses an int
                //for the xor results above, whereas C sets back
                //the type to ushort after each XOR result.
                //So setting back the type to ushort explicitly
                //forces C# to behave just like C.
                wCRCin = (ushort)wCRCin;
            }

            // An empty array returns 0.
            return (ushort)wCRCin;
        }
    }
}
