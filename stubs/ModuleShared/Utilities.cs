/*
 * Stand-in for the host panel's SDK (ModuleShared), which no registry serves: the helpers and
 * extension methods a plug-in calls.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class Utilities
    {
        public static class UnixUtils
        {
            public const string Chmod = "chmod";
        }

        public static string GetFriendlyFileSize(double bytes)
        {
            var units = new[] {"B", "KB", "MB", "GB", "TB"};
            var unit = 0;
            while (bytes >= 1024 && unit < units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }

            return $"{bytes:0.##} {units[unit]}";
        }

        /// <summary>Runs a system utility in the given folder and returns its exit code.</summary>
        public static int RunUtility(string utility, string arguments, string workingDirectory)
        {
            using var process = Process.Start(new ProcessStartInfo(utility, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false
            });
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public static class Wildcard
    {
        /// <summary>Turns a pattern with * and ? into a regex that matches a whole name.</summary>
        public static Regex ToRegex(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        }
    }

    public static class Extensions
    {
        /// <summary>Calls each handler in turn; one that throws does not stop the others or the caller.</summary>
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler == null) return;
            foreach (EventHandler<T> each in handler.GetInvocationList())
            {
                try
                {
                    each(sender, args);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"Event handler failed: {ex}");
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsMatch(this string input, string pattern, RegexOptions options)
        {
            return Regex.IsMatch(input, pattern, options);
        }

        /// <summary>Replaces each {Member} token of the format with that property of the source.</summary>
        public static string MergeMembersIntoFormat(this object source, string format)
        {
            foreach (var property in source.GetType().GetProperties())
                format = format.Replace("{" + property.Name + "}", property.GetValue(source)?.ToString());
            return format;
        }

        public static string ReadToEnd(this Stream stream)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>Extracts the archive in the background; its ExtractProgress events fire as usual.</summary>
        public static Task ExtractAllAsync(this ZipFile zip, string path, ExtractExistingFileAction action, RunningTask task)
        {
            return Task.Run(() => zip.ExtractAll(path, action));
        }
    }
}
