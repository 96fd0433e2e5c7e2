/*
 * Exchanges fixed 65-byte packets with a USB device opened by its Win32 device path. Connect opens
 * a synchronous write handle and an overlapped read handle and starts two threads: a writer that
 * drains a synchronized packet queue and a reader that performs overlapped reads. The reader asks
 * the device for data by queuing a request packet at start, then every 100 ms from a timer, and
 * after each data packet it receives. It turns each incoming packet into a PacketReadCompleted
 * event, posted to the SynchronizationContext captured at construction when there is one.
 * abortIoEvent is shared by Disconnect, the writer and the reader. When the reader stops, it joins
 * the writer, clears the queue, reports ConnectionLost unless Disconnect stopped it, and closes
 * both handles.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Collections;
using System.Runtime.InteropServices;

namespace Ixretec.Usb
{
    /// <summary>
    /// Kind of an incoming packet, chosen by the reader from byte 1 of the packet.
    /// </summary>
    public enum PacketType
    {
        Data,
        FlowControlRequest,
        FlowControlValues
    }

    public delegate void PacketReadCompletedEventHandler(object sender, PacketReadCompletedEventArgs e);

    /// <summary>
    /// Holds one parsed incoming packet; the four line-status flags are set only for
    /// FlowControlValues and are false otherwise.
    /// </summary>
    public class PacketReadCompletedEventArgs : EventArgs
    {
        private PacketType type;
        private byte[] data;
        private bool dsr;
        private bool dcd;
        private bool ring;
        private bool cts;

        public PacketReadCompletedEventArgs(PacketType type, byte[] data, bool dsr, bool dcd, bool ring, bool cts)
        {
            this.type = type;
            this.data = data;
            this.dsr = dsr;
            this.dcd = dcd;
            this.ring = ring;
            this.cts = cts;
        }

        public PacketType Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// For a data packet this holds 1 to 62 payload bytes. It is null for flow-control packets
        /// and for packets whose type byte is not handled, which are still reported as Data.
        /// </summary>
        public byte[] Data
        {
            get { return this.data; }
        }

        public bool Dsr
        {
            get { return this.dsr; }
        }

        public bool Dcd
        {
            get { return this.dcd; }
        }

        public bool Ring
        {
            get { return this.ring; }
        }

        public bool Cts
        {
            get { return this.cts; }
        }
    }

    public class IxretecUsb
    {
        public event PacketReadCompletedEventHandler PacketReadCompleted;
        public event EventHandler ConnectionLost;

        public IxretecUsb()
        {
            // With a captured context, events are posted to the creating thread's context; without
            // one they run on the reader thread.
            synchContext = SynchronizationContext.Current;

            // readCompletedEvent is signalled by the overlapped read, abortIoEvent is manual reset
            // so both threads see it, and dataQueuedEvent wakes the writer.
            readCompletedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            abortIoEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            dataQueuedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            // One shared request array, enqueued again on every request; bytes from 2 on stay
            // zero.
            requestPacket = new byte[nalusbPacketSize];
            requestPacket[0] = 0;
            requestPacket[1] = 4;

            // Synchronized because callers, the timer thread and the reader enqueue while the
            // writer dequeues.
            writeQueue = Queue.Synchronized(new Queue());
            // Created without a due time, so it does not fire until ReadLoop calls Change.
            writeRequestTimer = new Timer(new TimerCallback(this.onWriteRequestTimeout));
        }

        /// <summary>
        /// Empty while disconnected, even though the field keeps the last path.
        /// </summary>
        public string DevicePath
        {
            get
            {
                if (!this.Connected())
                    return string.Empty;
                else
                    return devicePath;
            }
        }

        public bool Connected()
        {
            // Read once, as the reader thread may null the field when the device is lost.
            SafeFileHandle handle = myWriteHandle;
            return handle != null && !handle.IsClosed;
        }

        /// <summary>
        /// Returns false if already connected, if the path is empty, or if either handle fails to
        /// open; in the last case closeHandles releases whichever one did open. Each handle's share
        /// mode allows the other handle's access.
        /// </summary>
        public bool Connect(string devicePath)
        {
            if (!this.Connected() && devicePath != string.Empty)
            {
                myWriteHandle = Native.CreateFile(devicePath, Native.EFileAccess.GenericWrite, Native.EFileShare.Read, IntPtr.Zero, Native.ECreationDisposition.OpenExisting, 0, IntPtr.Zero);
                myReadHandle = Native.CreateFile(devicePath, Native.EFileAccess.GenericRead, Native.EFileShare.Write, IntPtr.Zero, Native.ECreationDisposition.OpenExisting, Native.EFileAttributes.Overlapped, IntPtr.Zero);

                if (!myWriteHandle.IsInvalid && !myReadHandle.IsInvalid)
                {
                    // Drops packets left from an earlier session and resets the flag so a new
                    // abort is not mistaken for a write failure.
                    writeQueue.Clear();
                    writeFailed = false;

                    readThread = new Thread(new ThreadStart(this.ReadLoop));
                    writeThread = new Thread(new ThreadStart(this.WriteLoop));

                    // The writer starts first, as the reader joins it when the device fails at
                    // once.
                    writeThread.Start();
                    readThread.Start();

                    this.devicePath = devicePath;
                    return true;
                }
                else
                    this.closeHandles();
            }

            return false;
        }

        /// <summary>
        /// Setting abortIoEvent wakes the reader, whose finally joins the writer and closes the
        /// handles. Because the reader sees writeFailed false and disconnect becomes true, no
        /// ConnectionLost is raised. The second closeHandles finds null fields.
        /// </summary>
        public void Disconnect()
        {
            if (this.Connected())
            {
                abortIoEvent.Set();

                if (readThread != null)
                    readThread.Join();

                abortIoEvent.Reset();

                this.closeHandles();
            }
        }

        /// <summary>
        /// Splits data into packets of header 0, 5 and a length, followed by up to 62 payload
        /// bytes. For 130 bytes the chunks are 62, 62 and 6 at offsets 0, 62 and 124. An empty
        /// array queues nothing but still wakes the writer.
        /// </summary>
        public void WriteData(byte[] data)
        {
            if (this.Connected())
            {
                int offset = 0;
                while (offset < data.Length)
                {
                    int packetPayloadSize = Math.Min(data.Length - offset, nalusbPacketSize - 3);
                    byte[] packet = new byte[nalusbPacketSize];

                    packet[0] = 0;
                    packet[1] = 5;
                    packet[2] = (byte)packetPayloadSize;
                    Array.Copy(data, offset, packet, 3, packetPayloadSize);

                    writeQueue.Enqueue(packet);

                    // Advances a full 62 even after a short last chunk; the loop ends because the
                    // offset then passes the length.
                    offset += (nalusbPacketSize - 3);
                }

                dataQueuedEvent.Set();
            }
        }

        public void StartFirmwareMode(byte[] key)
        {
            // Keys that are not exactly 8 bytes are ignored; the key fills bytes 2 to 9.
            if (this.Connected() && key.Length == 8)
            {
                byte[] packet = new byte[nalusbPacketSize];

                packet[0] = 0;
                packet[1] = 16;
                Array.Copy(key, 0, packet, 2, key.Length);

                writeQueue.Enqueue(packet);

                dataQueuedEvent.Set();
            }
        }

        public void WriteFlowControlValues(bool rts, bool dtr)
        {
            if (this.Connected())
            {
                // RTS adds 0x20 and DTR adds 0x10 to the base, so both true gives 0x3D and both
                // false leaves 0x0D.
                byte b = 0x0D;
                if (rts)
                    b |= 0x20;

                if (dtr)
                    b |= 0x10;
                
                byte[] packet = new byte[nalusbPacketSize];

                packet[0] = 0;
                packet[1] = 0;
                packet[2] = b;

                writeQueue.Enqueue(packet);

                dataQueuedEvent.Set();
            }
        }

        /// <summary>
        /// Only queues the request; any reply arrives through the reader as an ordinary packet.
        /// </summary>
        public void WriteFlowControlRequest()
        {
            if (this.Connected())
            {
                byte[] packet = new byte[nalusbPacketSize];

                packet[0] = 0;
                packet[1] = 1;
                packet[2] = 0x3D;

                writeQueue.Enqueue(packet);

                dataQueuedEvent.Set();
            }
        }

        /// <summary>
        /// Runs on the reader thread and the timer thread, so several copies of the request can be
        /// queued at once.
        /// </summary>
        private void WriteDataRequest()
        {
            writeQueue.Enqueue(requestPacket);

            dataQueuedEvent.Set();
        }

        private unsafe void ReadLoop()
        {
            // The writer is already running, so this first request goes out at once.
            this.WriteDataRequest();
            // First fires after 100 ms, then every 100 ms, which keeps requests flowing when no
            // data arrives.
            writeRequestTimer.Change(100, 100);

            bool bSuccess;
            bool disconnect = false;
            int bytesRead = 0;
            byte[] packet = new byte[nalusbPacketSize];

            // One overlapped structure and one unmanaged buffer are reused for every read of the
            // session.
            Overlapped readOverlap = new Overlapped();
            readOverlap.OffsetLow = 0;
            readOverlap.OffsetHigh = 0;
            readOverlap.EventHandleIntPtr = readCompletedEvent.SafeWaitHandle.DangerousGetHandle();

            // Pack pins the structure and returns a native pointer that stays valid until Unpack
            // in finally.
            IntPtr pReadOverlapped = (IntPtr)readOverlap.Pack(null, null);

            // Unmanaged memory keeps a fixed address while a read is pending after ReadFile
            // returns.
            IntPtr readBuffer = Marshal.AllocHGlobal(nalusbPacketSize);

            try
            {
                while (true)
                {
                    // Completes at once with bSuccess true, or returns false with the outcome in
                    // the last error.
                    bSuccess = Native.ReadFile(myReadHandle, readBuffer, nalusbPacketSize, ref bytesRead, pReadOverlapped);

                    if (!bSuccess)
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        // Error 1008 retries the read at once.
                        if (errorCode == 1008)
                            continue;

                        // Any other error leaves bSuccess false and ends the loop below.
                        if (errorCode == (int)Native.ErrorCodes.IoPending)
                        {
                            EventWaitHandle[] waits = { readCompletedEvent, abortIoEvent };
                            // Returns the index of the signalled handle: 0 for a finished read, 1
                            // for abort.
                            switch (EventWaitHandle.WaitAny(waits))
                            {
                                case 0:
                                    // Waits for the transfer to finish and sets bytesRead.
                                    bSuccess = Native.GetOverlappedResult(myReadHandle, pReadOverlapped, ref bytesRead, true);
                                    break;

                                case 1:
                                    // A failed write also aborts, and is then a lost connection.
                                    disconnect = !writeFailed;
                                    // On abort bSuccess stays false, so the check below leaves the
                                    // loop. The cancelled read must have ended before its buffer
                                    // and overlapped are freed in finally.
                                    Native.CancelIo(myReadHandle);
                                    Native.GetOverlappedResult(myReadHandle, pReadOverlapped, ref bytesRead, true);
                                    break;
                            }
                        }
                    }

                    // A short read or any failure ends the loop and is treated as a lost
                    // connection unless Disconnect aborted it.
                    if(!bSuccess || bytesRead != nalusbPacketSize)
                        break;

                    Marshal.Copy(readBuffer, packet, 0, bytesRead);

                    if (packet[1] == 5 && packet[2] == 0)
                    {
                        // No data has been read: retry
                        continue;
                    }

                    PacketType type = PacketType.Data;
                    int length = 0;
                    bool dsr = false;
                    bool dcd = false;
                    bool ring = false;
                    bool cts = false;
                    byte[] data = null;

                    // Byte 1 selects the type; unhandled values keep the Data defaults with null
                    // data.
                    switch (packet[1])
                    {
                        case 0: // Flow control value
                            type = PacketType.FlowControlValues;
                            // Bits 0 to 3 of byte 2 map to DSR, DCD, ring and CTS; for example
                            // 0x09 sets dsr and cts.
                            dsr = ((packet[2] & 0x01) == 0x01);
                            dcd = ((packet[2] & 0x02) == 0x02);
                            ring = ((packet[2] & 0x04) == 0x04);
                            cts = ((packet[2] & 0x08) == 0x08);
                            break;
                        case 1: // Flow control request
                            type = PacketType.FlowControlRequest;
                            break;
                        case 5: // Data
                            type = PacketType.Data;
                            length = packet[2];
                            // The length byte can reach 255, but only 62 bytes follow the header;
                            // 200 is clamped to 62.
                            if (length + 3 > nalusbPacketSize)
                                length = nalusbPacketSize - 3;

                            // Asks again right away instead of waiting for the next timer tick.
                            if (length > 0)
                                this.WriteDataRequest();

                            data = new byte[length];
                            Array.Copy(packet, 3, data, 0, data.Length);
                            break;
                    }

                    this.TriggerPacketReadCompleted(new PacketReadCompletedEventArgs(type, data, dsr, dcd, ring, cts));
                }
            }
            finally
            {
                // The finally block also runs when the loop ends through an exception.
                if (readBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(readBuffer);

                if (pReadOverlapped != IntPtr.Zero)
                    Overlapped.Unpack((NativeOverlapped*)pReadOverlapped);

                // When the reader stopped by itself, this wakes the writer; on Disconnect the
                // event is already set.
                if (!disconnect)
                    abortIoEvent.Set();

                writeRequestTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The writer must have exited before the queue is cleared and the handles are
                // closed.
                writeThread.Join();

                // Leaves the event clear for the next Connect.
                abortIoEvent.Reset();
                writeQueue.Clear();

                // Raised only when the reader or writer failed, not on Disconnect.
                if (!disconnect)
                    this.TriggerConnectionLost();

                this.closeHandles();
            }
        }

        /// <summary>
        /// Waits 100 ms, then closes and disposes each handle. Nulling the fields makes Connected
        /// return false. A call after the fields are null only sleeps.
        /// </summary>
        private void closeHandles()
        {
            Thread.Sleep(100);
            if (myWriteHandle != null)
            {
                if (!myWriteHandle.IsClosed)
                    myWriteHandle.Close();

                if (!myWriteHandle.IsInvalid)
                    myWriteHandle.SetHandleAsInvalid();

                myWriteHandle.Dispose();
                myWriteHandle = null;
            }

            if (myReadHandle != null)
            {
                if (!myReadHandle.IsClosed)
                    myReadHandle.Close();

                if (!myReadHandle.IsInvalid)
                    myReadHandle.SetHandleAsInvalid();

                myReadHandle.Dispose();
                myReadHandle = null;
            }
        }

        /// <summary>
        /// Writes one queued packet per synchronous WriteFile. It waits only when the queue is
        /// empty, so an abort is noticed once the queue drains or a write fails. Because
        /// abortIoEvent stays signalled, a wake by dataQueuedEvent is followed by a wait that
        /// returns 1.
        /// </summary>
        private void WriteLoop()
        {
            EventWaitHandle[] waits = { dataQueuedEvent, abortIoEvent };

            while (true)
            {
                if (writeQueue.Count > 0)
                {
                    byte[] packet = (byte[])writeQueue.Dequeue();

                    int bytesWritten = 0;
                    bool result;
                    try
                    {
                        // An exception from the handle counts as a failed write.
                        result = Native.WriteFile(myWriteHandle, packet, nalusbPacketSize, ref bytesWritten, IntPtr.Zero);
                    }
                    catch
                    {
                        result = false;
                    }
                    
                    // A partial write counts as a failure too.
                    if(!result || bytesWritten != nalusbPacketSize)
                    {
                        // Write issue: exit from thread, and stop the reader so that the loss is
                        // reported.
                        writeFailed = true;
                        abortIoEvent.Set();
                        return;
                    }
                }
                else
                {
                    if (EventWaitHandle.WaitAny(waits) == 1)
                        break;
                }
            }
        }

        /// <summary>
        /// Post is asynchronous, so a posted handler runs after the reader has moved on; each
        /// packet gets its own args object.
        /// </summary>
        private void TriggerPacketReadCompleted(PacketReadCompletedEventArgs args)
        {
            if (this.PacketReadCompleted != null)
            {
                if (synchContext != null)
                {
                    synchContext.Post(delegate(object state)
                    {
                        this.PacketReadCompleted(this, (PacketReadCompletedEventArgs)state);
                    }, args);
                }
                else
                    this.PacketReadCompleted(this, args);
            }
        }

        /// <summary>
        /// A posted handler may run after closeHandles has already run.
        /// </summary>
        private void TriggerConnectionLost()
        {
            if (this.ConnectionLost != null)
            {
                if (synchContext != null)
                {
                    synchContext.Post(delegate(object state)
                    {
                        this.ConnectionLost(this, EventArgs.Empty);
                    }, null);
                }
                else
                    this.ConnectionLost(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread.
        /// </summary>
        private void onWriteRequestTimeout(object stateInfo)
        {
            this.WriteDataRequest();
        }

        private SynchronizationContext synchContext;

        private Thread readThread;
        private Thread writeThread;

        private EventWaitHandle readCompletedEvent;
        private EventWaitHandle abortIoEvent;
        private EventWaitHandle dataQueuedEvent;

        private SafeFileHandle myReadHandle;
        private SafeFileHandle myWriteHandle;

        /// <summary>
        /// Every packet written and every read expected is this size; a shorter read ends the
        /// reader.
        /// </summary>
        private const int nalusbPacketSize = 65;
        private byte[] requestPacket;
        private Queue writeQueue;

        private string devicePath;
        /// <summary>
        /// Set by the writer and read by the reader after an abort.
        /// </summary>
        private bool writeFailed;

        private Timer writeRequestTimer;
    }
}
