using ModuleShared;
using Newtonsoft.Json;
using System;

namespace LocalFileBackupPlugin
{
    public class BackupManifest 
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Used on updates,
        /// </summary>
        public Guid? ParentManifest { get; set; } = null;
        public string ModuleName { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        [JsonIgnore]
        public string Filename { get
            {
                return $"{Timestamp:yyyyMMdd-HHmmss}-{Id:N}.zip";
            } 
        }
        public string TakenBy { get; set; }
        public bool StoredLocally { get; set; } = true;
        public bool CreatedAutomatically { get; set; } = false;
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Allows storing metadata betwen plugin calls to this backup.
        /// </summary>
        public string META { get; set; }
        public long TotalSizeBytes { get; set; } = 0;
        /// <summary>
        /// Assume creation order if double inclusion.
        /// </summary>
        public bool Sticky { get; set; } = false;
        /// <summary>
        /// SourceOS that hosts the current manager,
        /// NOT the backup that was taken.
        /// </summary>
        public SupportedOS SourceOS { get; set; }
        public bool StoredRemotely { get; set; } = false;
        public string RemoteStoreId { get; set; }
        public string HashSHA1 { get; set; }
    }
}
