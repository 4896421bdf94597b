/*
 * Stand-in for the server-management panel that loads the plug-in: the services it hands to
 * PluginMain, each doing its work on this machine.
 */
using FileManagerPlugin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Host
{
    public class ConsoleLogger : ILogger
    {
        private static void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");

        public void Info(string message) => Write("Info", message);
        public void Warning(string message) => Write("Warning", message);
        public void Debug(string message) => Write("Debug", message);
        public void Error(string message) => Write("Error", message);
        public void Activity(string message) => Write("Activity", message);
        public void WriteException(Exception ex) => Write("Error", ex.ToString());
        public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.ToString());
    }

    /// <summary>Loads settings from {type}{name}.json in the instance folder, writing the defaults there when it is absent.</summary>
    public class JsonConfigSerializer : IConfigSerializer
    {
        private readonly string folder;

        public JsonConfigSerializer(string folder)
        {
            this.folder = folder;
        }

        public T Load<T>(string Name, bool CreateIfMissing) where T : new()
        {
            var path = Path.Combine(folder, typeof(T).Name + Name + ".json");
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));

            var defaults = new T();
            if (CreateIfMissing)
                File.WriteAllText(path, JsonConvert.SerializeObject(defaults, Formatting.Indented, new StringEnumConverter()));
            return defaults;
        }
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
    }

    public class InstanceInfo : IAMPInstanceInfo
    {
        public InstanceInfo(string folder)
        {
            InstanceName = new DirectoryInfo(folder).Name;
            InstanceId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder))));
        }

        public string InstanceName { get; }
        public Guid InstanceId { get; }
    }

    public class ApplicationWrapper : IApplicationWrapper, IQuiescable
    {
        private readonly ILogger log;

        public ApplicationWrapper(string baseDirectory, ILogger log)
        {
            BaseDirectory = Path.GetFullPath(baseDirectory);
            this.log = log;
        }

        public string BaseDirectory { get; }
        public void Quiesce() => log.Info("Application quiesced");
        public void DeQuiesce() => log.Info("Application resumed");
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        private readonly List<RunningTask> tasks = new List<RunningTask>();

        public RunningTask CreateTask(string Title, string Description, bool indeterminate = true, bool showProgress = true, bool automatic = false)
        {
            var task = new RunningTask(Description, indeterminate);
            lock (tasks) tasks.Add(task);
            return task;
        }

        /// <summary>Waits until no task is running, including tasks started by those it waited for.</summary>
        public async Task WaitForAll()
        {
            Task[] running;
            do
            {
                lock (tasks) running = tasks.Select(t => t.Work).Where(w => !w.IsCompleted).ToArray();
                await Task.WhenAll(running);
            } while (running.Length > 0);
        }
    }

    public class FeatureManager : IFeatureManager
    {
        private readonly List<object> features = new List<object>();

        public void RegisterFeature(object Feature) => features.Add(Feature);
        public T RequestFeature<T>() where T : class => features.OfType<T>().FirstOrDefault();
    }

    public class MessagePusher : IPluginMessagePusher
    {
    }

    /// <summary>Stand-in for the file manager plug-in: keeps and prints each folder registered with it.</summary>
    public class VirtualDirectoryService : IVirtualDirectoryService
    {
        public Dictionary<string, DirectoryInfo> Directories { get; } = new Dictionary<string, DirectoryInfo>();

        public void RegisterDirectory(string Name, DirectoryInfo Directory)
        {
            Directories[Name] = Directory;
            Console.WriteLine($"Virtual directory {Name}: {Directory.FullName}");
        }
    }
}
