/*
 * Exposes the backup provider as permission-checked JSON API calls. Each method mostly forwards to
 * BackupProvider and adds only id lookups and manifest construction. Lookups scan the provider's
 * current BackupList, so an id missing from that list is reported as a failure before the provider
 * is called. PluginMain's scheduled tasks also call TakeBackup and RestoreBackup here, reusing the
 * same paths.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LocalFileBackupPlugin
{
    public class WebMethods : WebMethodsBase
    {
        private readonly BackupProvider provider;
        private readonly string moduleName;
        private readonly ILogger log;
        private readonly IRunningTasksManager tasks;
        public WebMethods(BackupProvider provider, string moduleName, ILogger log, IRunningTasksManager tasks)
        {
            this.provider = provider;
            this.moduleName = moduleName;
            this.log = log;
            this.tasks = tasks;
        }

        /// <summary>
        /// Each member names one permission node under Backups, which the RequiresPermissions
        /// attribute on the matching method refers to.
        /// </summary>
        [PermissionNodeName("Backups")]
        public enum BackupPermissions : int
        {
            ViewBackupsList,
            CreateBackup,
            DeleteBackup,
            RestoreBackup,
            ToggleStickiness,
            ArchiveBackup,
            TransferBackup
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.ViewBackupsList)]
        public void RefreshBackupList()
        {
            provider.RefreshBackupList();
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.TransferBackup)]
        public RunningTask UploadToS3(Guid BackupId)
        {
            return provider.UploadToS3(BackupId, false);
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.TransferBackup)]
        public RunningTask DownloadFromS3(Guid BackupId)
        {
            return provider.DownloadFromS3(BackupId, false);
        }
        [JSONMethod]
        [RequiresPermissions(BackupPermissions.DeleteBackup)]
        public Task<ActionResult> DeleteFromS3(Guid BackupId)
        {
            return provider.DeleteS3Backup(BackupId);
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.ViewBackupsList)]
        public IEnumerable<BackupManifest> GetBackups()
        {
            return provider.BackupList;
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.RestoreBackup)]
        public ActionResult RestoreBackup(Guid BackupId, bool DeleteExistingData = false)
        {
            // The lookup is a linear scan by Guid. A missing id returns a failure without calling
            // the provider.
            var backup = provider.BackupList.FirstOrDefault(l => l.Id.Equals(BackupId));

            if (backup == null)
                return ActionResult.FailureReason((RawString)"The supplied backup ID does not exist.");
            else
                return provider.RestoreBackup(backup, DeleteExistingData);
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.DeleteBackup)]
        public void DeleteLocalBackup(Guid BackupId)
        {
            // Unlike restore and stickiness, this method does no existence check before calling
            // the provider.
            provider.DeleteLocalBackup(BackupId);
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.ToggleStickiness)]
        public ActionResult SetBackupSticky(Guid BackupId, bool Sticky)
        {
            var backup = provider.BackupList.FirstOrDefault(l => l.Id.Equals(BackupId));

            if (backup == null)
                return ActionResult.FailureReason((RawString)"The supplied backup ID does not exist.");
            else
                provider.SetBackupSticky(backup, Sticky);

            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.CreateBackup)]
        public ActionResult TakeBackup(string Title, string Description, bool Sticky, bool WasCreatedAutomatically = false /*used when calling TakeBackup via a trigger*/)
        {
            // Builds the manifest from caller input. A null, empty or whitespace title becomes
            // Manual Backup, and with no current session TakenBy falls back to SYSTEM.
            var backup = new BackupManifest()
            {
                Name = string.IsNullOrWhiteSpace(Title) ? "Manual Backup" : Title,
                Description = Description,
                TakenBy = AMPSession.Current?.Username ?? "SYSTEM",
                Sticky = Sticky,
                ModuleName = moduleName,
                CreatedAutomatically = WasCreatedAutomatically
            };
            // The provider's ActionResult is returned unchanged, so its failures reach the caller
            // as they are.
            return provider.TakeBackup(backup);
        }
    }
}
