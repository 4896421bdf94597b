/*
 * Wraps a backup manifest for events the scheduler can see. It exposes only the manifest's id,
 * filename and automatic flag, plus an optional reason; the manifest itself stays private.
 */
using System;

namespace LocalFileBackupPlugin
{
    public class BackupActionCompleteEventArgs : EventArgs
    {
        private BackupManifest Manifest { get; }

        public string Reason { get; }
        public string Id => Manifest.Id.ToString();
        public string Filename => Manifest.Filename;
        public bool WasCreatedAutomatically => Manifest.CreatedAutomatically;

        public BackupActionCompleteEventArgs(BackupManifest Manifest, string Reason = "")
        {
            this.Manifest = Manifest;
            this.Reason = Reason;
        }
    }
}
