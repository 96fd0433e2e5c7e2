// Stand-in for the USB-to-serial device and for Windows' kernel32, which this machine lacks.
// stubs/kernel32.c forwards the calls of src/Native.cs here. The device acts like an adapter with a
// loopback plug on its serial side: the data it gets comes back on request, and its RTS and DTR
// outputs come back as CTS, DSR and DCD.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Ixretec.Usb.Stubs
{
    public unsafe class StandInDevice
    {
        static StandInDevice()
        {
            StandInRegister(&CreateFile, &WriteFile, &ReadFile, &GetOverlappedResult, &CancelIo);
        }

        public StandInDevice(string path)
        {
            this.path = path;
            lock (sync)
                plugged[path] = this;
        }

        public byte[][] Received
        {
            get
            {
                lock (sync)
                    return received.ToArray();
            }
        }

        public void Send(byte[] packet)
        {
            lock (sync)
                this.Answer((byte[])packet.Clone());
        }

        private void Act(byte[] packet)
        {
            switch (packet[1])
            {
                case 0: // Flow control values: keeps RTS and DTR
                    flow = (byte)(packet[2] & 0x30);
                    break;
                case 1: // Flow control request: CTS follows RTS, DSR and DCD follow DTR
                    byte[] values = new byte[packetSize];
                    if ((flow & 0x20) != 0)
                        values[2] |= 0x08;
                    if ((flow & 0x10) != 0)
                        values[2] |= 0x03;
                    this.Answer(values);
                    break;
                case 4: // Data request: answers with up to 62 bytes of the loopback buffer
                    byte[] answer = new byte[packetSize];
                    answer[1] = 5;
                    answer[2] = (byte)Math.Min(loopback.Count, packetSize - 3);
                    for (int i = 0; i < answer[2]; i++)
                        answer[3 + i] = loopback.Dequeue();
                    this.Answer(answer);
                    break;
                case 5: // Data: into the loopback buffer
                    for (int i = 0; i < packet[2]; i++)
                        loopback.Enqueue(packet[3 + i]);
                    break;
                case 16: // Firmware mode: leaves for the boot loader, which unplugs the device
                    left = true;
                    plugged.Remove(path);
                    this.EndRead();
                    break;
            }
        }

        private void Answer(byte[] packet)
        {
            answers.Enqueue(packet);
            this.EndRead();
        }

        // Ends the pending read once there is an answer for it or the device has left.
        private void EndRead()
        {
            if (pendingBuffer == IntPtr.Zero || (answers.Count == 0 && !left))
                return;

            readError = left ? deviceNotConnected : 0;
            if (!left)
                Marshal.Copy(answers.Dequeue(), 0, pendingBuffer, packetSize);

            pendingBuffer = IntPtr.Zero;
            SignalEvent(pendingEvent, true);
            Monitor.PulseAll(sync);
        }

        // Sets or resets the caller's event through a handle that this class does not own.
        private static void SignalEvent(IntPtr handle, bool set)
        {
            eventWrapper.SafeWaitHandle = new SafeWaitHandle(handle, false);
            if (set)
                eventWrapper.Set();
            else
                eventWrapper.Reset();
        }

        [UnmanagedCallersOnly]
        private static int CreateFile(byte* name, nint handle)
        {
            lock (sync)
            {
                string path = Marshal.PtrToStringUTF8((IntPtr)name);
                if (path == null || !plugged.TryGetValue(path, out StandInDevice device))
                    return fileNotFound;

                handles[handle] = device;
                return 0;
            }
        }

        [UnmanagedCallersOnly]
        private static int WriteFile(nint handle, byte* buffer, int count, int* written)
        {
            lock (sync)
            {
                StandInDevice device = handles[handle];
                if (device.left)
                    return deviceNotConnected;

                byte[] packet = new ReadOnlySpan<byte>(buffer, count).ToArray();
                device.received.Add(packet);
                device.Act(packet);
                *written = packetSize;
                return 0;
            }
        }

        // Overlapped: the read stays pending until the device has an answer. As on Windows, the
        // event is reset when the read starts.
        [UnmanagedCallersOnly]
        private static int ReadFile(nint handle, byte* buffer, int count, int* read, NativeOverlapped* overlapped)
        {
            lock (sync)
            {
                StandInDevice device = handles[handle];
                if (device.left)
                    return deviceNotConnected;

                device.pendingBuffer = (IntPtr)buffer;
                device.pendingEvent = overlapped->EventHandle;
                SignalEvent(device.pendingEvent, false);
                device.EndRead();
                return ioPending;
            }
        }

        [UnmanagedCallersOnly]
        private static int GetOverlappedResult(nint handle, NativeOverlapped* overlapped, int* transferred, int wait)
        {
            lock (sync)
            {
                StandInDevice device = handles[handle];
                while (device.pendingBuffer != IntPtr.Zero)
                    Monitor.Wait(sync);

                *transferred = device.readError == 0 ? packetSize : 0;
                return device.readError;
            }
        }

        // Ends the pending read as aborted, so that nothing is written into its buffer later.
        [UnmanagedCallersOnly]
        private static int CancelIo(nint handle)
        {
            lock (sync)
            {
                StandInDevice device = handles[handle];
                if (device.pendingBuffer != IntPtr.Zero)
                    device.readError = operationAborted;
                device.pendingBuffer = IntPtr.Zero;
            }
            return 0;
        }

        [DllImport("kernel32.dll")]
        private static extern void StandInRegister(
            delegate* unmanaged<byte*, nint, int> createFile,
            delegate* unmanaged<nint, byte*, int, int*, int> writeFile,
            delegate* unmanaged<nint, byte*, int, int*, NativeOverlapped*, int> readFile,
            delegate* unmanaged<nint, NativeOverlapped*, int*, int, int> getOverlappedResult,
            delegate* unmanaged<nint, int> cancelIo);

        private const int packetSize = 65;
        private const int fileNotFound = 2;
        private const int ioPending = 997;
        private const int operationAborted = 995;
        private const int deviceNotConnected = 1167;

        private static readonly object sync = new object();
        private static readonly Dictionary<string, StandInDevice> plugged = new Dictionary<string, StandInDevice>();
        private static readonly Dictionary<nint, StandInDevice> handles = new Dictionary<nint, StandInDevice>();
        private static readonly EventWaitHandle eventWrapper = new EventWaitHandle(false, EventResetMode.ManualReset);

        private readonly string path;
        private readonly List<byte[]> received = new List<byte[]>();
        private readonly Queue<byte[]> answers = new Queue<byte[]>();
        private readonly Queue<byte> loopback = new Queue<byte>();
        private byte flow;
        private bool left;

        private IntPtr pendingBuffer;
        private IntPtr pendingEvent;
        private int readError;
    }
}
