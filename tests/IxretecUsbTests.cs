/*
 * Tests IxretecUsb against StandInDevice, whose loopback returns written data on request and turns
 * RTS and DTR into line states. Plug creates the device and the library, routes every
 * PacketReadCompleted event into a blocking collection and counts ConnectionLost calls. Next and
 * ReadBack take from that collection, so each test can assert on the events and also on the raw
 * packets the device recorded in Received. Each wait is bounded at ten seconds, so a missing
 * answer fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Ixretec.Usb.Stubs;
using Xunit;

namespace Ixretec.Usb.Tests
{
    // Each test plugs its own device path, and Dispose disconnects, since the reader and writer are
    // foreground threads that would keep the test process alive.
    public class IxretecUsbTests : IDisposable
    {
        [Fact]
        public void ConnectOpensOnlyAPluggedDeviceOnce()
        {
            this.Plug("usb-connect");
            // Neither an empty path nor an unplugged one is in the device's table of plugged
            // paths, so both connects fail and DevicePath stays empty.
            Assert.False(usb.Connect(""));
            Assert.False(usb.Connect("usb-nothing"));
            Assert.False(usb.Connected());
            Assert.Equal("", usb.DevicePath);

            Assert.True(usb.Connect("usb-connect"));
            Assert.True(usb.Connected());
            Assert.Equal("usb-connect", usb.DevicePath);
            Assert.False(usb.Connect("usb-connect"));

            // The reader polls for data although nothing was written.
            WaitUntil(() => Array.Exists(device.Received, packet => packet[1] == 4));
            usb.Disconnect();
        }

        [Fact]
        public void WriteDataComesBackThroughTheDevice()
        {
            this.Plug("usb-write");
            Assert.True(usb.Connect("usb-write"));

            // 130 bytes numbered 1 to 130 do not fit one packet: a data packet carries its count
            // in byte 2 and at most 62 bytes from byte 3 on, the room left in 65 bytes, so they go
            // as 62, 62 and 6.
            byte[] data = new byte[130];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i + 1);
            usb.WriteData(data);

            // ReadBack gathers the echo across however many data events it comes in, because the
            // device answers each data request with at most 62 bytes.
            Assert.Equal(data, this.ReadBack(data.Length));
            byte[][] sent = Array.FindAll(device.Received, packet => packet[1] == 5);
            Assert.Equal(new[] { 62, 62, 6 }, Array.ConvertAll(sent, packet => (int)packet[2]));
            Assert.Equal(data[..62], sent[0][3..65]);
            Assert.Equal(data[62..124], sent[1][3..65]);
            Assert.Equal(data[124..], sent[2][3..9]);
            usb.Disconnect();
        }

        [Fact]
        public void FlowControlValuesComeBackAsLineStates()
        {
            this.Plug("usb-flow");
            Assert.True(usb.Connect("usb-flow"));

            usb.WriteFlowControlValues(true, false);
            usb.WriteFlowControlRequest();
            PacketReadCompletedEventArgs lines = this.Next(PacketType.FlowControlValues);
            Assert.True(lines.Cts);
            Assert.False(lines.Dsr || lines.Dcd || lines.Ring);
            // The device keeps only bits 0x30 of byte 2, so 0x2D leaves 0x20, and its reply to the
            // request carries 0x08, which the assertions expect as CTS alone; 0x1D below leaves
            // 0x10, answered as 0x03 and expected as DSR and DCD.
            Assert.Contains(device.Received, packet => packet[1] == 0 && packet[2] == 0x2D);
            Assert.Contains(device.Received, packet => packet[1] == 1 && packet[2] == 0x3D);

            usb.WriteFlowControlValues(false, true);
            usb.WriteFlowControlRequest();
            lines = this.Next(PacketType.FlowControlValues);
            Assert.True(lines.Dsr && lines.Dcd);
            Assert.False(lines.Cts || lines.Ring);
            Assert.Contains(device.Received, packet => packet[1] == 0 && packet[2] == 0x1D);
            usb.Disconnect();
        }

        [Fact]
        public void FirmwareModeNeedsAnEightByteKeyAndLosesTheDevice()
        {
            this.Plug("usb-firmware");
            Assert.True(usb.Connect("usb-firmware"));

            // The writer keeps order, so a packet for the short key would come before the request.
            usb.StartFirmwareMode(new byte[7]);
            usb.WriteFlowControlRequest();
            // Once the line-state answer is back, the writer has passed the short key, so the
            // check below proves no firmware packet was sent for it.
            this.Next(PacketType.FlowControlValues);
            Assert.DoesNotContain(device.Received, packet => packet[1] == 16);

            byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
            usb.StartFirmwareMode(key);
            // The firmware packet makes the device leave and fail the pending read with
            // device-not-connected, which ends the connection and raises ConnectionLost once.
            WaitUntil(() => !usb.Connected());
            Assert.Equal(1, lost);
            byte[] firmware = Array.Find(device.Received, packet => packet[1] == 16);
            Assert.Equal(key, firmware[2..10]);
        }

        [Fact]
        public void DisconnectRaisesNothingAndAllowsANewConnect()
        {
            this.Plug("usb-disconnect");
            Assert.True(usb.Connect("usb-disconnect"));

            usb.Disconnect();
            Assert.False(usb.Connected());
            Assert.Equal("", usb.DevicePath);

            // A new connection only works when the abort event was reset.
            Assert.True(usb.Connect("usb-disconnect"));
            usb.WriteData(new byte[] { 42 });
            Assert.Equal(new byte[] { 42 }, this.ReadBack(1));
            usb.Disconnect();
            // A deliberate Disconnect, unlike the device leaving, leaves the lost counter at zero.
            Assert.Equal(0, lost);
        }

        [Fact]
        public void PacketsFromTheDeviceRaiseTheirEvents()
        {
            this.Plug("usb-send");
            Assert.True(usb.Connect("usb-send"));

            // These packets come from the device side: an empty data packet, a flow-control
            // request, and a data packet whose count of 200 exceeds the 62 bytes a packet holds.
            device.Send(Packet(0, 5, 0));
            device.Send(Packet(0, 1));
            device.Send(Packet(0, 5, 200));

            // The empty data packet raises no event.
            PacketReadCompletedEventArgs first;
            Assert.True(packets.TryTake(out first, TimeSpan.FromSeconds(10)));
            Assert.Equal(PacketType.FlowControlRequest, first.Type);
            // The oversized count still yields only 62 bytes, the room after the three header
            // bytes.
            Assert.Equal(62, this.Next(PacketType.Data).Data.Length);
            usb.Disconnect();
        }

        [Fact]
        public void EventsArePostedToTheContextOfConstruction()
        {
            PostingContext context = new PostingContext();
            this.Plug("usb-context", context);
            ConcurrentQueue<SynchronizationContext> seen = new ConcurrentQueue<SynchronizationContext>();
            // These handlers are added after Plug's handlers and record the context that is
            // current while each event runs.
            usb.PacketReadCompleted += (sender, e) => seen.Enqueue(SynchronizationContext.Current);
            usb.ConnectionLost += (sender, e) => seen.Enqueue(SynchronizationContext.Current);
            Assert.True(usb.Connect("usb-context"));

            usb.WriteData(new byte[] { 1 });
            this.ReadBack(1);
            usb.StartFirmwareMode(new byte[8]);
            // The two entries are the data event and the ConnectionLost raised by firmware mode.
            WaitUntil(() => seen.Count == 2);
            Assert.All(seen, current => Assert.Same(context, current));
        }

        public void Dispose()
        {
            if (usb != null)
                usb.Disconnect();
        }

        // Makes the library while the given context is current; with none, events come straight
        // from the reader thread.
        private void Plug(string path, SynchronizationContext context = null)
        {
            device = new StandInDevice(path);
            // The context is set before the constructor below runs; passing null clears any
            // context an earlier test left on this thread.
            SynchronizationContext.SetSynchronizationContext(context);
            usb = new IxretecUsb();
            usb.PacketReadCompleted += (sender, e) => packets.Add(e);
            // Interlocked, because the handler may run on a different thread from the assertions
            // that read lost.
            usb.ConnectionLost += (sender, e) => Interlocked.Increment(ref lost);
        }

        private static byte[] Packet(params byte[] head)
        {
            // Unset bytes stay zero, so Packet(0, 1) is a full 65-byte packet of type 1.
            byte[] packet = new byte[65];
            head.CopyTo(packet, 0);
            return packet;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));
        }

        private PacketReadCompletedEventArgs Next(PacketType type)
        {
            PacketReadCompletedEventArgs e;
            do
                Assert.True(packets.TryTake(out e, TimeSpan.FromSeconds(10)), "no " + type + " event");
            while (e.Type != type);
            return e;
        }

        // Data events may split the bytes that come back.
        private byte[] ReadBack(int count)
        {
            List<byte> data = new List<byte>();
            while (data.Count < count)
                data.AddRange(this.Next(PacketType.Data).Data);
            return data.ToArray();
        }

        // Runs each posted callback on the thread pool with this context current.
        private class PostingContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // Setting the context on the pool thread makes SynchronizationContext.Current
                    // this instance inside the callback, which is what the test checks.
                    SetSynchronizationContext(this);
                    callback(state);
                });
            }
        }

        private int lost;
        private StandInDevice device;
        private IxretecUsb usb;
        private readonly BlockingCollection<PacketReadCompletedEventArgs> packets = new BlockingCollection<PacketReadCompletedEventArgs>();
    }
}
