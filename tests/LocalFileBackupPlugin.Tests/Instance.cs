using Host;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    /// <summary>
    /// A temporary instance folder with an application folder of a few files, its settings file,
    /// and the plug-in loaded by the host's Panel as the host loads it.
    /// </summary>
    public sealed class Instance : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "backup-test-" + Guid.NewGuid().ToString("N"));
        public string App => Path.Combine(Folder, "app");
        public string Store => Path.Combine(Folder, "Backups");
        public Panel Panel { get; private set; }
        public WebMethods Methods => (WebMethods)Panel.Methods;

        public Instance(Action<Settings> configure = null)
        {
            Directory.CreateDirectory(Path.Combine(App, "sub"));
            File.WriteAllText(Path.Combine(App, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(App, "sub", "b.txt"), "beta");

            var settings = new Settings();
            settings.Storage.StorePath = Store;
            configure?.Invoke(settings);
            File.WriteAllText(Path.Combine(Folder, "Settings.json"), JsonConvert.SerializeObject(settings));
            Reload();
        }

        /// <summary>Loads a new PluginMain on the same folders, as a restart of the panel does.</summary>
        public void Reload() => Panel = new Panel(Folder, App);

        public string Read(string name) => File.ReadAllText(Path.Combine(App, name));

        public BackupManifest Find(Guid id) => Methods.GetBackups().FirstOrDefault(b => b.Id == id);

        public static async Task<RunningTask> Finish(ActionResult result)
        {
            var task = (RunningTask)result;
            await task.Work;
            return task;
        }

        /// <summary>Takes a backup that must succeed and returns it.</summary>
        public async Task<BackupManifest> Backup(string title = "t", bool sticky = false)
        {
            var before = Methods.GetBackups().Select(b => b.Id).ToList();
            var task = await Finish(Methods.TakeBackup(title, "", sticky));
            Assert.Equal(TaskState.Completed, task.State);
            return Methods.GetBackups().Single(b => !before.Contains(b.Id));
        }

        public void Dispose()
        {
            Panel.Tasks.WaitForAll().Wait();
            Directory.Delete(Folder, true);
        }
    }
}
