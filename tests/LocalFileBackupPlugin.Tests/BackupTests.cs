/*
 * Tests the backup plug-in end to end through the Instance helper. That helper builds a temporary
 * instance folder whose app folder holds a.txt ("alpha") and sub/b.txt ("beta"), writes
 * Settings.json, and loads PluginMain through the host Panel. Each test calls WebMethods or the
 * scheduled tasks of PluginMain, then awaits the returned RunningTask's Work via Instance.Finish.
 * It then checks the backup list, the zip entries, the files in the app folder and the events
 * raised. Tests that need other limits or storage options pass a lambda that edits Settings before
 * it is written.
 */
using Ionic.Zip;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Opens the backup's zip in the store and lists its entry names in sorted order, so
        /// assertions do not depend on the order the archive stores them. ToList runs before the
        /// using disposes the zip.
        /// </summary>
        private static List<string> Entries(Instance instance, BackupManifest backup)
        {
            using var zip = ZipFile.Read(Path.Combine(instance.Store, backup.Filename));
            return zip.Entries.Select(e => e.FileName).OrderBy(n => n).ToList();
        }

        [Fact]
        public async Task TakeBackup_ArchivesTheApplicationLessExclusions()
        {
            // The app folder is filled with one file for each way a file can be left out: matched
            // by the .backupExclude pattern, a .tmp file, a file with a .lck companion (and the
            // lock file itself), and a temp folder.
            using var instance = new Instance();
            File.WriteAllText(Path.Combine(instance.App, ".backupExclude"), "*.log");
            File.WriteAllText(Path.Combine(instance.App, "server.log"), "excluded by pattern");
            File.WriteAllText(Path.Combine(instance.App, "session.tmp"), "ignored extension");
            File.WriteAllText(Path.Combine(instance.App, "world.dat"), "locked");
            File.WriteAllText(Path.Combine(instance.App, "world.dat.lck"), "");
            Directory.CreateDirectory(Path.Combine(instance.App, "temp"));
            File.WriteAllText(Path.Combine(instance.App, "temp", "c.txt"), "ignored directory");
            var completed = new List<string>();
            // Subscribed after the constructor has run Init and PostInit, so only backups taken by
            // this test are recorded.
            instance.Panel.Plugin.TakeBackupComplete += (s, e) => completed.Add(e.Id);

            // A title of a single space is expected to come back as the default name "Manual
            // Backup".
            var backup = await instance.Backup(" ");

            Assert.Equal("Manual Backup", backup.Name);
            // Only the manifest entry and the two files the Instance writes remain, and subfolder
            // entries use forward slashes, as in "sub/b.txt".
            Assert.Equal(new[] {"__AMPBackupManifest.ampjson", "a.txt", "sub/b.txt"}, Entries(instance, backup));
            // TakeBackupComplete fires exactly once, carrying the new backup's Id as a string.
            Assert.Equal(new[] {backup.Id.ToString()}, completed);
        }

        [Fact]
        public async Task TakeBackup_EmptyExcludeFileAtRootFaults()
        {
            using var instance = new Instance();
            File.WriteAllText(Path.Combine(instance.App, ".backupExclude"), "");

            // The failure is not in the returned result but in the task, so Finish casts it and
            // waits for Work before State is read.
            var task = await Instance.Finish(instance.Methods.TakeBackup("t", "", false));

            Assert.Equal(TaskState.Faulted, task.State);
            Assert.Contains("empty .backupExclude", task.Reason);
            // A faulted backup leaves nothing behind in the list.
            Assert.Empty(instance.Methods.GetBackups());
        }

        [Fact]
        public async Task RestoreBackup_BringsBackFilesAndOptionallyDeletesOthers()
        {
            using var instance = new Instance();
            var backup = await instance.Backup();
            var restored = new List<string>();
            instance.Panel.Plugin.RestoreBackupComplete += (s, e) => restored.Add(e.Id);
            File.WriteAllText(Path.Combine(instance.App, "a.txt"), "changed");
            File.WriteAllText(Path.Combine(instance.App, "new.txt"), "not in backup");

            // A plain restore overwrites a.txt with its archived "alpha" but leaves new.txt, which
            // the backup never held.
            var kept = await Instance.Finish(instance.Methods.RestoreBackup(backup.Id));
            Assert.Equal(TaskState.Completed, kept.State);
            Assert.Equal("alpha", instance.Read("a.txt"));
            Assert.True(File.Exists(Path.Combine(instance.App, "new.txt")));

            // Passing true also deletes files that are not in the backup, so new.txt goes.
            await Instance.Finish(instance.Methods.RestoreBackup(backup.Id, true));
            Assert.False(File.Exists(Path.Combine(instance.App, "new.txt")));
            Assert.Equal("beta", instance.Read("sub/b.txt"));
            // RestoreBackupComplete fired for both restores of the same backup.
            Assert.Equal(2, restored.Count(id => id == backup.Id.ToString()));

            // An unknown id is answered at once with a failed result rather than a task, so it is
            // read without Finish.
            var unknown = instance.Methods.RestoreBackup(Guid.NewGuid());
            Assert.False(unknown.Status);
            Assert.Equal("The supplied backup ID does not exist.", unknown.Reason);
        }

        [Fact]
        [System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public async Task RestoreBackup_KeepsTheExecutableFlagOfExecutablesOnly()
        {
            using var instance = new Instance();
            var script = Path.Combine(instance.App, "run.sh");
            File.WriteAllText(script, "#!/bin/sh\n");
            // 0b111_101_101 sets rwxr-xr-x and the next line sets rw-r--r-- on a.txt, so a restore
            // can be checked to keep the execute bit on one file and not add it to the other.
            File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
            File.SetUnixFileMode(Path.Combine(instance.App, "a.txt"), (UnixFileMode)0b110_100_100);
            var backup = await instance.Backup();
            // Both files are deleted so the restore must recreate them with the mode taken from
            // the archive.
            File.Delete(script);
            File.Delete(Path.Combine(instance.App, "a.txt"));

            await Instance.Finish(instance.Methods.RestoreBackup(backup.Id));

            Assert.True(File.GetUnixFileMode(script).HasFlag(UnixFileMode.UserExecute));
            Assert.False(File.GetUnixFileMode(Path.Combine(instance.App, "a.txt")).HasFlag(UnixFileMode.UserExecute));
        }

        [Fact]
        public async Task DeleteLocalBackup_RemovesZipAndListEntry()
        {
            using var instance = new Instance();
            var backup = await instance.Backup();

            // Called without awaiting anything, so the removal is expected to be finished when it
            // returns.
            instance.Methods.DeleteLocalBackup(backup.Id);

            Assert.Null(instance.Find(backup.Id));
            Assert.False(File.Exists(Path.Combine(instance.Store, backup.Filename)));
        }

        [Fact]
        public async Task SetBackupSticky_IsKeptAcrossRestartAndByCycling()
        {
            // With room for two backups and KeepDeleting, a third backup must push one out; the
            // sticky one is the oldest, so it would go first if stickiness were ignored.
            using var instance = new Instance(s =>
            {
                s.Limits.MaxBackupCount = 2;
                s.Limits.ReplacePolicy = Settings.BackupReplacePolicy.KeepDeleting;
            });
            var sticky = await instance.Backup("sticky");
            var plain = await instance.Backup("plain");
            Assert.True(instance.Methods.SetBackupSticky(sticky.Id, true).Status);

            // Reload builds a new Panel and PluginMain on the same folders, so the flag must have
            // been read back from disk.
            instance.Reload();
            Assert.True(instance.Find(sticky.Id).Sticky);
            // At the limit, the plain backup is removed even though the sticky one is older.
            await instance.Backup("new");

            Assert.NotNull(instance.Find(sticky.Id));
            Assert.Null(instance.Find(plain.Id));
            // An unknown id gives a failed result rather than an exception.
            Assert.False(instance.Methods.SetBackupSticky(Guid.NewGuid(), true).Status);
        }

        [Fact]
        public async Task RefreshBackupList_RecreatesACorruptListAndAdoptsZipFromItsManifestEntry()
        {
            using var source = new Instance();
            var backup = await source.Backup("copied");
            using var instance = new Instance();
            // The zip is copied from a second instance, so this instance's list has never seen it.
            File.Copy(Path.Combine(source.Store, backup.Filename), Path.Combine(instance.Store, backup.Filename));
            // The list is overwritten with JSON that cannot be parsed.
            File.WriteAllText(Path.Combine(instance.Store, "Backups.json"), "{\"truncated");

            instance.Methods.RefreshBackupList();

            // The name "copied" can only have come from the manifest entry inside the zip, since
            // the list that knew it was destroyed.
            Assert.Equal("copied", instance.Find(backup.Id).Name);
        }

        [Fact]
        public async Task Limits_CountLimitRefusesUnderDoNothing()
        {
            // Only the count is limited; ReplacePolicy keeps its default, so the second backup is
            // refused instead of making room.
            using var instance = new Instance(s => s.Limits.MaxBackupCount = 1);
            await instance.Backup();
            var failed = new List<string>();
            instance.Panel.Plugin.BackupFailed += (s, e) => failed.Add(e.Reason);

            var task = await Instance.Finish(instance.Methods.TakeBackup("t", "", false));

            Assert.Equal(TaskState.Faulted, task.State);
            Assert.Equal("You have reached the set backup count limit. Delete some backups before taking a new one.", task.Reason);
            // BackupFailed fires once with the same reason the task ends with.
            Assert.Equal(new[] {task.Reason}, failed);
            Assert.Single(instance.Methods.GetBackups());
        }

        [Fact]
        public async Task Limits_KeepDeletingRemovesOldestToMakeRoom()
        {
            using var instance = new Instance(s =>
            {
                s.Limits.MaxBackupCount = 2;
                s.Limits.ReplacePolicy = Settings.BackupReplacePolicy.KeepDeleting;
            });
            var oldest = await instance.Backup("oldest");
            var second = await instance.Backup("second");

            var third = await instance.Backup("third");

            Assert.Equal(new[] {third.Id, second.Id}, instance.Methods.GetBackups().Select(b => b.Id));
            Assert.False(File.Exists(Path.Combine(instance.Store, oldest.Filename)));
        }

        [Fact]
        public async Task Limits_BackupOverIndividualSizeLimitIsRefused()
        {
            // With an individual limit of 0 MB, a 1,126,400-byte file (1100 × 1024) must push the
            // backup over the limit.
            using var instance = new Instance(s => s.Limits.MaxIndividualSizeMB = 0);
            File.WriteAllBytes(Path.Combine(instance.App, "big.bin"), new byte[1100 * 1024]);

            var task = await Instance.Finish(instance.Methods.TakeBackup("t", "", false));

            Assert.Equal(TaskState.Faulted, task.State);
            // StartsWith is used because the reason may go on after this sentence.
            Assert.StartsWith("This backup exceeds the size limit for an individual backup.", task.Reason);
            Assert.Empty(instance.Methods.GetBackups());
        }

        [Fact]
        public async Task ScheduledTasks_TakeAutomaticBackupsAndRestoreById()
        {
            using var instance = new Instance();
            var scheduled = new List<string>();
            instance.Panel.Plugin.ScheduledBackupComplete += (s, e) => scheduled.Add(e.Id);

            // The scheduled tasks take a TriggerInfo instead of a title, and its Description
            // becomes the backup's description.
            await Instance.Finish(instance.Panel.Plugin.TakeBackup(new TriggerInfo {Description = "nightly"}));
            await Instance.Finish(instance.Panel.Plugin.TakeStickyBackup(new TriggerInfo {Description = "weekly"}));

            // Sorted by Timestamp so that index 0 is the nightly backup and index 1 the weekly
            // one.
            var backups = instance.Methods.GetBackups().OrderBy(b => b.Timestamp).ToList();
            Assert.All(backups, b => Assert.True(b.CreatedAutomatically));
            Assert.Equal(new[] {"nightly", "weekly"}, backups.Select(b => b.Description));
            Assert.Equal(new[] {false, true}, backups.Select(b => b.Sticky));
            // ScheduledBackupComplete fired for both backups, in the order they were taken.
            Assert.Equal(backups.Select(b => b.Id.ToString()), scheduled);

            File.WriteAllText(Path.Combine(instance.App, "a.txt"), "changed");
            // The scheduled restore takes the id as a string, unlike the Guid of the API method.
            var restore = await Instance.Finish(instance.Panel.Plugin.RestoreBackup(backups[0].Id.ToString()));
            Assert.Equal(TaskState.Completed, restore.State);
            Assert.Equal("alpha", instance.Read("a.txt"));
        }

        [Fact]
        public void PostInit_RegistersTheStoreWithTheVirtualDirectoryService()
        {
            using var instance = new Instance();
            // The store is registered under the name "LocalBackups", compared by full path.
            Assert.Equal(new DirectoryInfo(instance.Store).FullName, instance.Panel.Directories.Directories["LocalBackups"].FullName);

            using var without = new Instance(s => s.Storage.UseVDS = false);
            // With UseVDS off, nothing is registered.
            Assert.Empty(without.Panel.Directories.Directories);
        }
    }
}
