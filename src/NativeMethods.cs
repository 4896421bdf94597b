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
        S_IEXEC = 256,
        S_IXGRP = 16,
        S_IXOTH = 1
    }

    internal static class NativeMethods
    {
        internal const string LIBC = "libc";

        [DllImport(LIBC, EntryPoint = "statx", SetLastError = true)]
        internal static extern int statx(int dirfd, string path, int flags, uint mask, out Statx data);
    }

    public struct StatxTimeStamp
    {
        public long Seconds;
        public uint Nanoseconds;
    }
}
