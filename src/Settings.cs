/*
 * Declares the stored configuration for the backup module in three nested sections: size, count
 * and compression limits; S3 upload options; and where backups are read from and stored.
 * PluginMain loads one instance, reads Storage directly to choose the source directory and the VDS
 * registration, and hands the whole object to the backup provider. Fields marked with WebSetting
 * carry a display name and description for the settings UI. The unmarked fields are configuration
 * without that metadata.
 */
using Ionic.Zlib;
using ModuleShared;
using System.ComponentModel;
using System.Configuration;

namespace LocalFileBackupPlugin
{
    [Description("Backups")]
    public class Settings : SettingStore
    {
        [Description("Backups")]
        [SettingsGroupName("Storage Limits:storage")]
        public class BackupLimits : SettingSectionStore
        {
            /// <summary>
            /// With the default DoNothing, a full store blocks new backups rather than removing old
            /// ones, as the policy descriptions below state.
            /// </summary>
            [WebSetting("Backup Replacement Policy", "What action should be taken if the backup limit is reached and a new backup is started", false, "", "", "", false, "", "", "", null, 0)]
            public BackupReplacePolicy ReplacePolicy = BackupReplacePolicy.DoNothing;

            [WebSetting("Use Smart Backup Exclusions", "If enabled and supported by the current application, files that were present immediately after the first time the application was installed are automatically excluded from backups.", false, "", "", "", false, "", "", "", null, 1)]
            public bool UseAutomaticExclusions = false;

            /// <summary>
            /// Caps the combined size of all stored backups. MaxIndividualSizeMB below caps a
            /// single backup measured uncompressed. The defaults set the individual cap at exactly
            /// half the total: 10140 MB against 20280 MB.
            /// </summary>
            [WebSetting("Backup Space Limit (MB)", "The maximum amount of disk space to allow for all stored backups", false, "", "", "", false, "", "MB", "", null, 10)]
            public int MaxTotalSizeMB = 20280;

            [WebSetting("Individual Backup Limit (MB)", "The maximum amount of disk space (uncompressed) to allow for a single backup", false, "", "", "", false, "", "MB", "", null, 10)]
            public int MaxIndividualSizeMB = 10140;
            [WebSetting("Backup Count Limit", "The maximum number of backups to store irrespective of size", false, "", "", "", false, "", "backups", "", null, 10)]
            public int MaxBackupCount = 28;
            /// <summary>
            /// Has no WebSetting attribute, so it carries no display metadata for the settings UI.
            /// </summary>
            public int MaxDirectoryTraversalDepth = 8;

            [WebSetting("Backup Compression Level", "What level of compression to apply to newly created backups. Lower levels of compressison require less CPU time to create and extract, but result in larger files.", false, "", "", "", false, "", "", "", null, 2)]
            public CompressionLevel Compression = CompressionLevel.Level6;
        }

        [Description("Backups")]
        [SettingsGroupName("Cloud Storage:cloud_sync")]
        public class CloudStorageSettings : SettingSectionStore
        {

            [WebSetting("Use S3 Storage for Backups", "If enabled, AMP will be able to upload backups to any S3 compatible storage service.", false, "", "", "", false, "", "", "", null, 0)]
            public bool UseS3Storage = false;
            [WebSetting("S3 Service URL", "Endpoint for your S3 compatible service.", false, "", "", "", false, "", "", "", null, 2)]
            public string S3ServiceURL = "";
            [WebSetting("S3 Authentication Region", "Optional - Some S3 compatible services require a region to be specified for authentication.", false, "", "", "", false, "", "", "", null, 10)]
            public string S3AuthenticationRegion = "";
            [WebSetting("S3 Bucket Name", "The name of the bucket to be used for this instances backups. Use different buckets for different instances.", false, "", "", "", false, "", "", "", null, 10)]
            public string S3BucketName = "AMPBackups";
            /// <summary>
            /// Derived rather than stored. It swaps underscores for hyphens because S3 bucket names
            /// may not contain underscores, so My_Backups becomes My-Backups. Letter case is left
            /// unchanged.
            /// </summary>
            public string SanitisedBucketName => S3BucketName.Replace("_", "-");
            [WebSetting("S3 Access Key", "Your access key for your chosen S3 service", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string S3AccessKey = "";
            [WebSetting("S3 Secret Key", "Your secret key for your chosen S3 service", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string S3SecretKey = "";

            [WebSetting("S3 Storage Class", "Which storage classification to use for uploaded backups. Determines the cost and access limitations of the uploaded object.", false, "", "", "", false, "", "", "", null, 10)]
            public S3StorageClasses S3StorageClass = S3StorageClasses.Standard;

            [WebSetting("S3 Upload Mode", "Whether all backups should be uploaded, or just those for which there is insufficient space to store locally.", false, "", "", "", false, "", "", "", null, 1)]
            public S3UtilisationMode S3UploadMode = S3UtilisationMode.UploadAllBackups;
        }

        /// <summary>
        /// Carries no WebSetting attributes. PluginMain reads OverrideOriginDirectory,
        /// OriginDirectory and UseVDS directly.
        /// </summary>
        public class StorageSettings : SettingSectionStore
        {
            public bool OverrideOriginDirectory = false;
            public string StorePath = "./Backups/";
            public string OriginDirectory = "";

            public bool UseVDS = true;
        }

        /// <summary>
        /// Each section is created at declaration, so it starts non-null before any loaded values
        /// are applied.
        /// </summary>
        public BackupLimits Limits = new BackupLimits();
        public StorageSettings Storage = new StorageSettings();

        public CloudStorageSettings Cloud = new CloudStorageSettings();

        /// <summary>
        /// Members take the implicit values 0, 1 and 2. Inserting or reordering members would
        /// change what any stored number means.
        /// </summary>
        public enum BackupReplacePolicy : int
        {
            [EnumDisplayName("Do Nothing", "Backups will be skipped entirely if there isn't enough free space, and backups must be periodically deleted manually.", "")]
            DoNothing,
            [EnumDisplayName("Delete Single Oldest", "Only deletes the oldest backup. If this isn't enough to make space, no backup is taken and no deletion occurs.", "")]
            ReplaceOldest,
            [EnumDisplayName("Delete Multiple", "Keeps deleting as many backups as are necessary to make room for a new one. If the new backup is larger than the total backup limit, no deletion or backup takes place.", "")]
            KeepDeleting
        }

        public enum S3StorageClasses
        {
            /// <summary>
            /// None takes the value 0, so a zero value maps to None rather than Standard. The field
            /// default is set explicitly to Standard.
            /// </summary>
            None,
            Standard,
            IntelligentTiering,
            OneZoneInfrequentAccess,
            Glacier,
            DeepArchive,
            StandardInfrequentAccess,
            ReducedRedundancy,
            Snow,
            Outposts,
            GlacierInstantRetrieval
        }

        public enum S3UtilisationMode
        {
            [EnumDisplayName("Upload all backups")]
            UploadAllBackups,
            [EnumDisplayName("Manual only")]
            Manual
        }
    }
}
