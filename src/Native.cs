/*
 * Declares the kernel32 calls and Win32 constant values used to open the device path and do its
 * I/O. IxretecUsb calls CreateFile twice, WriteFile synchronously, ReadFile with an overlapped
 * structure, and GetOverlappedResult and CancelIo to finish or cancel a pending read.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Ixretec.Usb
{
    internal class Native
    {
        /// <summary>
        /// Flag values with the meanings used by the SetupAPI device functions.
        /// </summary>
        public static uint DIGCF_PRESENT       = 0x00000002;
        public static uint DIGCF_DEVICEINTERFACE = 0x00000010;
        public static uint SPDRP_HARDWAREID = 0x00000001;
        public static short INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Values of the Win32 GENERIC access rights.
        /// </summary>
        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
        }

        [Flags]
        public enum EFileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        public enum ECreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            /// <summary>
            /// OpenExisting fails when the path does not exist, so Connect never creates anything.
            /// </summary>
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5,
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            /// <summary>
            /// Lets ReadFile return before the transfer finishes; only the read handle uses it.
            /// </summary>
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        public enum ErrorCodes : uint
        {
            Success = 0,
            NoMoreItems = 259,
            DeviceNotConnected = 1167,
            IoIncomplete = 996,
            /// <summary>
            /// IoPending is what ReadFile reports when an overlapped read is still running.
            /// </summary>
            IoPending = 997
        }

        /// <summary>
        /// The path is marshalled as an ANSI string. On failure the returned handle is invalid, and
        /// SetLastError makes the error code available to Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern SafeFileHandle CreateFile(
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName,
            EFileAccess dwDesiredAccess,
            EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// The array is pinned only for the call. A null overlapped pointer means a synchronous
        /// write, which suits the non-overlapped write handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool WriteFile(
            SafeFileHandle handle,
            byte[] buffer,
            int bytesToWrite,
            ref int bytesWritten,
            IntPtr overlapped);

        /// <summary>
        /// Takes a raw pointer because an overlapped read keeps writing into the buffer after the
        /// call returns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool ReadFile(
            SafeFileHandle handle,
            IntPtr buffer,
            int bytesToRead,
            ref int bytesRead,
            IntPtr overlapped);

        /// <summary>
        /// With wait true, the call blocks until the operation completes and then reports the byte
        /// count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetOverlappedResult(
            SafeFileHandle hFile, 
            IntPtr overlapped, 
            ref int bytesTransferred, 
            bool wait);

        /// <summary>
        /// Cancels pending I/O that the calling thread started on the handle; IxretecUsb calls it
        /// from the reader thread that issued the read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CancelIo(SafeFileHandle hFile);
    }
}
