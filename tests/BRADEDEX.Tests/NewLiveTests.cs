using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRADEDEX.Communication.Interface;
using BRADEDEX.Communication.NewLive;
using BRADEDEX.Devices;
using BRADEDEX.InformationTypes;
using GarriLin;
using Xunit;

public class NewLiveTests
{
    [Fact]
    public void ReadsTheUnitsSystemData()
    {
        // The unit packs each version into one byte of two 4-bit halves, so 3.4 travels as 0x34
        // and comes back as "3.4"; the serial goes as raw bytes 0A 1B 2C.
        using var line = VirtualLine.WithUnit("/dev/ttyUSB10", "--software 3.4 --hardware 1.2 --serial 0A1B2C --imei 356938035643809 --modem SWR12.34.567890 --test T");
        var unit = new NewLive("/dev/ttyUSB10");

        Assert.True(unit.GetSystemData());
        Assert.Equal(("3.4", "1.2", "0A1B2C"), (unit.SoftwareVersion, unit.HardwareVersion, unit.Serialnumber));
        Assert.Equal(("356938035643809", "SWR12.34.567890", "T"), (unit.IMEI, unit.ModemSoftwareVersion, unit.TestVersion));
    }

    [Fact]
    public void ReadsAnAPNListThatSpansSeveralBlocks()
    {
        using var line = VirtualLine.WithUnit("/dev/ttyUSB11");
        // Eight APNs with long fields are written by one NewLive and read back by a second, so the
        // list has to come from the unit itself.
        var written = Enumerable.Range(0, 8).Select(i => new APN("internet" + i + ".example.com", "user" + i, "password" + i, "2620" + i, i % 2 == 0 ? "CHAP" : "None")).ToList();
        Assert.True(new NewLive("/dev/ttyUSB11").SetAPNs(written));

        var unit = new NewLive("/dev/ttyUSB11");
        Assert.True(unit.GetAPNs());
        Assert.Equal(written.Count, unit.APNs.Count);
        Assert.All(written.Zip(unit.APNs), pair => Assert.True(pair.First == pair.Second));
    }

    [Fact]
    public void WritesAnAPNListAndReadsItBack()
    {
        using var line = VirtualLine.WithUnit("/dev/ttyUSB12");
        var unit = new NewLive("/dev/ttyUSB12");
        var apns = new List<APN> { new APN("internet", "", "", "26201", "None"), new APN("web", "me", "secret", "", "PAP") };

        Assert.True(unit.SetAPNs(apns));
        // Straight after SetAPNs, APNs on the same object already holds the second entry
        // unchanged, with no call to GetAPNs.
        Assert.True(unit.APNs[1] == apns[1]);
    }

    [Fact]
    public void UpdatesTheFirmwareWithProgressAndFinishedEvents()
    {
        using var line = VirtualLine.WithUnit("/dev/ttyUSB13");
        string file = Path.GetTempFileName();
        // The unit places block n at offset n*128, so 300 bytes take three blocks; progress shows
        // the share already sent at each block: 0, 128*100/300 = 42.67 and 256*100/300 = 85.33,
        // seen as 43 and 85.
        byte[] image = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, image);
        var unit = new NewLive("/dev/ttyUSB13");
        var progress = new List<int>();
        bool finished = false;
        unit.UpdateProcessReport += (sender, percent) => progress.Add(percent);
        unit.UpdateFinished += sender => finished = true;

        Assert.True(unit.UpdateDevice(file));
        Assert.True(finished);
        Assert.Equal(new[] { 0, 43, 85 }, progress);
        // The unit logs the received length and CRC on stderr, which VirtualLine collects in Log;
        // a match with the image's own CRC shows that the whole image arrived.
        Assert.Contains($"firmware received: 300 bytes, CRC16 0x{Crc16.CRC_calc(image):X4}", line.Log);
    }

    [Fact]
    public void HoldsOneSharedLinkPerPortUntilClosed()
    {
        using var line = VirtualLine.WithUnit("/dev/ttyUSB14");
        var holder = new NewLive("/dev/ttyUSB14");
        // While holder keeps the port open, GetLivePCInstance returns the same instance for that
        // port name, even though a new Serial is passed each time.
        holder.Open();
        LivePCInterface shared = LivePCInterface.GetLivePCInstance(new Serial("/dev/ttyUSB14"), "/dev/ttyUSB14");

        Assert.True(new NewLive("/dev/ttyUSB14").GetSystemData());
        Assert.True(holder.GetSystemData());
        Assert.Same(shared, LivePCInterface.GetLivePCInstance(new Serial("/dev/ttyUSB14"), "/dev/ttyUSB14"));
        Assert.True(shared.Open());
        // Closing the holder also closes the shared link and releases it, so the next request for
        // the port builds a new instance.
        holder.Close();
        Assert.False(shared.IsOpen);
        Assert.NotSame(shared, LivePCInterface.GetLivePCInstance(new Serial("/dev/ttyUSB14"), "/dev/ttyUSB14"));
    }

    [Fact]
    public void FailsWithoutAnAnsweringUnitOrAUsableImage()
    {
        // A raw peer that never answers stands in for a silent unit, and GetSystemData has to give
        // up and return false.
        using (var silent = VirtualLine.WithPeer("/dev/ttyUSB16", out FileStream peer))
        using (peer)
            Assert.False(new NewLive("/dev/ttyUSB16").GetSystemData());

        using var line = VirtualLine.WithUnit("/dev/ttyUSB17");
        var unit = new NewLive("/dev/ttyUSB17");
        string odd = Path.GetTempFileName();
        // Six zero bytes make an image that UpdateDevice rejects, just as it rejects a path that
        // does not exist.
        File.WriteAllBytes(odd, new byte[6]);
        Assert.True(unit.GetSystemData());
        Assert.False(unit.UpdateDevice(odd + ".missing"));
        Assert.False(unit.UpdateDevice(odd));
    }
}
