/*
 * Tests the plugin's S3 backup handling against a local moto_server that stands in for S3. One
 * MotoServer is shared by the test class through IClassFixture, while each test gets its own
 * bucket name. Each test builds an Instance whose cloud settings point at that server and takes a
 * backup. It then drives uploads, downloads, deletes and restores through instance.Methods and
 * checks the StoredLocally and StoredRemotely flags.
 */
using Amazon.S3;
using Amazon.S3.Model;
using ModuleShared;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    /// <summary>Starts moto_server on a free loopback port for the S3 tests and stops it afterwards.</summary>
    public sealed class MotoServer : IDisposable
    {
        private readonly Process process;
        public string Url { get; }

        public MotoServer()
        {
            // Port 0 lets the OS choose a free loopback port, and stopping the listener releases
            // it so the server process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";
            process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") {RedirectStandardError = true, RedirectStandardOutput = true});
            // Reading both redirected streams asynchronously keeps the pipes drained, so the child
            // process cannot stall on a full output buffer.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Polls until a TCP connect succeeds, sleeping 100 ms between tries. Once tries
            // reaches 300 the filter no longer catches, so the SocketException leaves the
            // constructor after about 30 s.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Passing true kills the whole process tree, not just the launched process.
            process.Kill(true);
            process.Dispose();
        }
    }

    public class S3Tests : IClassFixture<MotoServer>
    {
        private readonly MotoServer moto;
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets a fresh bucket and sees
        /// no other test's objects.
        /// </summary>
        private readonly string bucket = "backups-" + Guid.NewGuid().ToString("N");

        public S3Tests(MotoServer moto)
        {
            this.moto = moto;
        }

        private Instance S3Instance(Settings.S3UtilisationMode mode = Settings.S3UtilisationMode.Manual) => new Instance(s =>
        {
            s.Cloud.UseS3Storage = true;
            s.Cloud.S3UploadMode = mode;
            s.Cloud.S3ServiceURL = moto.Url;
            s.Cloud.S3BucketName = bucket;
            s.Cloud.S3AccessKey = "test";
            s.Cloud.S3SecretKey = "test";
        });

        /// <summary>
        /// Awaits the action through Instance.Finish and fails unless the final state is Completed.
        /// </summary>
        private static async Task Completes(ActionResult result) => Assert.Equal(TaskState.Completed, (await Instance.Finish(result)).State);

        [Fact]
        public async Task UploadDownloadAndDelete_MoveTheBackupBetweenStoreAndBucket()
        {
            using var instance = S3Instance();
            var backup = await instance.Backup();
            var zip = Path.Combine(instance.Store, backup.Filename);

            await Completes(instance.Methods.UploadToS3(backup.Id));
            Assert.True(instance.Find(backup.Id).StoredRemotely);
            instance.Methods.DeleteLocalBackup(backup.Id);
            Assert.False(File.Exists(zip));
            Assert.False(instance.Find(backup.Id).StoredLocally);

            await Completes(instance.Methods.DownloadFromS3(backup.Id));
            Assert.True(File.Exists(zip));
            Assert.True(instance.Find(backup.Id).StoredLocally);

            Assert.True((await instance.Methods.DeleteFromS3(backup.Id)).Status);
            Assert.False(instance.Find(backup.Id).StoredRemotely);
            // Deleting an object that is already gone must report a false Status.
            Assert.False((await instance.Methods.DeleteFromS3(backup.Id)).Status);
        }

        [Fact]
        public async Task TakeBackup_UploadsEveryBackupInThatMode()
        {
            using var instance = S3Instance(Settings.S3UtilisationMode.UploadAllBackups);
            var backup = await instance.Backup();

            // In UploadAllBackups mode the upload runs as a panel task, so the test waits for all
            // tasks before checking the flag.
            await instance.Panel.Tasks.WaitForAll();

            Assert.True(instance.Find(backup.Id).StoredRemotely);
        }

        [Fact]
        public async Task RestoreBackup_FetchesABackupStoredOnlyRemotely()
        {
            using var instance = S3Instance();
            var backup = await instance.Backup();
            await Completes(instance.Methods.UploadToS3(backup.Id));
            instance.Methods.DeleteLocalBackup(backup.Id);
            // Changing the file makes the restore observable: afterwards it must read "alpha"
            // again.
            File.WriteAllText(Path.Combine(instance.App, "a.txt"), "changed");

            await Completes(instance.Methods.RestoreBackup(backup.Id));

            Assert.Equal("alpha", instance.Read("a.txt"));
            Assert.False(instance.Find(backup.Id).StoredLocally);
        }

        [Fact]
        public async Task Init_AdoptsABackupKnownOnlyToTheBucketPastItsFirstPage()
        {
            using var source = S3Instance();
            var backup = await source.Backup("elsewhere");
            await Completes(source.Methods.UploadToS3(backup.Id));
            // The 1000 empty objects, keyed "-0000" to "-0999", push the bucket listing past one
            // page, since S3 returns at most 1000 keys per list request.
            using (var s3 = new AmazonS3Client("test", "test", new AmazonS3Config {ServiceURL = moto.Url}))
                await Task.WhenAll(Enumerable.Range(0, 1000).Select(i => s3.PutObjectAsync(new PutObjectRequest {BucketName = bucket, Key = $"-{i:D4}", ContentBody = ""})));

            using var instance = S3Instance();
            // The new instance finds the backup in the background, so the loop polls up to 100
            // times at 100 ms. If it is still missing, Find returns null and the assertions below
            // fail.
            for (var tries = 0; instance.Find(backup.Id) == null && tries < 100; tries++)
                await Task.Delay(100);

            var adopted = instance.Find(backup.Id);
            Assert.Equal("elsewhere", adopted.Name);
            Assert.True(adopted.StoredRemotely);
            Assert.False(adopted.StoredLocally);
        }

        [Fact]
        public async Task UploadToS3_FailsWhenS3IsOff()
        {
            // An Instance with default settings has S3 off. UploadToS3 is expected to fault at
            // once, which is why State is read without awaiting.
            using var instance = new Instance();
            var backup = await instance.Backup();

            var task = instance.Methods.UploadToS3(backup.Id);

            Assert.Equal(TaskState.Faulted, task.State);
            Assert.Equal("S3 Backups are not enabled.", task.Reason);
        }
    }
}
