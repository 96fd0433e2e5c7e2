using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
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
        public void WriteDataComesBackThroughTheDevice()
        {
            this.Plug("usb-write");
            Assert.True(usb.Connect("usb-write"));

            byte[] data = Encoding.ASCII.GetBytes("hello");
            usb.WriteData(data);

            Assert.Equal(data, this.ReadBack(data.Length));
            usb.Disconnect();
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
            SynchronizationContext.SetSynchronizationContext(context);
            usb = new IxretecUsb();
            usb.PacketReadCompleted += (sender, e) => packets.Add(e);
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

        private StandInDevice device;
        private IxretecUsb usb;
        private readonly BlockingCollection<PacketReadCompletedEventArgs> packets = new BlockingCollection<PacketReadCompletedEventArgs>();
    }
}
