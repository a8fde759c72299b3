/*
 * Tests building a Frame and finding one with FrameInterpreter in raw bytes. Sample is delimiter
 * AA, address 01, command 10, length 02, data 50 60, then 6D, the low byte of the sum of the bytes
 * before it (0x16D). SearchForValidFrame skips surrounding noise. It returns null on a bad
 * checksum, or when a filter that is switched on does not list the frame's delimiter, address or
 * command.
 */
using System;
using System.Linq;
using BRADEDEX.Communication.Framing;
using Xunit;

public class FramingTests
{
    static Frame Sample() => new Frame { Delimiter = 0xAA, Address = 0x01, Command = 0x10, Data = new byte[] { 0x50, 0x60 } };

    static FrameInterpreter Filtered(byte delimiter, byte address, byte command)
    {
        var interpreter = new FrameInterpreter { RestrictDelimiter = true, RestrictAddress = true, RestrictCommand = true };
        interpreter.SetValidDelimiters(delimiter);
        interpreter.SetValidAddresses(address);
        interpreter.SetValidCommands(command);
        return interpreter;
    }

    [Fact]
    public void BuiltFrameIsFoundAmongOtherBytes()
    {
        Frame frame = Sample();
        Assert.Equal("AA01100250606D", frame.ToString());
        // The noise holds a stray 0xAA delimiter followed by 0x13; a frame read from there has
        // address 0x13, which the filter rejects, so the search must move on to the real frame and
        // ignore the trailing 0x42.
        byte[] raw = new byte[] { 0x00, 0xAA, 0x13 }.Concat(frame.GetByteArray()).Concat(new byte[] { 0x42 }).ToArray();

        Frame found = Filtered(0xAA, 0x01, 0x10).SearchForValidFrame(raw);

        Assert.Equal(frame.ToString(), found.ToString());
        Assert.Equal(new byte[] { 0x50, 0x60 }, found.Data);
    }

    [Fact]
    public void NoFrameIsFoundOnBadChecksumOrOutsideAFilter()
    {
        byte[] raw = Sample().GetByteArray();
        byte[] badChecksum = (byte[])raw.Clone();
        // Raising the last byte breaks the checksum; this interpreter has no filters, so only the
        // checksum can reject the frame.
        badChecksum[badChecksum.Length - 1]++;

        Assert.Null(new FrameInterpreter().SearchForValidFrame(badChecksum));
        Assert.Null(Filtered(0x33, 0x01, 0x10).SearchForValidFrame(raw));
        Assert.Null(Filtered(0xAA, 0x4F, 0x10).SearchForValidFrame(raw));
        Assert.Null(Filtered(0xAA, 0x01, 0x11).SearchForValidFrame(raw));
    }

    [Fact]
    public void FramesAreEqualByContentAndCommand()
    {
        Frame other = Sample();
        // == compares content, so two separately built frames are equal, and changing only the
        // command makes them differ.
        Assert.True(Sample() == other);
        other.Command = 0x11;
        Assert.True(Sample() != other);
    }

    [Fact]
    public void DataOver255BytesThrows()
    {
        // The length is sent as one byte, so Data takes at most 255 bytes and the setter throws
        // for 256.
        Assert.Throws<ArgumentException>(() => new Frame().Data = new byte[256]);
    }
}
