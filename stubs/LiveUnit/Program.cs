// Stand-in for the GPRS/RS485 unit (a device): reads request frames on stdin, answers them on
// stdout from its own state and logs on stderr, so socat can put it on a serial line.
// Options (with defaults): --software 2.1 --hardware 1.0 --serial 000001 --imei 000000000000000
// --modem 00.00.000 --test A
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRADEDEX.Communication.Framing;
using GarriLin;

class LiveUnit
{
    const byte MASTER = 0x6C, SLAVE = 0x33, OK = 0x00, FAILED = 0x01;

    readonly Dictionary<string, string> identity = new Dictionary<string, string>
    {
        ["software"] = "2.1", ["hardware"] = "1.0", ["serial"] = "000001",
        ["imei"] = "000000000000000", ["modem"] = "00.00.000", ["test"] = "A",
    };
    readonly byte[] apnMemory = Enumerable.Repeat((byte)0xFF, 32768).ToArray();
    byte[] image = new byte[0];
    ushort announcedCrc;
    int receivedLength;

    static void Main(string[] args)
    {
        var unit = new LiveUnit();
        for (int i = 0; i + 1 < args.Length; i += 2)
            unit.identity[args[i].TrimStart('-')] = args[i + 1];
        unit.apnMemory[0] = 0x1A;
        unit.Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
    }

    void Run(Stream input, Stream output)
    {
        var interpreter = new FrameInterpreter { RestrictDelimiter = true };
        interpreter.SetValidDelimiters(MASTER);
        var received = new List<byte>();
        byte[] chunk = new byte[512];
        Console.Error.WriteLine("unit ready");
        int count;
        while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            received.AddRange(chunk.Take(count));
            Frame request;
            while ((request = interpreter.SearchForValidFrame(received.ToArray())) != null)
            {
                byte[] raw = request.GetByteArray();
                int end = Enumerable.Range(0, received.Count - raw.Length + 1)
                    .First(i => received.Skip(i).Take(raw.Length).SequenceEqual(raw)) + raw.Length;
                received.RemoveRange(0, end);
                Frame reply = new Frame { Delimiter = SLAVE, Address = request.Address, Command = request.Command, Data = Answer(request.Command, request.Data) };
                output.Write(reply.GetByteArray());
                output.Flush();
            }
        }
    }

    static byte Version(string text)
    {
        string[] parts = text.Split('.');
        return (byte)((byte.Parse(parts[0]) << 4) | byte.Parse(parts[1]));
    }

    static byte[] Ascii15(string text) => Encoding.ASCII.GetBytes(text.PadRight(15).Substring(0, 15));

    byte[] Answer(byte command, byte[] data)
    {
        Console.Error.WriteLine("request 0x{0:X2}", command);
        int start = data.Length >= 2 ? (data[0] << 8) | data[1] : 0;
        switch (command)
        {
            case 0xAD:
                return new[] { OK, Version(identity["software"]), Version(identity["hardware"]) }
                    .Concat(Convert.FromHexString(identity["serial"]))
                    .Concat(Ascii15(identity["imei"])).Concat(Ascii15(identity["modem"])).ToArray();
            case 0x01:
                byte[] info = new byte[13];
                info[12] = (byte)identity["test"][0];
                return info;
            case 0x40:
                return new[] { OK }.Concat(apnMemory.Skip(start).Take(data[2])).ToArray();
            case 0x41:
                Array.Copy(data, 3, apnMemory, start, data[2]);
                return new[] { OK };
            case 0x52:
                image = new byte[(data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]];
                announcedCrc = (ushort)((data[4] << 8) | data[5]);
                receivedLength = 0;
                return new[] { OK };
            case 0x53:
                int offset = start * 128, length = data.Length - 2;
                if (offset + length > image.Length)
                    return new[] { FAILED };
                Array.Copy(data, 2, image, offset, length);
                receivedLength = Math.Max(receivedLength, offset + length);
                return new[] { OK };
            case 0x54:
                ushort crc = Crc16.CRC_calc(image.Take(receivedLength).ToArray());
                Console.Error.WriteLine("firmware received: {0} bytes, CRC16 0x{1:X4}", receivedLength, crc);
                return new[] { receivedLength == image.Length && crc == announcedCrc ? OK : FAILED };
            default:
                return new[] { FAILED };
        }
    }
}
