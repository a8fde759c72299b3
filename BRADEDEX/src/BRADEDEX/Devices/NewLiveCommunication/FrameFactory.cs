/*
 * Builds the request frames that NewLive sends to the unit. Each method creates a new Frame and
 * fills in the delimiter, address, command and a payload laid out for that command. NewLive passes
 * each frame to SendReceiveData, which accepts only replies that carry the slave delimiter and the
 * same command. In each reply, Data[0] is a status byte that is compared with NOERROR.
 */
using System;
using System.Linq;

using BRADEDEX.Communication;
using BRADEDEX.Communication.Framing;

namespace BRADEDEX.Devices.NewLiveCommunication
{
    /// <summary>
    /// Builds request frames. Multi-byte fields are big-endian, and every frame uses the master
    /// start delimiter.
    /// </summary>
    internal class FrameFactory
    {
        public const byte STARTDELIMITERMASTER = 0x6C;
        /// <summary>
        /// NewLive's receive path accepts only replies that start with this value, so replies can
        /// be told apart from requests on the shared bus.
        /// </summary>
        public const byte STARTDELIMITERSLAVE = 0x33;

        /// <summary>
        /// Replies count as successful only when their first data byte equals this value.
        /// </summary>
        public const byte NOERROR = 0x00;
        public const byte CMDGETDEVICEINFO = 0x01;

        public const byte CMDREADPARAMETER = 0xAD;
        public const byte CMDINITUPDATE = 0x52;
        public const byte CMDUPDATEDATA = 0x53;
        public const byte CMDSTARTUPDATE = 0x54;
        public const byte CMDGETAPN = 0x40;
        public const byte CMDSETAPN = 0x41;

        /// <summary>
        /// 0x4F is 79, the same value as NewLive.RS485_ADDRESS, so the default address and the one
        /// callers pass are the same unit.
        /// </summary>
        public const byte RS485ADDRESS = 0x4F;
        public static byte RECORDSEPARATOR = 0x1E;
        public static byte UNITSEPARATOR = 0x1F;

        public static Frame GetParameterRequestFrame(byte address = FrameFactory.RS485ADDRESS)
        {
            Frame frame = new Frame();
            frame.Delimiter = FrameFactory.STARTDELIMITERMASTER;
            frame.Address = address;
            frame.Command = FrameFactory.CMDREADPARAMETER;
            // Fixed two-byte payload for the parameter read.
            frame.Data = new byte[] { 0x00, 0x22 };

            return frame;
        }

        public static Frame GetDeviceInfoRequestFrame(byte address = FrameFactory.RS485ADDRESS)
        {
            Frame frame = new Frame();
            frame.Delimiter = FrameFactory.STARTDELIMITERMASTER;
            frame.Address = address;
            frame.Command = FrameFactory.CMDGETDEVICEINFO;
            // Two zero bytes form the payload, so this request carries no parameters.
            frame.Data = new byte[2];

            return frame;
        }

        public static Frame GetInitializeUpdateRequestFrame(byte address = FrameFactory.RS485ADDRESS, uint fileLength = 0, ushort crc = 0)
        {
            Frame frame = new Frame();
            frame.Delimiter = FrameFactory.STARTDELIMITERMASTER;
            frame.Address = address;
            frame.Command = FrameFactory.CMDINITUPDATE;
            // Four bytes of file length, most significant first, then two bytes of CRC.
            frame.Data = new byte[]{ 
                (byte)((fileLength >> 24) & 0xFF)
                , (byte)((fileLength >> 16) & 0xFF)
                , (byte)((fileLength >> 8) & 0xFF)
                , (byte)((fileLength) & 0xFF)

                , (byte)((crc >> 8) & 0xFF)
                , (byte)(crc & 0xFF)
            };

            return frame;
        }

        public static Frame GetUpdateDataRequestFrame(byte address = FrameFactory.RS485ADDRESS, byte[] data = null, ushort packetNumber = 0)
        {
            // A null chunk becomes empty. Since 0 % 4 is 0, it passes the check below, and the
            // frame carries only the packet number.
            if (data == null)
            {
                data = new byte[]{};
            }

            // Chunks must be a multiple of four bytes long, so a chunk of 130 bytes throws.
            if ((data.Length % 4) != 0)
            {
                throw new ArgumentException("Parameter must be of a length multiple of four.", "data");
            }

            Frame frame = new Frame();
            frame.Delimiter = FrameFactory.STARTDELIMITERMASTER;
            frame.Address = address;
            frame.Command = FrameFactory.CMDUPDATEDATA;
            // A two-byte big-endian packet number comes before the firmware bytes.
            frame.Data = (new byte[] { 
                (byte)((packetNumber >> 8) & 0xFF)
                , (byte)(packetNumber & 0xFF)
            }.Concat(data)).ToArray();

            return frame;
        }

        public static Frame GetStartUpdateRequestFrame(byte address = FrameFactory.RS485ADDRESS)
        {
            Frame frame = new Frame();
            frame.Delimiter = FrameFactory.STARTDELIMITERMASTER;
            frame.Address = address;
            frame.Command = FrameFactory.CMDSTARTUPDATE;
            // As with the device info request, two zero bytes form the payload.
            frame.Data = new byte[2];

            return frame;
        }

        public static Frame GetAPNRequestFrame(byte address = FrameFactory.RS485ADDRESS, short startAddress = 0, byte length = 0)
        {
            Frame frame = new Frame();
            frame.Delimiter = FrameFactory.STARTDELIMITERMASTER;
            frame.Address = address;
            frame.Command = FrameFactory.CMDGETAPN;
            // The start offset is split high byte first, then the length byte. For example, offset
            // 381 (0x017D) with length 127 gives 01 7D 7F.
            frame.Data = new byte[]{
                (byte)(startAddress >> 8)
                , (byte)(startAddress & 0xFF)
                , length
            };

            return frame;
        }

        public static Frame GetAPNSetFrame(byte address = FrameFactory.RS485ADDRESS, short startAddress = 0, byte[] data = null)
        {
            // Three header bytes come before the data: two for the start offset and one for the
            // length. A null data array yields only the header, with length 0.
            byte[] _content = new byte[data == null ? 3 : (data.Length + 3)];
            _content[0] = (byte)(startAddress >> 8);
            _content[1] = (byte)(startAddress & 0xFF);
            // The length byte wraps for payloads of 256 bytes or more; the callers send at most
            // 128.
            _content[2] = (byte)(_content.Length - 3);
            if (data != null)
            {
                Array.Copy(data, 0, _content, 3, data.Length);
            }

            Frame frame = new Frame()
            {
                Delimiter = FrameFactory.STARTDELIMITERMASTER,
                Address = address,
                Command = FrameFactory.CMDSETAPN,
                Data = _content
            };

            return frame;
        }
    }
}
