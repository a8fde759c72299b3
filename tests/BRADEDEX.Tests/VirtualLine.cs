using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The serial-line tests share the machine's two cores with the units they start: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A socat link at a /dev/ttyUSB name (run inside stubs/virtual-serial.sh), joined either to the
/// stand-in unit or to a raw pty peer that the test opens itself.
/// </summary>
sealed class VirtualLine : IDisposable
{
    readonly Process socat = new Process();
    readonly string[] links;
    public string Log = "";

    // Serial's reads complete on the thread pool, where xunit blocks a thread for each running
    // test: with the pool's two threads on two cores a reply waited there past the timeout.
    static VirtualLine() => ThreadPool.SetMinThreads(16, 16);

    VirtualLine(string second, params string[] links)
    {
        this.links = links;
        socat.StartInfo = new ProcessStartInfo("socat") { RedirectStandardError = true };
        socat.StartInfo.ArgumentList.Add("pty,raw,echo=0,link=" + links[0]);
        socat.StartInfo.ArgumentList.Add(second);
        socat.ErrorDataReceived += (sender, e) => { lock (this) Log += e.Data + "\n"; };
        socat.Start();
        socat.BeginErrorReadLine();
    }

    public static void WaitFor(Func<bool> ready)
    {
        for (int i = 0; i < 100 && !ready(); i++)
            Thread.Sleep(100);
    }

    public static VirtualLine WithUnit(string port, string identity = "")
    {
        var line = new VirtualLine("EXEC:dotnet " + Path.Combine(AppContext.BaseDirectory, "LiveUnit.dll") + " " + identity, port);
        WaitFor(() => line.Log.Contains("unit ready"));
        return line;
    }

    public static VirtualLine WithPeer(string port, out FileStream peer)
    {
        string peerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(port) + ".peer");
        var line = new VirtualLine("pty,raw,echo=0,link=" + peerPath, port, peerPath);
        WaitFor(() => File.Exists(port) && File.Exists(peerPath));
        peer = new FileStream(peerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
        return line;
    }

    public static byte[] Read(FileStream peer, int count)
    {
        byte[] data = new byte[count];
        Assert.True(Task.Run(() => peer.ReadExactly(data)).Wait(5000), "the peer got too few bytes");
        return data;
    }

    public void Dispose()
    {
        socat.Kill(true);
        socat.WaitForExit();
        foreach (string link in links)
            File.Delete(link);
    }
}
