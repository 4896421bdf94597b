/*
 * Declares a P/Invoke binding to the libc statx call for reading file metadata, along with flag
 * values and a timestamp layout of seconds plus nanoseconds.
 */
using System;
using System.Runtime.InteropServices;

namespace LocalFileBackupPlugin
{
    [Flags]
    internal enum LinuxFileMaskBits : short
    {
        S_IEXEC = 64,
        S_IXGRP = 8,
        S_IXOTH = 1
    }

    internal static class NativeMethods
    {
        internal const string LIBC = "libc";

        [DllImport(LIBC, EntryPoint = "statx", SetLastError = true)]
        internal static extern int statx(int dirfd, string path, int flags, uint mask, out Statx data);
    }

    /// <summary>
    /// The statx(2) result, 256 bytes in all, with the file mode and the four timestamps at their offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    public struct Statx
    {
        [FieldOffset(28)] public ushort Mode;
        [FieldOffset(64)] public StatxTimeStamp AccessTime;
        [FieldOffset(80)] public StatxTimeStamp BirthTime;
        [FieldOffset(96)] public StatxTimeStamp ChangeTime;
        [FieldOffset(112)] public StatxTimeStamp ModifyTime;
    }

    public struct StatxTimeStamp
    {
        public long Seconds;
        public uint Nanoseconds;
    }
}
