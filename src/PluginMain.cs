/*
 * Hosts the backup module. The constructor loads the settings, builds the backup provider and the
 * API method set around it, and subscribes to the provider's status events, which it passes on as
 * schedulable events with a smaller payload. Init then hands the API methods to the host,
 * registers the provider as a feature and initialises it. PostInit may register the backup storage
 * folder with a virtual directory service. Scheduled tasks go through the same WebMethods entry
 * points as API calls and are flagged as automatic.
 */
using System;
using System.IO;
using ModuleShared;
using FileManagerPlugin;

namespace LocalFileBackupPlugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly Settings settings;
        private readonly WebMethods methods;
        private readonly BackupProvider provider;
        private readonly IApplicationWrapper app;
        private readonly ILogger log;
        private readonly IFeatureManager features;
        private readonly IPluginMessagePusher messages;

        private IVirtualDirectoryService vds = null;

        public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager tasks, IFeatureManager features, IApplicationWrapper app, IPluginMessagePusher messages, IAMPInstanceInfo instanceInfo)
        {
            // Settings load first because both the source directory and the provider depend on
            // them.
            settings = config.Load<Settings>("", true);

            // Backups are read from OriginDirectory only when the override flag is set. Otherwise
            // they come from the application's base directory, even if OriginDirectory holds a
            // path.
            string sourceDirectory = settings.Storage.OverrideOriginDirectory ? settings.Storage.OriginDirectory : app.BaseDirectory;

            provider = new BackupProvider(settings, sourceDirectory, tasks, messages, log, app, currentPlatform, instanceInfo);

            this.messages = messages;
            this.features = features;
            this.app = app;
            this.log = log;

            // The application's namespace is passed as the module name, which WebMethods stamps
            // onto every manifest it creates.
            methods = new WebMethods(provider, app.GetType().Namespace, log, tasks);

            // The provider's three status events are passed on below as plugin events, re-wrapped
            // so subscribers see only the manifest summary and the reason.
            provider.BackupActionComplete += Provider_BackupActionComplete;
            provider.BackupActionStarting += Provider_BackupActionStarting;
            provider.BackupActionFailed += Provider_BackupActionFailed;
        }

        private void Provider_BackupActionFailed(object sender, BackupStatusChangeEventArgs e)
        {
            BackupFailed?.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest, e.Reason));
        }

        private void Provider_BackupActionStarting(object sender, BackupStatusChangeEventArgs e)
        {
            BackupStarting?.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest, e.Reason));
        }

        private void Provider_BackupActionComplete(object sender, BackupStatusChangeEventArgs e)
        {
            // Only Archive and Restore are passed on; transfer actions complete without raising
            // any plugin event.
            switch (e.Action)
            {
                case BackupAction.Archive:
                    TakeBackupComplete?.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest));

                    // An automatic archive raises both TakeBackupComplete and
                    // ScheduledBackupComplete, so a handler attached to both runs twice for it.
                    if (e.Manifest.CreatedAutomatically)
                        ScheduledBackupComplete?.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest));

                    break;
                case BackupAction.Restore:
                    RestoreBackupComplete?.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest));
                    break;
            }
        }

        public override bool HasFrontendContent => true;
        public override System.Collections.Generic.IEnumerable<SettingStore> SettingStores
        {
            get
            {
                yield return settings;
            }
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            // The host receives the API methods first, and the provider is registered as a feature
            // before its own Init runs.
            APIMethods = methods;
            features.RegisterFeature(provider);
            provider.Init();
        }

        [ScheduleableTask("Take a backup")]
        public ActionResult TakeBackup(TriggerInfo source)
        {
            // Scheduled backups always get the title Scheduled Backup and the trigger's
            // description. They are marked automatic, so completion also raises
            // ScheduledBackupComplete.
            return methods.TakeBackup("Scheduled Backup", source.Description, false, true);
        }
        [ScheduleableTask("Take a sticky backup")]
        public ActionResult TakeStickyBackup(TriggerInfo source)
        {
            return methods.TakeBackup("Scheduled Backup", source.Description, true, true);
        }

        [ScheduleableTask("Restore a backup")]
        public ActionResult RestoreBackup(string BackupId)
        {
            // Guid.Parse throws FormatException for a malformed id, and a scheduled restore never
            // deletes existing data.
            return methods.RestoreBackup(Guid.Parse(BackupId), false);
        }

        [ScheduleableEvent("A backup has started.")]
        public event EventHandler<BackupActionCompleteEventArgs> BackupStarting;
        [ScheduleableEvent("A backup has failed.")]
        public event EventHandler<BackupActionCompleteEventArgs> BackupFailed;
        [ScheduleableEvent("A backup finishes archiving.")]
        public event EventHandler<BackupActionCompleteEventArgs> TakeBackupComplete;
        [ScheduleableEvent("A scheduled backup finishes archiving.")]
        public event EventHandler<BackupActionCompleteEventArgs> ScheduledBackupComplete;
        [ScheduleableEvent("A backup finishes restoring.")]
        public event EventHandler<BackupActionCompleteEventArgs> RestoreBackupComplete;

        public override void PostInit()
        {
            if (settings.Storage.UseVDS)
            {
                // If the feature is unavailable, vds stays null and the null-conditional call
                // below skips registration.
                vds = features.RequestFeature<IVirtualDirectoryService>();

                try
                {
                    vds?.RegisterDirectory("LocalBackups", new DirectoryInfo(this.provider.StoragePath));

                }catch(Exception ex)
                {
                    // The exception is logged and not rethrown, so a bad storage path leaves the
                    // plugin running without the virtual directory.
                    log.Error($"Unable to add default directory store of {this.provider.StoragePath} (is the path format valid?) - {ex.Message}");
                    log.WriteExceptionDebug(ex);
                }

            }
        }
    }
}
