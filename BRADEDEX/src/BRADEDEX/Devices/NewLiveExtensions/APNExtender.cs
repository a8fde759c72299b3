using System;
using System.Text;

namespace BRADEDEX.Devices.NewLiveExtensions
{
    /// <summary>
    /// Serializes an APN into the record format of the device APN memory. PLMN, name, user,
    /// password and the authentication string are written in that order; a unit separator follows
    /// each of the first four and a record separator ends the record. GetByteArrayLength predicts
    /// the size used to allocate the array.
    /// </summary>
    internal static class APNExtender
    {
        /// <summary>
        /// Calculates the expected length of the byte array
        /// </summary>
        /// <param name="apn"></param>
        /// <returns></returns>
        public static int GetByteArrayLength(this BRADEDEX.InformationTypes.APN apn)
        { 
            // The five field lengths plus one separator byte per field. Example: PLMN "26201",
            // name "web", empty user and password, and a 4-character authentication string give
            // 5+3+0+0+4+5 = 17 bytes.
            return apn.PLMN.Length + apn.Name.Length + apn.User.Length + apn.Password.Length + BRADEDEX.InformationTypes.APN.AuthenticationTypeToString(apn.AuthenticationType).Length + 5;
        }

        /// <summary>
        /// Returns the byte array of the APN instance
        /// </summary>
        /// <returns></returns>
        public static byte[] GetByteArray(this BRADEDEX.InformationTypes.APN apn)
        {
            // The size comes from string lengths, which equals the ASCII byte count for plain
            // ASCII text.
            byte[] byteArray = new byte[apn.GetByteArrayLength()];
            
            byte[] tmp = ASCIIEncoding.ASCII.GetBytes(apn.PLMN);
            Array.Copy(tmp, 0, byteArray, 0, tmp.Length);

            int counter = tmp.Length;

            byteArray[counter++] = NewLive.APN_MEMORY_UNIT_SEPARATOR;

            tmp = ASCIIEncoding.ASCII.GetBytes(apn.Name);
            Array.Copy(tmp, 0, byteArray, counter, tmp.Length);
            counter += tmp.Length;

            byteArray[counter++] = NewLive.APN_MEMORY_UNIT_SEPARATOR;

            tmp = ASCIIEncoding.ASCII.GetBytes(apn.User);
            Array.Copy(tmp, 0, byteArray, counter, tmp.Length);
            counter += tmp.Length;

            byteArray[counter++] = NewLive.APN_MEMORY_UNIT_SEPARATOR;

            tmp = ASCIIEncoding.ASCII.GetBytes(apn.Password);
            Array.Copy(tmp, 0, byteArray, counter, tmp.Length);
            counter += tmp.Length;
            
            byteArray[counter++] = NewLive.APN_MEMORY_UNIT_SEPARATOR;

            tmp = ASCIIEncoding.ASCII.GetBytes(BRADEDEX.InformationTypes.APN.AuthenticationTypeToString(apn.AuthenticationType));
            Array.Copy(tmp, 0, byteArray, counter, tmp.Length);
            counter += tmp.Length;

            // Closes the record with the record separator, which ExtractAPNsFromByteArray uses to
            // split records when reading back.
            byteArray[counter++] = NewLive.APN_MEMORY_RECORD_SEPERATOR;

            return byteArray;
        }
    }
}
