/*
 * Packages a backup manifest, the action on it and an optional reason as read-only event data for
 * backup status change notifications.
 */
using System;

namespace LocalFileBackupPlugin
{
    public class BackupStatusChangeEventArgs : EventArgs
    {
        public BackupManifest Manifest { get; }
        /// <summary>
        /// The operation that the event reports.
        /// </summary>
        public BackupAction Action { get; }
        public string Reason { get; }
        /// <summary>
        /// Reason stays null when omitted; the get-only properties can be set only here.
        /// </summary>
        public BackupStatusChangeEventArgs(BackupManifest Manifest, BackupAction Action, string Reason = null) 
        {
            this.Manifest = Manifest; this.Action = Action; this.Reason = Reason;
        }
    }
}
