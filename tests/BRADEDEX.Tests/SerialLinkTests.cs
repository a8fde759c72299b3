/*
 * Tests Serial against a raw pty peer, and tests PCInterface both on a pty and on an in-memory
 * ICom. Serial passes sent bytes to the peer and raises Received with the peer's bytes; it opens
 * again after Close. PCInterface holds a send back until the poll frame given to SetPollFrame
 * arrives. The poll bytes are not passed on, while all other incoming bytes reach its own
 * Received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRADEDEX.Communication;
using BRADEDEX.Communication.Interface;
using Xunit;

public class SerialLinkTests
{
    static readonly byte[] Poll = { 0xAA, 0xBB, 0xCC };

    /// <summary>
    /// Received may be raised on a thread other than the test's, so both the handler and the test's
    /// reads lock the list; the list returned is the one filled later.
    /// </summary>
    static List<byte> Collect(Action<ReceiveHandler> subscribe)
    {
        var received = new List<byte>();
        subscribe(data => { lock (received) received.AddRange(data); });
        return received;
    }

    [Fact]
    public void SerialSendsAndRaisesReceived()
    {
        using var line = VirtualLine.WithPeer("/dev/ttyUSB20", out FileStream peer);
        using var serial = new Serial("/dev/ttyUSB20");
        var received = Collect(handler => serial.Received += handler);

        Assert.True(serial.Open());
        serial.Send(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, VirtualLine.Read(peer, 3));
        peer.Write(new byte[] { 4, 5, 6 });
        // Bytes may arrive over several events, so the test waits until three bytes have built up,
        // not just for a first event.
        VirtualLine.WaitFor(() => received.Count >= 3);
        Assert.Equal(new byte[] { 4, 5, 6 }, received);
        Assert.True(serial.Close());
        Assert.False(serial.IsOpen);
        // Opening again after Close must succeed; the using declaration disposes the port at the
        // end.
        Assert.True(serial.Open());
        peer.Dispose();
    }

    [Fact]
    public void AnUnopenedSerialDisposesAndStaysUsable()
    {
        // No socat link exists under this name, so Open fails; Dispose and then Close must still
        // work on the port that never opened.
        var serial = new Serial("/dev/ttyUSB29");
        Assert.False(serial.Open());
        serial.Dispose();
        Assert.True(serial.Close());
    }

    [Fact]
    public void PCInterfaceSendsOnPollAndPassesOtherBytesOn()
    {
        using var line = VirtualLine.WithPeer("/dev/ttyUSB21", out FileStream peer);
        using var pc = new PCInterface(new Serial("/dev/ttyUSB21"));
        var received = Collect(handler => pc.Received += handler);
        Assert.True(pc.Open());
        pc.SetPollFrame(Poll);

        // SendDataOnPoll blocks until the poll frame arrives or the timeout runs out, so it runs
        // on another task; the pause gives it time to start waiting before the peer writes.
        Task<bool> sending = Task.Run(() => pc.SendDataOnPoll(new byte[] { 1, 2 }, TimeSpan.FromSeconds(5)));
        Thread.Sleep(500);
        // 0x11 is ordinary data and reaches Received; AA BB CC that follows matches the poll
        // frame, is held back, and releases the waiting send.
        peer.Write(new byte[] { 0x11, 0xAA, 0xBB, 0xCC });
        Assert.True(sending.Result);
        Assert.Equal(new byte[] { 1, 2 }, VirtualLine.Read(peer, 2));
        // SendData sends at once, without waiting for a poll.
        Assert.True(pc.SendData(new byte[] { 3 }));
        Assert.Equal(new byte[] { 3 }, VirtualLine.Read(peer, 1));
        Assert.Equal(new byte[] { 0x11 }, received);
        peer.Dispose();
    }

    /// <summary>
    /// An ICom that sends nothing and raises Received on the caller's thread, so an exception
    /// thrown in a handler reaches the test.
    /// </summary>
    sealed class Link : ICom
    {
        public bool IsOpen => true;
        public event ReceiveHandler Received;
        public bool Open() => true;
        public bool Close() => true;
        public void Send(byte[] data) { }
        public void Raise(byte[] data) => Received(data);
    }

    [Fact]
    public void AThrowingHandlerLeavesThePollFrameChangeable()
    {
        var link = new Link();
        var pc = new PCInterface(link);
        pc.SetPollFrame(Poll);
        pc.Received += data => throw new InvalidOperationException();

        Assert.Throws<InvalidOperationException>(() => link.Raise(new byte[] { 0x11 }));
        // SetPollFrame runs on another task with a one-second limit, so a lock left held by the
        // failed receive shows up as a timeout instead of hanging the test.
        Assert.True(Task.Run(() => pc.SetPollFrame(null)).Wait(1000));
    }

    [Fact]
    public void APollPrefixFollowedByOtherBytesIsPassedOnAndSendsNothing()
    {
        using var line = VirtualLine.WithPeer("/dev/ttyUSB22", out FileStream peer);
        using var pc = new PCInterface(new Serial("/dev/ttyUSB22"));
        var received = Collect(handler => pc.Received += handler);
        Assert.True(pc.Open());
        pc.SetPollFrame(Poll);

        Task<bool> sending = Task.Run(() => pc.SendDataOnPoll(new byte[] { 1, 2 }, TimeSpan.FromSeconds(1)));
        // AA BB starts like the poll frame, but 0x11 breaks the match, so all three bytes are
        // passed on as data and the send returns false after its one-second timeout.
        peer.Write(new byte[] { 0xAA, 0xBB, 0x11 });
        Assert.False(sending.Result);
        VirtualLine.WaitFor(() => received.Count >= 3);
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0x11 }, received);
        // No byte reaches the peer within 300 ms, so the send that timed out wrote nothing.
        Assert.False(Task.Run(() => peer.ReadByte()).Wait(300));
        peer.Dispose();
    }
}
