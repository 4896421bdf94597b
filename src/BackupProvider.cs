/*
 * Creates and restores zip backups of a source directory. Each archive is written to a store
 * directory with a JSON manifest embedded in it, and every known backup is recorded in a JSON
 * index keyed by the backup's Guid. Archives can also be copied to and from an S3-compatible
 * bucket. The constructor resolves the store path and reads the index, adding zip files found on
 * disk that the index lacks, while Init reconciles the index with the bucket in the background.
 * Taking a backup runs as a running task behind a one-slot semaphore: it checks count and size
 * limits, may delete the oldest unpinned local backups, then saves, hashes, records and optionally
 * uploads the archive. The Manifests dictionary is shared by all these paths, and most changes to
 * it are followed by WriteBackupsList so the index file stays current.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Ionic.Zip;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// Serves one source directory and one store directory. Only TakeBackup serialises its work,
    /// through BackupConcurrencyCheck; restores, transfers and deletions run without coordination
    /// against it.
    /// </summary>
    public class BackupProvider
    {
        /// <summary>
        /// Names the possible answers to whether another backup fits the configured count and size
        /// limits.
        /// </summary>
        public enum NewBackupState
        {
            MayTakeBackup,
            TotalSizeLimitReached,
            NewBackupWouldExceedLimit,
            BackupCountLimitReached,
            DeletingOldestWouldNotMeetLimits
        }

        /// <summary>
        /// Files whose FileInfo.Extension is in this list are never gathered for a backup.
        /// Extension includes the leading dot, and Contains compares case-sensitively, so ".TMP"
        /// would still be included.
        /// </summary>
        private static readonly string[] IgnoreExtensions = new[]
            {".lck", ".lock", ".backupExclude", ".ampjson", ".pending", ".tmp"};

        /// <summary>
        /// Subdirectory names skipped at every depth of traversal, compared exactly and
        /// case-sensitively against the directory's own name, not its path.
        /// </summary>
        private static readonly string[] IgnoreDirectories = new[]
            {".trash", "temp", "backup", "backups"};

        /// <summary>
        /// Index of all known backups, keyed by manifest Id. ReadBackupsList always assigns a
        /// ConcurrentDictionary, but callers go through IDictionary, so Add throws
        /// ArgumentException when an Id is already present.
        /// </summary>
        private IDictionary<Guid, BackupManifest> Manifests;

        private const string ManifestStoreFile = "Backups.json";

        /// <summary>
        /// Zip entry that carries the serialised manifest inside every archive DoTakeBackup writes.
        /// GetManifestFromFile reads it back to rebuild index entries for archives the index does
        /// not know.
        /// </summary>
        private const string ManifestDataEntryName = "__AMPBackupManifest.ampjson";

        private readonly IRunningTasksManager tasks;

        private readonly Settings settings;

        private readonly IPluginMessagePusher messages;

        private readonly ILogger log;

        private readonly IPlatformInfo platform;

        private readonly IAMPInstanceInfo instance;

        /// <summary>
        /// Holds the application wrapper only if it implements IQuiescable, otherwise null; that is
        /// why every Quiesce and DeQuiesce call is null-conditional.
        /// </summary>
        private readonly IQuiescable app;

        /// <summary>
        /// Set only after a successful existence check or creation, so CheckBucketExists contacts
        /// S3 at most once per instance when it succeeds, and retries after any failure.
        /// </summary>
        private bool BucketPresenceHasBeenChecked;

        /// <summary>
        /// Initial and maximum count of one: while a backup body holds it, CurrentCount is 0, which
        /// TakeBackup uses to refuse a second request.
        /// </summary>
        private readonly SemaphoreSlim BackupConcurrencyCheck = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Does file I/O: it fixes StorePath, creates the store directory if needed, and loads and
        /// reconciles the index before returning.
        /// </summary>
        public BackupProvider(Settings settings, string sourcePath, IRunningTasksManager tasks,
            IPluginMessagePusher messages, ILogger log, IApplicationWrapper app, IPlatformInfo platform,
            IAMPInstanceInfo instance)
        {
            SourcePath = sourcePath;
            this.tasks = tasks;
            this.settings = settings;
            this.messages = messages;
            this.log = log;
            this.platform = platform;
            this.instance = instance;
            // A wrapper that does not implement IQuiescable leaves app null, so backups then run
            // without quiescing the application.
            this.app = app as IQuiescable;
            // StoragePath reads instance, app and settings, so it must run after those fields are
            // assigned. StorePath keeps this value while StoragePath recomputes on every access.
            StorePath = StoragePath;
            // Exceptions other than zip or JSON errors while reading the store escape the
            // constructor.
            ReadBackupsList();
        }

        public event EventHandler<BackupStatusChangeEventArgs> BackupActionStarting;
        public event EventHandler<BackupStatusChangeEventArgs> BackupActionComplete;
        public event EventHandler<BackupStatusChangeEventArgs> BackupActionFailed;

        /// <summary>
        /// StoreFile and every archive path are derived from this; RefreshBackupList reads again
        /// from whatever value it holds at that time.
        /// </summary>
        public string StorePath { get; set; }

        public string SourcePath { get; set; }

        private string StoreFile => Path.Combine(StorePath, ManifestStoreFile);


        /// <summary>
        /// Builds a new list on each access, ordered newest first, so LastOrDefault on it gives the
        /// oldest backup, which DoTakeBackup relies on.
        /// </summary>
        public IReadOnlyList<BackupManifest> BackupList =>
            Manifests.Values.OrderByDescending((m) => m.Timestamp).ToList().AsReadOnly();


        /// <summary>
        /// Builds the store path from settings.Storage.StorePath using an anonymous object carrying
        /// the instance name, the instance id and the namespace of the app's runtime type.
        /// ApplicationName is null when app is null. How placeholders are filled is left to
        /// MergeMembersIntoFormat.
        /// </summary>
        public string StoragePath =>
            new
            {
                InstanceName = instance.InstanceName,
                InstanceId = instance.InstanceId,
                ApplicationName = (app as object)?.GetType().Namespace
            }.MergeMembersIntoFormat(settings.Storage.StorePath);

        public void RefreshBackupList()
        {
            // Reruns the full load. If the index file is absent, the existing in-memory dictionary
            // is kept and only its local flags and orphan scan are refreshed.
            ReadBackupsList();
        }

        /// <summary>
        ///     Reads the list of backups from the store or creates it if it doesn't exist.
        ///     Also checks if the store directory exists and creates it if it doesn't.
        /// </summary>
        private void ReadBackupsList()
        {
            // The store directory must exist before the index is read and the directory is
            // searched for archives.
            if (!Directory.Exists(StorePath))
            {
                Directory.CreateDirectory(StorePath);
            }

            // If the backup manifest doesn't exist or can't be deserialized (corrupt?) then create a new one.
            if (File.Exists(StoreFile))
            {
                // A read failure such as missing permissions is not caught here and propagates to
                // the caller.
                var content = File.ReadAllText(StoreFile);

                try
                {
                    // A file containing JSON "null" deserialises to null rather than throwing, and
                    // is handled by the null check below like a parse failure.
                    Manifests = JsonConvert.DeserializeObject<ConcurrentDictionary<Guid, BackupManifest>>(content);
                }
                catch (JsonException)
                {
                    // A corrupt index is dropped rather than repaired. Archives still on disk are
                    // re-added by the orphan scan below from their embedded manifests.
                    Manifests = null;
                }
            }

            // Covers a first load with no index file, a "null" document and a parse failure; all
            // start from an empty dictionary.
            if (Manifests == null)
            {
                Manifests = new ConcurrentDictionary<Guid, BackupManifest>();
            }

            // Check storage state
            foreach (var manifest in Manifests.Values)
            {
                // Local presence is recomputed from disk on every load. An archive removed by hand
                // leaves its entry listed but with StoredLocally false.
                var filePath = Path.Combine(StorePath, manifest.Filename);
                manifest.StoredLocally = File.Exists(filePath);
            }

            // Check for orphaned backups
            var orphanedBackups = 0;
            // Only top-level *.zip files in the store are considered; subdirectories are not
            // searched.
            foreach (var file in Directory.GetFiles(StorePath, "*.zip"))
            {
                var filename = Path.GetFileName(file);
                // Matches on file name alone against every entry. Any archive whose name already
                // appears in the index, whether local or remote, is not treated as orphaned.
                if (Manifests.Any(m => m.Value.Filename == filename)) continue;

                log.Info($"Found orphaned backup file {filename} in backup store. Adding...");
                BackupManifest manifest;
                try
                {
                    // Returns null for a missing or "null" manifest entry. Zip and JSON exceptions
                    // are caught just below so one bad archive does not stop the scan; any other
                    // exception type propagates.
                    manifest = GetManifestFromFile(filename);
                }
                catch (Exception e) when (e is ZipException || e is JsonException)
                {
                    log.WriteException(e);
                    manifest = null;
                }

                if (manifest == null)
                {
                    log.Warning($"{filename} is missing a manifest entry. Skipping...");
                    continue;
                }

                // An archive whose embedded Id already exists in the index under another file name
                // makes Add throw here.
                Manifests.Add(manifest.Id, manifest);
                orphanedBackups++;
            }

            // The index file is rewritten only when at least one archive was recovered, so a plain
            // load does not touch it.
            if (orphanedBackups > 0)
            {
                log.Info($"{StoragePath} - Added {orphanedBackups} orphaned backups to manifest list.");
                WriteBackupsList();
            }

            log.Debug($"Read manifests for {Manifests.Count} backups.");
        }

        private BackupManifest GetManifestFromFile(string filename)
        {
            // The using declaration disposes the zip at the end of the method, after the entry has
            // been read.
            using var zip = new ZipFile(Path.Combine(StorePath, filename));
            // A null entry means the zip was not produced with an embedded manifest.
            var     entry = zip[ManifestDataEntryName];
            if (entry == null)
            {
                log.Warning($"Backup {filename} is missing a manifest entry. Skipping...");
                return null;
            }

            // Malformed JSON throws JsonException to the caller; only a literal null result is
            // handled here.
            var manifest = JsonConvert.DeserializeObject<BackupManifest>(entry.OpenReader().ReadToEnd());
            if (manifest == null)
            {
                log.Warning($"Backup {filename} has a corrupt manifest entry. Skipping...");
                return null;
            }

            // The archive was just opened from the store, so it is marked local. StoredRemotely
            // keeps whatever value the embedded JSON held.
            manifest.StoredLocally = true;
            return manifest;
        }


        /// <summary>
        /// Iterative depth-first walk using an explicit stack, so deep trees cannot overflow the
        /// call stack. Each directory's .backupExclude and .autoExclude patterns apply only to that
        /// directory's direct children and are not inherited by deeper levels. Qualifying files are
        /// appended to FileList, which the caller owns; after a cancellation it is left partially
        /// filled.
        /// </summary>
        private void PrepareFileListForDirectory(DirectoryInfo Parent, List<FileInfo> FileList, int MaxDepth = 8,
            RunningTask task = null)
        {
            var dirs = new Stack<DirectoryInfo>();
            // Depth is a count of separator-split segments. For example, "/srv/game" splits into
            // "", "srv" and "game", giving 3.
            var rootDepth = Parent.FullName.Split(Path.DirectorySeparatorChar)
                                  .Length; // no need for mono patch, as we just check for length here.

            dirs.Push(Parent);
            while (dirs.Any())
            {
                // Checked once per directory popped, so a cancel stops the walk before the next
                // directory is read.
                if (task.CancelPending)
                {
                    return;
                }

                var dir = dirs.Pop();

                // Depth relative to the root is currentDepth minus rootDepth. For example,
                // "/srv/game/a/b" has 5 segments, which is depth 2 under "/srv/game".
                var currentDepth = dir.FullName.Split(Path.DirectorySeparatorChar)
                                      .Length; // no need for mono patch, as we just check for length here.


                // Rebuilt for every directory, so patterns from a parent never affect its
                // subdirectories.
                var Exclusions   = new List<Regex>();
                var exclusionsFile = Path.Combine(dir.FullName, ".backupExclude");
                var autoExclFile = Path.Combine(dir.FullName, ".autoExclude");
                if (File.Exists(exclusionsFile))
                {
                    log.Debug($"Found backup exclusion file: {exclusionsFile}");
                    var exclude = File.ReadAllLines(exclusionsFile);
                    // Each line becomes a wildcard regex that is matched against bare file and
                    // directory names.
                    Exclusions.AddRange(exclude.Select(Wildcard.ToRegex));
                    log.Debug($"Added {Exclusions.Count} exclusions");
                    // An empty .backupExclude, or one with a line that is just ".", skips this
                    // whole directory: its files, its subdirectories and its auto exclusions.
                    if (exclude.Length == 0 || exclude.Contains("."))
                    {
                        log.Debug($"Skipping {dir.FullName} (Empty .backupExclude in root)");
                        continue;
                    }
                }

                // Auto exclusions are read only when UseAutomaticExclusions is enabled; otherwise
                // the file is ignored.
                if (File.Exists(autoExclFile) && settings.Limits.UseAutomaticExclusions)
                {
                    log.Debug($"Found auto exclusion file: {autoExclFile}");
                    var exclude = File.ReadAllLines(autoExclFile);
                    Exclusions.AddRange(exclude.Select(Wildcard.ToRegex));
                    log.Debug($"Added {exclude.Length} auto exclusions");
                }

                // Children are queued only while depth is at most MaxDepth. With MaxDepth 8,
                // directories at depth 9 are still visited for their files, but nothing below them
                // is visited.
                if (currentDepth - rootDepth <= MaxDepth)
                {
                    // A subdirectory is dropped if any pattern matches its name or it is in
                    // IgnoreDirectories.
                    dir.EnumerateDirectories()
                        .Where(d => !Exclusions.Exists(e => e.IsMatch(d.Name)) && !IgnoreDirectories.Contains(d.Name))
                        .ForEach(dirs.Push);
                }

                // A file is dropped if a pattern matches its name, its extension is ignored, or a
                // sibling lock file named with ".lck" appended exists; for example, "world.dat" is
                // skipped while "world.dat.lck" exists.
                FileList.AddRange(dir.EnumerateFiles()
                                     .Where(f => !Exclusions.Exists(e => e.IsMatch(f.Name)) &&
                                                 !IgnoreExtensions.Contains(f.Extension) &&
                                                 !File.Exists(f.FullName + ".lck")));
            }
        }

        public IEnumerable<FileInfo> BuildFileList(RunningTask task)
        {
            // The walk starts from SourcePath as it stands now, so changing SourcePath affects the
            // next list built.
            var source = new DirectoryInfo(SourcePath);
            var files  = new List<FileInfo>();
            // MaxDirectoryTraversalDepth from settings bounds the traversal as described for
            // PrepareFileListForDirectory.
            PrepareFileListForDirectory(source, files, settings.Limits.MaxDirectoryTraversalDepth, task);
            if (task.CancelPending)
            {
                // A cancelled walk returns an empty sequence so a partial list is never used.
                // Callers still check CancelPending to tell cancellation apart from an empty
                // directory.
                return Enumerable.Empty<FileInfo>();
            }

            return files;
        }

        public ActionResult RestoreBackup(Guid BackupId)
        {
            // An unknown Id fails at once, before any task is created.
            if (!Manifests.ContainsKey(BackupId))
            {
                return ActionResult.FailureReason(new RawString("No such backup with this ID exists."));
            }

            var manifest = Manifests[BackupId];
            // Uses the defaults: nothing is deleted before extraction, and a new task is created.
            return RestoreBackup(manifest);
        }

        public ActionResult RestoreBackup(BackupManifest toRestore, bool deleteFirst = false, RunningTask task = null)
        {
            // Listeners are told a restore is starting before the task exists, so they hear of it
            // even if the task later faults.
            BackupActionStarting.InvokeSafe(this,
                new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore, null));
            if (task == null)
            {
                // A caller-supplied task is reused, which lets the caller watch progress;
                // otherwise an indeterminate task without a progress display is created.
                task = tasks.CreateTask("Restoring Backup", toRestore.Name, indeterminate: true, showProgress: false);
            }

            // The extraction runs asynchronously. This method returns at once with the
            // RunningTask, which stands in as the ActionResult.
            task.RunAsync(async t => { await DoExtractBackup(toRestore, deleteFirst, t); });
            return task;
        }

        /// <summary>
        /// Maps the settings enum one-to-one onto SDK storage class constants. Used for both the
        /// archive and its sidecar manifest upload.
        /// </summary>
        public static S3StorageClass ConvertToS3StorageClass(Settings.S3StorageClasses storageClass)
        {
            S3StorageClass fileStorageClass;
            switch (storageClass)
            {
                case Settings.S3StorageClasses.None:
                    // Null leaves the upload request with no storage class specified.
                    fileStorageClass = null;
                    break;
                case Settings.S3StorageClasses.Standard:
                    fileStorageClass = S3StorageClass.Standard;
                    break;
                case Settings.S3StorageClasses.IntelligentTiering:
                    fileStorageClass = S3StorageClass.IntelligentTiering;
                    break;
                case Settings.S3StorageClasses.OneZoneInfrequentAccess:
                    fileStorageClass = S3StorageClass.OneZoneInfrequentAccess;
                    break;
                case Settings.S3StorageClasses.Glacier:
                    fileStorageClass = S3StorageClass.Glacier;
                    break;
                case Settings.S3StorageClasses.Snow:
                    fileStorageClass = S3StorageClass.Snow;
                    break;
                case Settings.S3StorageClasses.Outposts:
                    fileStorageClass = S3StorageClass.Outposts;
                    break;
                case Settings.S3StorageClasses.GlacierInstantRetrieval:
                    fileStorageClass = S3StorageClass.GlacierInstantRetrieval;
                    break;
                case Settings.S3StorageClasses.DeepArchive:
                    fileStorageClass = S3StorageClass.DeepArchive;
                    break;
                case Settings.S3StorageClasses.StandardInfrequentAccess:
                    fileStorageClass = S3StorageClass.StandardInfrequentAccess;
                    break;
                case Settings.S3StorageClasses.ReducedRedundancy:
                    fileStorageClass = S3StorageClass.ReducedRedundancy;
                    break;
                default:
                    // A settings value outside the listed cases throws rather than uploading with
                    // an unintended class.
                    throw new ArgumentOutOfRangeException(nameof(storageClass), "Unknown storage class");
            }

            return fileStorageClass;
        }

        private async Task<ActionResult> CheckBucketExists()
        {
            // Returns immediately once a check has succeeded, skipping the ListBuckets call on
            // later transfers.
            if (BucketPresenceHasBeenChecked) return ActionResult.Success;

            var bucketName = settings.Cloud.SanitisedBucketName;
            // The pattern is checked case-insensitively, with letters, digits, periods and dashes
            // allowed; any other character fails before any S3 call.
            if (!bucketName.IsMatch(@"^[a-z0-9\-\.]+$", RegexOptions.IgnoreCase))
            {
                return ActionResult.FailureReason(new RawString(
                    "The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and dashes (-)."));
            }

            // A fresh client is created and disposed when the method returns.
            using var s3 = GetS3Client();
            try
            {
                // Compares names case-insensitively against every bucket the credentials can list,
                // and creates the bucket only when none matches.
                if ((await s3.ListBucketsAsync()).Buckets.Find(b =>
                        b.BucketName.ToLowerInvariant() == bucketName.ToLowerInvariant()) == null)
                {
                    await s3.PutBucketAsync(new PutBucketRequest {BucketName = bucketName});
                }

                BucketPresenceHasBeenChecked = true;
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                log.WriteException(e);
                // Every S3 error becomes a failure result carrying the exception message. The flag
                // stays false, so the next call tries again.
                return ActionResult.FailureReason(new RawString(e.Message));
            }
        }

        private async Task<ActionResult> VerifyBucketFiles()
        {
            // With S3 disabled there is nothing to reconcile, and the index is left untouched.
            if (!settings.Cloud.UseS3Storage) return ActionResult.Success;

            // Stops with the bucket check's failure result, such as an invalid name or an S3
            // error, before listing.
            var checkBucketExists = await CheckBucketExists();
            if (!checkBucketExists.Status)
            {
                return checkBucketExists;
            }

            // Disposed in the finally block below, because the early return above never creates a
            // client.
            var s3 = GetS3Client();
            try
            {
                var bucketName = settings.Cloud.SanitisedBucketName;
                var request = new ListObjectsV2Request
                {
                    BucketName = bucketName
                };
                var bucketObjects = new List<S3Object>();
                ListObjectsV2Response response;
                // Pages through the bucket by passing each response's continuation token back in
                // until IsTruncated is false. With S3's usual 1000 keys per page, 2500 objects
                // take 3 requests.
                do
                {
                    response = await s3.ListObjectsV2Async(request);
                    bucketObjects.AddRange(response.S3Objects);
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated);

                // Only keys ending in ".zip" count as archives. A sidecar such as "x.zip.manifest"
                // ends in ".manifest" and is left out.
                var bucketFiles =
                    bucketObjects.Where(o => o.Key.EndsWith(".zip")).Select(o => o.Key)
                            .ToList(); // Only match archive files

                // Only entries already marked as remote take part in the set differences computed
                // next.
                var manifestList = Manifests.Values.Where(m => m.StoredRemotely).Select(m => m.Filename).ToList();

                // Need to handle backups that are in both, in the bucket but not in the manifest, and in the manifest but not in the bucket

                // 1. In the bucket but not in the manifest
                var missingFromManifest = bucketFiles.Except(manifestList).ToList();

                // 2. In the manifest but not in the bucket
                var missingFromBucket = manifestList.Except(bucketFiles).ToList();

                // 3. In both

                //Update 3 values
                Manifests.Values.Where(m => !m.StoredRemotely && bucketFiles.Exists(b => b == m.Filename))
                         .ToList()
                         .ForEach(r => r.StoredRemotely = true);

                // Handle (1) by downloading the manifest file for each of the missing files
                if (missingFromManifest.Any())
                {
                    // For each archive key with no remote-flagged entry, downloads the sidecar
                    // "{key}.manifest" that UploadToS3 writes next to it.
                    log.Info(
                        $"Found {missingFromManifest.Count} files in the bucket that are not in the manifest. Downloading manifest files...");
                    foreach (var missing in missingFromManifest)
                    {
                        var getObjectRequest = new GetObjectRequest
                        {
                            BucketName = bucketName,
                            Key        = missing + ".manifest"
                        };
                        try
                        {
                            // A missing sidecar throws from GetObjectAsync and is logged and
                            // skipped by the catch below; the archive itself is left in the
                            // bucket.
                            var objectContent = await s3.GetObjectAsync(getObjectRequest);
                            using (var reader = new StreamReader(objectContent.ResponseStream))
                            {
                                var manifest = JsonConvert.DeserializeObject<BackupManifest>(await reader.ReadToEndAsync());
                                if (manifest == null)
                                {
                                    log.Warning(
                                        $"Failed to parse manifest for {missing}. Skipping...");
                                    continue;
                                }

                                // The sidecar was serialised before the archive upload finished,
                                // so both flags are overwritten to reflect where this copy
                                // actually is.
                                manifest.StoredRemotely = true;
                                manifest.StoredLocally  = false;
                                // An Id already in the index makes Add throw, which the catch
                                // below logs as a failed manifest download.
                                Manifests.Add(manifest.Id, manifest);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Warning($"Failed to download manifest for {missing}. Skipping...");
                            log.WriteException(e);
                        }
                    }
                }

                // Handle (2) by failing to find the file in the store and updating the manifest
                if (missingFromBucket.Any())
                {
                    // Entries flagged remote whose archive key is absent from the listing lose
                    // that flag.
                    log.Info(
                        $"Found {missingFromBucket.Count} files in the manifest that are not in the bucket. Updating manifest entries...");
                    foreach (var missing in missingFromBucket)
                    {
                        // find the relevant manifest and update it
                        var manifest = Manifests.Values.FirstOrDefault(m => m.Filename == missing);
                        if (manifest == null)
                        {
                            log.Warning($"Failed to find manifest for {missing}. Skipping...");
                            continue;
                        }

                        manifest.StoredRemotely = false;
                        // StoredRemotely was just cleared, so this reduces to whether the archive
                        // is absent locally too; such entries are removed from the index.
                        if (!manifest.StoredLocally && !manifest.StoredRemotely)
                        {
                            log.Info(
                                $"Deleting manifest for {missing} as it is not stored locally or remotely.");
                            Manifests.Remove(manifest.Id);
                        }
                    }
                }

                // These flag changes and additions stay in memory; the index file is not rewritten
                // in this method.
                return ActionResult.Success;
            }
            finally
            {
                // Null-conditional for the case where GetS3Client itself threw.
                s3?.Dispose();
            }
        }

        public void Init()
        {
            // Runs the bucket reconciliation in the background without blocking. Only thrown
            // exceptions are logged; a failure result, such as an invalid bucket name, is
            // discarded.
            Task.Run(VerifyBucketFiles).ContinueWith(t => log.WriteException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public RunningTask UploadToS3(Guid ToArchive, bool RemoveLocalCopy = false)
        {
            // These checks run synchronously and return a failed RunningTask, so no task is
            // created when the request cannot proceed.
            if (!settings.Cloud.UseS3Storage)
            {
                return RunningTask.FailureReason(new RawString("S3 Backups are not enabled."));
            }

            if (!Manifests.ContainsKey(ToArchive))
            {
                return RunningTask.FailureReason(new RawString("No such backup with this ID exists."));
            }

            var toArchive = Manifests[ToArchive];
            // Only backups stored locally and not already remote can be uploaded.
            if (toArchive.StoredRemotely)
            {
                return RunningTask.FailureReason(new RawString(
                    "This backup is already stored remotely and cannot be archived."));
            }

            if (!toArchive.StoredLocally)
            {
                return RunningTask.FailureReason(new RawString(
                    "This backup is not stored locally and cannot be archived."));
            }

            var bucketName = settings.Cloud.SanitisedBucketName;
            // Validated before the task is created so a bad name fails at once. CheckBucketExists
            // repeats the check inside the task.
            if (!bucketName.IsMatch(@"^[a-z0-9\-\.]+$", RegexOptions.IgnoreCase))
            {
                return RunningTask.FailureReason(new RawString(
                    "The bucket name must only contain letters (a-Z), numbers (0-9), periods (.) and dashes (-)."));
            }


            // Determinate from the start, since the upload reports its own progress.
            return tasks.CreateTask("Uploading Backup to S3", toArchive.Name, indeterminate: false)
                        .RunAsync(async t =>
                                  {
                                      try
                                      {
                                          var checkBucketExists = await CheckBucketExists();
                                          if (!checkBucketExists.Status)
                                          {
                                              t.End(TaskState.Faulted, checkBucketExists.Reason);
                                              return;
                                          }

                                          log.Activity($"Uploading backup {toArchive.Name} to S3.");

                                          using var s3     = GetS3Client();
                                          var       fileToUpload = Path.Combine(StorePath, toArchive.Filename);
                                          // PartSize is 5L times 2^20, which is 5,242,880 bytes
                                          // per multipart chunk. The object key is the archive's
                                          // file name.
                                          var request = new TransferUtilityUploadRequest
                                          {
                                              ContentType  = "application/octet-stream",
                                              BucketName   = bucketName,
                                              FilePath     = fileToUpload,
                                              Key          = toArchive.Filename,
                                              CannedACL    = S3CannedACL.Private,
                                              PartSize     = 5L * (int)Math.Pow(2, 20), // 5 MB
                                              StorageClass = ConvertToS3StorageClass(settings.Cloud.S3StorageClass)
                                          };

                                          // Metadata stored with the object: the backup Id, its
                                          // timestamp in round-trip "O" format, its name and its
                                          // description.
                                          request.Metadata.Add("AMPBackupId", toArchive.Id.ToString());
                                          request.Metadata.Add("OriginallyTakenOn", toArchive.Timestamp.ToString("O"));
                                          request.Metadata.Add("AMPBackupName", toArchive.Name);
                                          request.Metadata.Add("AMPBackupDescription", toArchive.Description);

                                          var startTime = DateTime.UtcNow;
                                          // Estimates speed and time remaining from the bytes sent
                                          // so far. For example, 50 MB of 200 MB sent in 10 s
                                          // gives 5 MB/s, so the remaining 150 MB show as a
                                          // 30-second ETA.
                                          void uploadProgress(object sender, UploadProgressArgs e)
                                          {
                                              t.IsIndeterminate = false;
                                              var elapsed         = DateTime.UtcNow.Subtract(startTime);
                                              var bytesPerSec     = e.TransferredBytes / elapsed.TotalSeconds;
                                              var remainingSecs   = (e.TotalBytes - e.TransferredBytes) / bytesPerSec;
                                              var rate            = Utilities.GetFriendlyFileSize(bytesPerSec) + "/sec";
                                              var remainingTime   = new TimeSpan(0, 0, (int)remainingSecs);
                                              t.Speed           = $"ETA {remainingTime} @{rate} - {Utilities.GetFriendlyFileSize(e.TransferredBytes)} / {Utilities.GetFriendlyFileSize(e.TotalBytes)}";
                                              t.ProgressPercent = e.PercentDone;
                                          }

                                          // The local function captures this task and startTime,
                                          // and is detached after the upload finishes.
                                          request.UploadProgressEvent += uploadProgress;

                                          var fileTransferUtility = new TransferUtility(s3);
                                          // store manifest json
                                          var manifestJson = JsonConvert.SerializeObject(toArchive);
                                          // The sidecar is serialised before StoredRemotely is set
                                          // below, so it records the pre-upload flags;
                                          // VerifyBucketFiles overwrites them when reading it
                                          // back.
                                          var manifestRequest = new TransferUtilityUploadRequest
                                          {
                                              ContentType  = "application/octet-stream",
                                              BucketName   = bucketName,
                                              InputStream  = new MemoryStream(Encoding.UTF8.GetBytes(manifestJson)),
                                              Key          = toArchive.Filename +
                                                             ".manifest", // {filename}.manifest for this so we can programmatically find them
                                              CannedACL    = S3CannedACL.Private,
                                              PartSize     = 5L * (int)Math.Pow(2, 20), // 5 MB
                                              StorageClass = ConvertToS3StorageClass(settings.Cloud.S3StorageClass)
                                          };
                                          // The sidecar goes first. If the archive upload then
                                          // fails, the lone sidecar is ignored by
                                          // VerifyBucketFiles, which only lists ".zip" keys.
                                          await fileTransferUtility.UploadAsync(manifestRequest);
                                          await fileTransferUtility.UploadAsync(request);
                                          request.UploadProgressEvent -= uploadProgress;

                                          // Flags change only after both uploads succeed, so a
                                          // failed transfer leaves the entry as local only.
                                          toArchive.StoredRemotely = true;

                                          if (RemoveLocalCopy)
                                          {
                                              // The local copy is removed only after a successful
                                              // upload, and only when requested.
                                              File.Delete(fileToUpload);
                                              toArchive.StoredLocally = false;
                                          }

                                          WriteBackupsList();
                                          t.ProgressPercent = 100;
                                          t.End(TaskState.Completed, "");
                                      }
                                      catch (Exception e)
                                      {
                                          log.WriteException(e);
                                          t.End(TaskState.Faulted, e.Message);
                                      }
                                  });
        }

        public RunningTask DownloadFromS3(Guid ArchiveToFetch, bool RemoveRemoteCopy = false)
        {
            // Unknown Ids and backups already on disk fail immediately without creating a task.
            if (!Manifests.ContainsKey(ArchiveToFetch))
            {
                return RunningTask.FailureReason(new RawString("No such backup with this ID exists."));
            }

            var toDownload = Manifests[ArchiveToFetch];
            if (toDownload.StoredLocally)
            {
                return RunningTask.FailureReason(new RawString(
                    "This backup is already stored locally and cannot be archived."));
            }

            var bucketName = settings.Cloud.SanitisedBucketName;
            if (!bucketName.IsMatch(@"^[a-z0-9\-\.]+$", RegexOptions.IgnoreCase))
            {
                return RunningTask.FailureReason(new RawString(
                    "The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and dashes (-)."));
            }

            // The task runs the delegate built by DownloadFromS3Async, which DoExtractBackup also
            // invokes directly.
            return tasks.CreateTask("Downloading Backup from S3", toDownload.Name, indeterminate: false)
                        .RunAsync(DownloadFromS3Async(toDownload, bucketName, RemoveRemoteCopy));
        }

        private Func<RunningTask, Task> DownloadFromS3Async(BackupManifest toDownload, string bucketName,
            bool RemoveRemoteCopy)
        {
            // Returns a delegate instead of running it, so the same download can run under a task
            // created here or be awaited inline against another task during a restore.
            return async t =>
                   {
                       try
                       {
                           log.Activity($"Downloading backup {toDownload.Name} from S3.");
                           var checkBucketExists = await CheckBucketExists();
                           if (!checkBucketExists.Status)
                           {
                               t.End(TaskState.Faulted, checkBucketExists.Reason);
                               return;
                           }

                           using var s3     = GetS3Client();
                           // The archive is saved into the store under the manifest's file name,
                           // where restore and deletion expect to find it.
                           var destFilePath = Path.Combine(StorePath, toDownload.Filename);

                           var request = new TransferUtilityDownloadRequest
                           {
                               BucketName = bucketName,
                               FilePath   = destFilePath,
                               Key        = toDownload.Filename
                           };
                           var startTime = DateTime.UtcNow;
                           // Same speed and ETA estimate as the upload, fed by the download's byte
                           // counts.
                           void downloadProgress(object sender, WriteObjectProgressArgs e)
                           {
                               t.IsIndeterminate = false;
                               var elapsed         = DateTime.UtcNow.Subtract(startTime);
                               var bytesPerSec     = e.TransferredBytes / elapsed.TotalSeconds;
                               var remainingSecs   = (e.TotalBytes - e.TransferredBytes) / bytesPerSec;
                               var rate            = Utilities.GetFriendlyFileSize(bytesPerSec) + "/sec";
                               var remainingTime   = new TimeSpan(0, 0, (int)remainingSecs);
                               t.Speed           = $"ETA {remainingTime} @{rate} - {Utilities.GetFriendlyFileSize(e.TransferredBytes)} / {Utilities.GetFriendlyFileSize(e.TotalBytes)}";
                               t.ProgressPercent = e.PercentDone;
                           }

                           request.WriteObjectProgressEvent += downloadProgress;
                           var fileTransferUtility = new TransferUtility(s3);
                           await fileTransferUtility.DownloadAsync(request);
                           request.WriteObjectProgressEvent -= downloadProgress;

                           // Marked local only after DownloadAsync completes without throwing.
                           toDownload.StoredLocally = true;
                           if (RemoveRemoteCopy)
                           {
                               // Only the archive key is deleted; its ".manifest" sidecar remains
                               // in the bucket.
                               await s3.DeleteObjectAsync(bucketName, toDownload.Filename);
                               toDownload.StoredRemotely = false;
                           }

                           WriteBackupsList();

                           t.ProgressPercent = 100;
                           t.End(TaskState.Completed, "");
                       }
                       catch (Exception e)
                       {
                           // Failures are logged and fault this task only. A caller awaiting the
                           // delegate, such as DoExtractBackup, gets no exception from it.
                           log.WriteException(e);
                           t.End(TaskState.Faulted, e.Message);
                       }
                   };
        }

        private static bool IsQuotableArgument(string value)
        {
            // True only for a non-empty name free of double quote, backslash, CR, LF and NUL, so
            // wrapping it in double quotes on the chmod command line keeps it one argument. For
            // example, "bin/run.sh" passes and "a\"b" fails.
            return !string.IsNullOrEmpty(value) && value.IndexOfAny(new[] {'"', '\\', '\r', '\n', '\0'}) < 0;
        }

        private AmazonS3Client GetS3Client()
        {
            // Endpoint and authentication region come from settings, which allows S3-compatible
            // services other than the default endpoint.
            var config = new AmazonS3Config
            {
                ServiceURL              = settings.Cloud.S3ServiceURL,
                AuthenticationRegion = settings.Cloud.S3AuthenticationRegion
            };

            // Each call returns a new client with static keys; every caller disposes it.
            return new AmazonS3Client(settings.Cloud.S3AccessKey, settings.Cloud.S3SecretKey, config);
        }

        private async Task DoExtractBackup(BackupManifest toRestore, bool deleteFirst, RunningTask task)
        {
            // Tracks whether the archive was fetched for this restore only, so the temporary local
            // copy can be deleted afterwards.
            var wasFetchedFromS3 = false;
            if (!toRestore.StoredLocally)
            {
                if (toRestore.StoredRemotely)
                {
                    // actually download the backup from S3
                    var fetchTask = tasks.CreateTask("Downloading from S3", "Fetching backup to restore...",
                        indeterminate: false);
                    await DownloadFromS3Async(toRestore, settings.Cloud.SanitisedBucketName,
                        false)(fetchTask); // do not remove remote copy
                    wasFetchedFromS3 = true;
                }
                else
                {
                    // An entry flagged neither local nor remote has no archive to read.
                    task.End(TaskState.Faulted,
                        "Backup manifest has no information on where to find this backup.");
                    return;
                }
            }

            if (deleteFirst)
            {
                // Deletes exactly the files a backup would collect now. Excluded files, ignored
                // files and all directories are left in place.
                var toDelete = BuildFileList(task);
                if (task.CancelPending)
                {
                    task.End(TaskState.Cancelled, "");
                    return;
                }

                // Runs only when the file list was built without cancellation.
                toDelete.ForEach(f => f.Delete());
            }

            // A cancel requested during the download or deletion stops here, before any file is
            // overwritten.
            if (task.CancelPending)
            {
                task.End(TaskState.Cancelled, "");
                return;
            }

            log.Activity($"Restoring Backup {toRestore.Name}");

            try
            {
                var fileToExtract = Path.Combine(StorePath, toRestore.Filename);
                // Errors go to the ZipError handler below instead of throwing; that handler sets
                // Cancel to false to ask the library to continue.
                using (var zip = new ZipFile(fileToExtract) {ZipErrorAction = ZipErrorAction.InvokeErrorEvent})
                {
                    // Checks for cancellation on every progress event, so a cancel stops
                    // extraction between entries.
                    zip.ExtractProgress += (sender, e) =>
                                           {
                                               if (task.CancelPending)
                                               {
                                                   e.Cancel = true;
                                                   task.End(TaskState.Cancelled, "");
                                                   return;
                                               }

                                               switch (e.EventType)
                                               {
                                                   case ZipProgressEventType.Extracting_AfterExtractEntry:
                                                       // Percentage of entries extracted, not bytes; for
                                                       // example, 30 of 120 entries gives 25.
                                                       task.ProgressPercent = (int) ((float) e.EntriesExtracted /
                                                           e.EntriesTotal * 100);
                                                       // On Linux, entries carrying the executable marker
                                                       // comment written during backup get chmod +x. It
                                                       // runs with SourcePath as the working directory on
                                                       // "./" plus the entry name with leading slashes
                                                       // trimmed; for example, "/bin/server" becomes
                                                       // "./bin/server".
                                                       if (platform.OS == SupportedOS.Linux &&
                                                           e.CurrentEntry.Comment == "AMP:unixflags:+x")
                                                       {
                                                           if (!IsQuotableArgument(e.CurrentEntry.FileName))
                                                           {
                                                               log.Warning(
                                                                   $"Not setting executable flag for {e.CurrentEntry.FileName}: unsupported characters in file name");
                                                           }
                                                           else if (Utilities.RunUtility(Utilities.UnixUtils.Chmod, "+x \"./" +
                                                                                                               e.CurrentEntry
                                                                                                                   .FileName
                                                                                                                   .TrimStart('/') +
                                                                                                               "\"",
                                                                   SourcePath) != 0)
                                                           {
                                                               log.Warning(
                                                                   $"Failed to set executable flag for {e.CurrentEntry.FileName}");
                                                           }
                                                       }

                                                       break;
                                                   // Completion is reported from inside the progress
                                                   // callback, which also raises BackupActionComplete.
                                                   case ZipProgressEventType.Extracting_AfterExtractAll:
                                                       task.End(TaskState.Completed, "");
                                                       BackupActionComplete.InvokeSafe(this,
                                                           new BackupStatusChangeEventArgs(toRestore,
                                                               BackupAction.Restore));
                                                       break;
                                               }
                                           };

                    zip.ZipError += (sender, e) =>
                                    {
                                        e.Cancel = false;
                                    };

                    // Existing files under SourcePath are overwritten without prompting.
                    await zip.ExtractAllAsync(SourcePath, ExtractExistingFileAction.OverwriteSilently, task);
                }

                if (wasFetchedFromS3)
                {
                    // Removes the archive downloaded for this restore. Its entry survives because
                    // it is still flagged remote.
                    DeleteLocalBackup(toRestore);
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to extract backup {toRestore.Name}");
                log.WriteExceptionDebug(e);
                // Any exception from opening or extracting faults the task with the message; the
                // full exception goes to the debug log.
                task.End(TaskState.Faulted, "Failed to extract backup: " + e.Message);
            }
        }

        /// <summary>
        ///     Determines if the specified size can be added to the current backup store without exceeding any limits that are
        ///     set.
        /// </summary>
        /// <param name="newBackupSize">The size in megabytes.</param>
        public bool MayTakeBackup(long newBackupSize, bool AccountForCycling = true)
        {
            // Sizes are whole megabytes after integer division, and only backups stored locally
            // count toward the limits.
            var locally  = BackupList.Where(l => l.StoredLocally);
            var totalMB  = locally.Sum(b => b.TotalSizeBytes) / 1024 / 1024;
            // All three comparisons are strict, so landing exactly on MaxTotalSizeMB is refused.
            // For example, 900 MB used with a 150 MB backup gives 1050, which is not under 1000.
            var mayTake = locally.Count() < settings.Limits.MaxBackupCount &&
                          totalMB < settings.Limits.MaxTotalSizeMB &&
                          totalMB + newBackupSize < settings.Limits.MaxTotalSizeMB;

            // With AccountForCycling set, a failing check is still accepted if GetDeleteList would
            // choose at least one backup to delete.
            return mayTake || AccountForCycling && DeletingWouldAllowCycling();
        }

        private void RemoveDeadBackups()
        {
            // Finds entries that claim to be stored only locally but whose file is gone; entries
            // with a remote copy are kept.
            var dead = Manifests.Where(l =>
                l.Value.StoredLocally && !l.Value.StoredRemotely &&
                !File.Exists(Path.Combine(StorePath, l.Value.Filename))).ToList();
            if (dead.Any())
            {
                log.Warning(
                    "Some backups are missing. Please remove backups via AMP instead of deleting files directly.");
                // Iterates a copied list, so removing entries from the dictionary does not disturb
                // the loop.
                foreach (var d in dead)
                {
                    log.Warning($"Backup '{d.Value.Name}' has been removed from the manifest.");
                    Manifests.Remove(d.Key);
                }

                WriteBackupsList();
            }
        }

        public ActionResult TakeBackup(BackupManifest manifest)
        {
            // Fails fast while a backup holds the semaphore. The check and WaitAsync are separate
            // steps, so two calls made at nearly the same moment may both pass, and the second
            // then waits.
            if (BackupConcurrencyCheck.CurrentCount == 0)
                return ActionResult.FailureReason(new RawString("A backup is already in progress."));

            return tasks.CreateTask("Creating Backup", "Building file list...",
                 indeterminate: true, showProgress: true, automatic: manifest.CreatedAutomatically)
                        .RunAsync(async task =>
                                  {
                                      // The finally block releases only while CurrentCount is 0,
                                      // which with a single slot means this body holds it, so the
                                      // count is never raised above one.
                                      await BackupConcurrencyCheck.WaitAsync();
                                      try
                                      {
                                          DoTakeBackup(manifest, task);
                                      }
                                      finally
                                      {
                                          // Only release if we are currently held.
                                          if (BackupConcurrencyCheck.CurrentCount == 0)
                                              BackupConcurrencyCheck.Release();
                                      }
                                  });
        }

        private void DoTakeBackup(BackupManifest manifest, RunningTask task)
        {
            // Checks the root-level .backupExclude up front and reports the reason, because the
            // traversal would otherwise skip the whole root and find no files.
            var exclusionsFile = Path.Combine(SourcePath, ".backupExclude");
            if (File.Exists(exclusionsFile) && string.IsNullOrWhiteSpace(File.ReadAllText(exclusionsFile)))
            {
                task.End(TaskState.Faulted,
                    "The base directory for the backup contains an empty .backupExclude file which excludes the entire directory, as such all files are excluded and there is nothing to back up.");
                return;
            }

            // Raised only after that check, so the empty-exclusion fault sends no events.
            BackupActionStarting.InvokeSafe(this,
                new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, null));

            // Clears entries for vanished local-only archives so they do not count toward the
            // limits checked below.
            RemoveDeadBackups();

            log.Activity($"Creating Backup: {manifest.Name}");
            log.Debug("Building file list...");

            var files       = BuildFileList(task);
            if (task.CancelPending)
            {
                task.End(TaskState.Cancelled, "");
                return;
            }

            // Byte total from the pre-scan; integer division floors it, so 1,572,864 bytes counts
            // as 1 MB.
            var totalSize   = files.Sum(f => f.Length);
            var totalMB     = totalSize / 1024 / 1024;
            // A snapshot from BackupList taken once here. Later Count and LastOrDefault calls see
            // the backups as they were before any cycling.
            var localBackups = BackupList.Where(b => b.StoredLocally);
            var currentSize = localBackups.Sum(b => b.TotalSizeBytes) / 1024 / 1024;

            log.Debug($"File list built: {files.Count()} files totaling {totalMB}MB");

            // An empty list faults the task and raises BackupActionFailed; no archive is created.
            if (!files.Any())
            {
                log.Warning("Backup not taken: No files discovered");
                var message = "No files were found to be backed up. Review the data contained within this instance and any backup exclusions.";
                BackupActionFailed.InvokeSafe(this,
                    new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, message));
                task.End(TaskState.Faulted,
                    message);
                return;
            }

            // The per-backup limit is strict: a backup exactly at MaxIndividualSizeMB is still
            // allowed.
            if (totalMB > settings.Limits.MaxIndividualSizeMB)
            {
                log.Warning("Backup not taken: Backup exceeds individual size limit.");
                var message = $"This backup exceeds the size limit for an individual backup. This backup requires {totalMB}MB but your current limit is configured as {settings.Limits.MaxIndividualSizeMB}. You can adjust this limit under Configuration -> Backups";
                BackupActionFailed.InvokeSafe(this,
                    new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, message));

                task.End(TaskState.Faulted,
                    message);
                return;
            }

            // Enters this block only when the backup neither fits nor would fit after cycling; the
            // checks inside pick the message.
            if (!MayTakeBackup(totalMB))
            {
                // The count limit is reported first because deleting for size would not lift it.
                if (localBackups.Count() >= settings.Limits.MaxBackupCount)
                {
                    log.Warning("Backup not taken: Backup count limit reached.");
                    var message = "You have reached the set backup count limit. Delete some backups before taking a new one.";
                    BackupActionFailed.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest,
                        BackupAction.Archive, message));
                    task.End(TaskState.Faulted, message);
                    return;
                }

                // If not then sizes must be out of whack.
                var sizeDiff     = currentSize - settings.Limits.MaxTotalSizeMB + totalMB;
                // The snapshot is ordered newest first, so the last element is the oldest, or 0 MB
                // when there are no local backups. For example, with 900 MB used, a 1000 MB limit
                // and a 150 MB backup, the sizeDiff computed just above is 50.
                var oldestArchiveMB = localBackups.LastOrDefault()?.TotalSizeBytes / 1024 / 1024 ?? 0;
                // The store is already at or over the total limit before the new backup is
                // counted.
                if (currentSize >= settings.Limits.MaxTotalSizeMB)
                {
                    log.Warning(
                        $"Backup not taken: Total backup size exceeds limit ({currentSize} of {settings.Limits.MaxTotalSizeMB})");
                    var message = $"You have reached the set total backup size limit of {settings.Limits.MaxTotalSizeMB}MB. You need to remove {sizeDiff}MB worth of backups before taking a new one. Your oldest backup is {oldestArchiveMB}MB.";
                    BackupActionFailed.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest,
                        BackupAction.Archive, message));
                    task.End(TaskState.Faulted,
                        message);
                    return;
                }

                // The store has room now but not enough for this backup.
                if (currentSize + totalMB > settings.Limits.MaxTotalSizeMB)
                {
                    // For example, a 1000 MB limit with 900 MB used leaves 100 MB remaining.
                    var remainingMB  = settings.Limits.MaxTotalSizeMB - currentSize;
                    log.Warning(
                        $"Backup not taken: New backup would cause limit to be reached. {totalMB}MB required, {remainingMB}MB remaining.");
                    var message = $"You have {remainingMB}MB free backup space, however this backup requires {totalMB}MB free space. You need to remove {sizeDiff}MB worth of backups before taking a new one. Your oldest backup is {oldestArchiveMB}MB.";
                    BackupActionFailed.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest,
                        BackupAction.Archive, message));
                    task.End(TaskState.Faulted,
                        message);
                    return;
                }
            }

            log.Debug("Checking cycling requirements...");

            // Automatic Cycling
            if (!MayTakeBackup(totalMB, false))
            {
                // Reached when the backup fits only after deleting; CycleBackups removes the
                // backups GetDeleteList selects.
                log.Info("Cycling Backups...");
                CycleBackups();
            }

            // From here progress is shown as a percentage of the bytes written.
            task.Description = $"{manifest.Name} ({totalMB} MB)";
            task.IsIndeterminate = false;
            task.ProgressPercent = 0;

            // The archive's file name comes from the manifest, so the caller controls where it
            // lands in the store.
            var destFilePath = Path.Combine(StorePath, manifest.Filename);

            if (!Directory.Exists(StorePath))
            {
                log.Debug("Backup store directory doesn't exist, creating...");
                Directory.CreateDirectory(StorePath);
            }

            // Records the operating system that produced the archive in the manifest.
            manifest.SourceOS = platform.OS;

            try
            {
                // Entry paths in the archive are computed relative to this root.
                var source  = new DirectoryInfo(SourcePath);
                // Zip64 is always on, so archives over 4 GB or with more than 65535 entries can be
                // written. Names use UTF-8, and the compression level comes from settings.
                using var zip = new ZipFile(destFilePath)
                {
                    ZipErrorAction       = ZipErrorAction.InvokeErrorEvent,
                    UseZip64WhenSaving   = Zip64Option.Always,
                    AlternateEncoding    = Encoding.UTF8,
                    CompressionLevel     = settings.Limits.Compression
                };

                // The application is quiesced while files are read. DeQuiesce is called on
                // completion, on an aborting error and in the finally block, so it can run more
                // than once.
                app?.Quiesce();

                // Running total of bytes from entries already finished, so progress spans the
                // whole archive and not just the current file.
                long previousBytesWritten = 0;
                var StartTime = DateTime.UtcNow;
                // Checks for cancellation on every save event, so a cancel stops the save
                // mid-archive.
                zip.SaveProgress += (sender, e) =>
                                    {
                                        if (task.CancelPending)
                                        {
                                            e.Cancel = true;
                                            task.End(TaskState.Cancelled, "");
                                            return;
                                        }

                                        switch (e.EventType)
                                        {
                                            case ZipProgressEventType.Saving_EntryBytesRead:
                                                var elapsed = DateTime.UtcNow.Subtract(StartTime);
                                                var bytes   = previousBytesWritten + e.BytesTransferred;

                                                // When an entry is complete, its bytes are folded
                                                // into the running total. For example, after a
                                                // 100-byte file finishes, 40 bytes into a 200-byte
                                                // file gives 140; with a 1000-byte total, that shows
                                                // 14%.
                                                if (e.BytesTransferred == e.TotalBytesToTransfer)
                                                {
                                                    // Single File Completed
                                                    previousBytesWritten = bytes;
                                                }

                                                // Calculate progress
                                                task.ProgressPercent = (int) ((float) bytes /
                                                    totalSize                     * 100);
                                                // Speed is measured from StartTime, which is reset
                                                // just before Save, and the ETA divides the bytes
                                                // left by that speed.
                                                var bytesPerSec = bytes / (float) elapsed.TotalSeconds;
                                                var remainingSecs =
                                                    (totalSize - bytes) / bytesPerSec;
                                                var rate = Utilities.GetFriendlyFileSize(bytesPerSec) +
                                                           "/sec";

                                                var remainingTime = new TimeSpan(0, 0, (int) remainingSecs);
                                                task.Speed = string.Format("ETA {0} @{1}", remainingTime, rate);
                                                break;
                                            case ZipProgressEventType.Saving_Completed:
                                                // The entry is added to the index here, before the
                                                // hash exists; the later WriteBackupsList stores it
                                                // again with the hash.
                                                task.End(TaskState.Completed, "");
                                                AddManifest(manifest);
                                                log.Debug("Backup complete.");
                                                BackupActionComplete.InvokeSafe(this,
                                                    new BackupStatusChangeEventArgs(manifest,
                                                        BackupAction.Archive));
                                                app?.DeQuiesce();
                                                break;
                                        }
                                    };

                // Missing files are tolerated because the list was built before saving. Any other
                // error cancels the save, raises BackupActionFailed and faults the task.
                zip.ZipError += (sender, e) =>
                                {
                                    // Don't fail if only a file is missing
                                    if (e.Exception is FileNotFoundException)
                                    {
                                        log.Warning(
                                            $"Unable to add {e.FileName} to archive - file no longer exists - continuing...");

                                        e.Cancel = false;
                                    }
                                    else
                                    {
                                        e.Cancel = true;
                                        app?.DeQuiesce();

                                        var message = "Unable to add " + e.FileName + " to archive: " +
                                                      e.Exception.Message +
                                                      " - aborting.";
                                        BackupActionFailed.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest,
                                            BackupAction.Archive, message));
                                        task.End(TaskState.Faulted, message);
                                    }
                                };

                log.Debug("Adding files to archive...");
                // Each file from the pre-scan is queued for the archive; the actual reading
                // happens during Save.
                foreach (var file in files)
                {
                    if (task.CancelPending)
                    {
                        task.End(TaskState.Cancelled, "");
                        return;
                    }

                    // Refresh re-reads the file's state, since it may have been deleted after the
                    // list was built.
                    file.Refresh();
                    if (!file.Exists)
                    {
                        log.Warning($"{file} was in original backup list but no longer exists. Skipping...");
                        // (this happened during a backup, it get removed from the list somehow but we can just skip if it doesn't exist (files are already gathered for backup at this point))
                    }
                    else
                    {
                        var subdir = "";

                        // If the directory the `file` is in is longer than the SourcePath, then string concat the difference as sub-directory relative to root
                        // E.g. ConanSandbox/Saved/Config/WindowsServer = 37 length - ConanSandbox/Saved/Config = 29 length = 8 length.
                        // So, the substring of the directory path difference at index (29) is /WindowsServer
                        if (file.Directory.FullName.Length > source.FullName.Length)
                        {
                            // Files directly in the root keep an empty subdirectory and land at
                            // the archive root.
                            subdir = Path.Combine(file.Directory.FullName.Substring(source.FullName.Length));
                        }
                        else
                        {
                            subdir = "";
                        }

                        // ZipStream prepends the archive root with a "/" so we don't need to add one here.

                        try
                        {
                            // A failure to queue one file is logged and skipped below without
                            // aborting the backup.
                            var entry = zip.AddFile(file.FullName, subdir);
                            try
                            {
                                // On Linux, the file's mode is read through a native statx call.
                                // If the executable bit is set, the entry comment marks it so
                                // restore can run chmod +x; any failure here is swallowed so the
                                // file is still added.
                                if (platform.OS == SupportedOS.Linux)
                                {
                                    // Hack until the backend uses .Net 7
                                    if (NativeMethods.statx(0, file.FullName, 0, 0, out var statx) == 0)
                                    {
                                        // Set the +x flag
                                        if ((statx.Mode & (int) LinuxFileMaskBits.S_IEXEC) > 0)
                                        {
                                            entry.Comment = "AMP:unixflags:+x";
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // Ignore
                            }
                        }
                        catch (Exception e)
                        {
                            log.Warning($"Unable to add {file.FullName} to backup archive. Skipping and continuing...");
                            log.WriteException(e);
                        }
                    }
                }

                // The recorded size is the source total from the pre-scan, not the compressed
                // archive size, and the limit checks sum this value.
                manifest.TotalSizeBytes = totalSize;
                manifest.StoredLocally  = true;

                var entryText = JsonConvert.SerializeObject(manifest);
                // The manifest is embedded before saving, so the index can later be rebuilt from
                // the archive alone. The hash is not part of it because it is computed after Save.
                zip.AddEntry(ManifestDataEntryName, entryText);

                log.Debug("Saving archive...");

                // Files are read during Save, so the speed estimate is timed from here rather than
                // from when files were queued.
                StartTime = DateTime.UtcNow;
                zip.Save();

                // Ends the task even if the Saving_Completed handler has already done so.
                task.End(TaskState.Completed, "");

                // SHA-1 of the finished archive as lowercase hex without dashes; for example,
                // bytes 0A FF become "0aff".
                using (var sha1 = SHA1.Create())
                {
                    using (var stream = File.OpenRead(destFilePath))
                    {
                        var hash  = sha1.ComputeHash(stream);
                        manifest.HashSHA1 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }

                // Rewrites the index so the stored entry includes the hash.
                WriteBackupsList();

                if (settings.Cloud.UseS3Storage &&
                    settings.Cloud.S3UploadMode == Settings.S3UtilisationMode.UploadAllBackups)
                {
                    // Starts an upload as its own task without waiting for it; the backup is
                    // reported complete regardless of the upload's outcome.
                    UploadToS3(manifest.Id);
                }
            }
            catch (Exception e)
            {
                // Faults the task, logs the full exception and raises BackupActionFailed with a
                // generic message.
                task.End(TaskState.Faulted, e.Message);
                log.Error($"Error writing backup: {e}");
                BackupActionFailed.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest,
                    BackupAction.Archive, "Error writing backup. See log for more information."));
            }
            finally
            {
                // Runs on every exit from the try block, including the cancellation return inside
                // the file loop.
                app?.DeQuiesce();
            }
        }

        /// <summary>
        ///     Gets a list of backups that would need to be deleted in order to take a new backup.
        /// </summary>
        private IEnumerable<BackupManifest> GetDeleteList()
        {
            // Picks which local backups cycling would delete. Candidates are non-sticky local
            // backups, oldest first. DoNothing selects none. ReplaceOldest takes only the oldest,
            // and returns it only if that brings the total under the limit. Any other policy keeps
            // taking the oldest until the total is under MaxTotalSizeMB. The new backup's size is
            // not part of this calculation.
            var deleteList = new List<BackupManifest>();
            if (settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.DoNothing)
            {
                return deleteList;
            }

            // Determine what needs removed
            var deleteListManifest = Manifests.Where(m => !m.Value.Sticky && m.Value.StoredLocally).Select(kvp => kvp.Value)
                             .OrderBy(m => m.Timestamp).ToList();
            // Sticky and remote-only backups can never be picked, so with none left there is
            // nothing to offer.
            if (!deleteListManifest.Any())
            {
                return deleteList;
            }

            // The running total includes sticky backups, even though only non-sticky ones can be
            // subtracted from it.
            var currentSize = BackupList.Where(b => b.StoredLocally).Sum(b => b.TotalSizeBytes) / 1024 / 1024;

            // Runs at least once, so one backup is chosen even when the store is already under the
            // size limit, for example when only the count limit blocked the backup.
            do
            {
                // If the manifest isn't sorted at this point then this entire function fails to produce a valid list of backups to delete because it always deletes the first.

                var manifest = deleteListManifest.FirstOrDefault();
                // Limits reached?
                if (manifest == null)
                {
                    // Candidates ran out before the total fell under the limit, so nothing is
                    // deleted at all. For example, a 1000 MB limit, 1500 MB used and only 300 MB
                    // of unpinned backups gives an empty result.
                    return Enumerable.Empty<BackupManifest>();
                }

                currentSize -= manifest.TotalSizeBytes / 1024 / 1024;
                deleteList.Add(manifest);
                deleteListManifest.Remove(manifest);

                if (settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.ReplaceOldest)
                {
                    // For example, a 1000 MB limit with 1200 MB used and a 150 MB oldest backup
                    // leaves 1050, so ReplaceOldest returns nothing.
                    if (currentSize >= settings.Limits.MaxTotalSizeMB)
                    {
                        return new List<BackupManifest>();
                    }

                    return deleteList;
                }
            } while (currentSize >= settings.Limits.MaxTotalSizeMB);

            // For example, under the keep-deleting policy, 1200 MB used and oldest backups of 150
            // MB then 100 MB give 1050 and then 950, so both are returned.
            return deleteList;
        }

        private void CycleBackups()
        {
            // GetDeleteList is computed again here, so it reflects the index as it is at cycling
            // time.
            var toDelete = GetDeleteList();
            foreach (var manifest in toDelete)
            {
                // Marked automatic, so sticky backups are refused. The result of each deletion is
                // ignored, so one that refuses, for example because it has child backups, does not
                // stop the others.
                DeleteLocalBackup(manifest, true);
            }
        }

        private bool DeletingWouldAllowCycling()
        {
            // True whenever at least one backup would be chosen; whether that frees enough space
            // for the new backup is not checked.
            return GetDeleteList().Any();
        }

        private void AddManifest(BackupManifest manifest)
        {
            // Throws if the Id is already in the index, and the index file is then not rewritten.
            Manifests.Add(manifest.Id, manifest);
            WriteBackupsList();
        }

        public Task<ActionResult> DeleteS3Backup(Guid BackupId)
        {
            if (!Manifests.ContainsKey(BackupId))
            {
                // Wraps the failure in a completed Task so the signature matches the asynchronous
                // overload.
                return Task.FromResult(ActionResult.FailureReason(new RawString("No such backup with this ID exists.")));
            }

            var manifest = Manifests[BackupId];
            return DeleteS3Backup(manifest);
        }

        public async Task<ActionResult> DeleteS3Backup(BackupManifest manifest)
        {
            if (!manifest.StoredRemotely)
            {
                // The failure result here is constructed directly instead of through
                // FailureReason.
                return new ActionResult(false, new RawString("Backup is not stored remotely."));
            }

            using var s3 = GetS3Client();
            // S3 errors propagate to the caller, and the flags stay unchanged. Only the archive
            // key is deleted.
            await s3.DeleteObjectAsync(settings.Cloud.SanitisedBucketName, manifest.Filename);


            manifest.StoredRemotely = false;

            // With neither copy left, the entry is removed from the index entirely.
            if (!manifest.StoredLocally)
            {
                Manifests.Remove(manifest.Id);
            }

            WriteBackupsList();
            return ActionResult.Success;
        }

        public ActionResult DeleteLocalBackup(Guid BackupId)
        {
            if (!Manifests.ContainsKey(BackupId))
            {
                return ActionResult.FailureReason(new RawString("No such backup with this ID exists."));
            }

            var manifest = Manifests[BackupId];
            return DeleteLocalBackup(manifest);
        }

        public ActionResult DeleteLocalBackup(BackupManifest manifest, bool IsAutomatic = false)
        {
            // Only automatic callers are stopped by the sticky flag; a user-initiated delete can
            // remove a sticky backup.
            if (manifest.Sticky & IsAutomatic)
            {
                return ActionResult.FailureReason(new RawString(
                    "Sticky backups may not be deleted by automatic processes"));
            }

            if (!manifest.StoredLocally)
            {
                return ActionResult.FailureReason(new RawString("Backup is not stored locally and cannot be deleted."));
            }

            // Refuses while any entry names this backup as its ParentManifest.
            if (Manifests.FirstOrDefault((m) => m.Value.ParentManifest == manifest.Id).Value != null)
            {
                return ActionResult.FailureReason(
                    new RawString("This backup has child backups and cannot be deleted."));
            }

            log.Activity($"Deleting Backup {manifest.Name}{(IsAutomatic ? " (Automatic Operation)" : "")}");

            var fileToDelete = Path.Combine(StorePath, manifest.Filename);
            // A file already missing from disk is not an error; the flags and index are still
            // updated.
            if (File.Exists(fileToDelete))
            {
                File.Delete(fileToDelete);
            }

            manifest.StoredLocally = false;

            // The entry is kept when a remote copy still exists, so it can be downloaded later.
            if (!manifest.StoredRemotely)
            {
                Manifests.Remove(manifest.Id);
            }

            WriteBackupsList();
            return ActionResult.Success;
        }

        public void SetBackupSticky(BackupManifest manifest, bool sticky)
        {
            log.Activity($"Backup {manifest.Name} made {(sticky ? "sticky" : "unsticky")}");
            // Sticky backups are never chosen by GetDeleteList, and DeleteLocalBackup refuses them
            // when called automatically.
            manifest.Sticky = sticky;
            WriteBackupsList();
        }


        private void WriteBackupsList()
        {
            // Serialises the whole dictionary keyed by Guid, the same shape ReadBackupsList
            // deserialises.
            var content = JsonConvert.SerializeObject(Manifests);

            // Recreates the store directory in case it was removed after construction.
            if (!Directory.Exists(StorePath))
            {
                Directory.CreateDirectory(StorePath);
            }

            // Overwrites the whole index file on every change.
            File.WriteAllText(StoreFile, content);
        }
    }
}
