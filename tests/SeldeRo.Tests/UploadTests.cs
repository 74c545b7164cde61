/*
 * Drives photos from simulated Clip devices through the program's transfer and upload path and
 * checks what lands in the storage bucket, the camera folder and the local cache. Storage is read
 * directly with an S3 client by key prefix, and each account's objects sit under its uuid. The
 * tests poll with WaitFor instead of waiting on events, since transfers and uploads run on other
 * threads. Static settings and shared managers (the throttle cap, event handlers, plugged clips,
 * added accounts) are restored in finally blocks so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using LibUsbDotNet.StandIn;
using SeldeRo.Managers;
using SeldeRo.Objects;
using SeldeRo.Repositories;
using SeldeRo.Uploader.Cloud;
using Xunit;
using static SeldeRo.Tests.World;

namespace SeldeRo.Tests
{
    /// <summary>
    /// Photos taken off a stand-in Clip and uploaded to the S3 stand-in.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// Lists the bucket with path-style addressing at the StorageEndpoint setting; a null
        /// S3Objects becomes an empty list so callers can count it.
        /// </summary>
        private static List<S3Object> StoredUnder(string prefix)
        {
            var config = new AmazonS3Config { ServiceURL = Setting("StorageEndpoint"), ForcePathStyle = true };
            using (var client = new AmazonS3Client(new BasicAWSCredentials("test", "test"), config))
                return client.ListObjectsV2(new ListObjectsV2Request { BucketName = Bucket, Prefix = prefix }).S3Objects ?? new List<S3Object>();
        }

        [Fact]
        public void PhotosLeaveTheCameraAndAreUploadedUnderTheAccountsKeys()
        {
            var states = new List<string>();
            Account account = SignIn();
            EventHandler<AccountManager.AccountTransferProgressChanged> handler = (s, e) =>
            {
                // Handlers may run on transfer threads, so states is locked; only this account's
                // changes are kept, each as "State Enabled".
                if (e.Account == account) lock (states) states.Add(e.StateChanged + " " + e.Enabled);
            };
            AccountManager.InstanceAccountManager.OnUserTransferProgressChanged += handler;
            ClipDevice clip = NewClip(1, photos: 25);
            Service.AddCamera(clip.Serial, 1, account.Uuid);

            clip.Plug();
            try
            {
                string uploads = account.Uuid + "/uploads/";
                // 25 photos make two event files; the wait also needs both busy flags false, so
                // the uploads have finished and are not just stored.
                WaitFor(() => StoredUnder(uploads).Count == 2 && !account.IsUploading && !account.IsTransferringFromCamera, "two event files in the bucket", 90);

                // Twenty photos an event, each named after its first photo's time.
                var keys = StoredUnder(uploads).Select(o => o.Key).ToList();
                // Photo i is named 1765681800 + 30·i, so photos 0–19 form the first event and
                // photos 20–24 the second, which starts at 1765681800 + 600.
                Assert.Contains(keys, k => k.StartsWith(uploads + "event_1765681800_"));
                Assert.Contains(keys, k => k.StartsWith(uploads + "event_" + (1765681800 + 20 * 30) + "_"));
                // Photo i is 5000 + i bytes, so the stored files must hold more than 25 × 5000
                // bytes.
                Assert.True(StoredUnder(uploads).Sum(o => o.Size) > 25 * 5000);
                // After upload, the camera's photo folder and the upload cache must both be empty.
                Assert.Empty(Directory.GetFiles(clip.PhotoFolder));
                Assert.Empty(Directory.GetFiles(account.UserUploadController.LocalStorageEngine.cacheFolder, "*", SearchOption.AllDirectories));
                Assert.Equal(0, account.CameraFilesLeft);
                lock (states)
                    Assert.Subset(new HashSet<string>(states), new HashSet<string> { "Transferring True", "Transferring False", "Uploading True", "Uploading False" });
            }
            finally
            {
                AccountManager.InstanceAccountManager.OnUserTransferProgressChanged -= handler;
                Unplug(clip);
            }
        }

        [Fact]
        public void PausingHoldsTheUploadsAndResumingSendsThem()
        {
            Account account = SignIn();
            var controller = account.UserUploadController;
            // PauseCloudStorageUpload toggles the pause, as the assertion here and at the resume
            // show; pausing before Start keeps the first cached file from leaving.
            controller.PauseCloudStorageUpload();
            Assert.True(account.IsPaused);
            controller.Start();

            string packed = Path.Combine(NewFolder(), "event_1765681800_1.tar");
            File.WriteAllBytes(packed, new byte[20000]);
            Directory.CreateDirectory(controller.LocalStorageEngine.cacheFolder);
            controller.AddToCache(packed);
            // Two seconds without any object under the account's uuid shows the paused controller
            // held the file.
            Thread.Sleep(2000);
            Assert.Empty(StoredUnder(account.Uuid + "/"));

            controller.PauseCloudStorageUpload();
            Assert.False(account.IsPaused);
            WaitFor(() => StoredUnder(account.Uuid + "/uploads/").Count == 1 && !account.IsUploading, "the held upload", 60);

            // A file whose task starts as the user pauses is held back by the task, and counted once
            // when the uploads resume.
            string late = Path.Combine(NewFolder(), "event_1765681830_2.tar");
            File.WriteAllBytes(late, new byte[30000]);
            account.IsPaused = true;
            controller.AddToCache(late);
            Thread.Sleep(1000);
            account.IsPaused = false;
            controller.PauseCloudStorageUpload();
            // The paused flag was set and cleared directly, without the controller. These two
            // toggles pause and then resume through it, leaving IsPaused false again.
            controller.PauseCloudStorageUpload();
            WaitFor(() => StoredUnder(account.Uuid + "/uploads/").Count == 2 && !account.IsUploading, "the held-back upload to complete", 60);
            controller.Stop();
        }

        [Fact]
        public void LoggingOutDuringATransferLeavesThePhotosNotYetTakenOnTheCamera()
        {
            Account account = SignIn();
            // 400 photos of at least 60000 bytes make the transfer long enough to log out in the
            // middle of it.
            ClipDevice clip = NewClip(1, photos: 400, photoSize: 60000);
            Service.AddCamera(clip.Serial, 1, account.Uuid);
            clip.Plug();
            try
            {
                WaitFor(() => account.CameraFilesLeft > 0 && account.CameraFilesLeft < 390, "the first photos to leave the camera");
                // Logout works on CurrentAccount, so the account is made current first.
                AccountManager.InstanceAccountManager.CurrentAccount = account;
                AccountManager.InstanceAccountManager.Logout();
                // The photo count is taken right after Logout; twenty photos make one event, which
                // gives the 20 slack below.
                int onCamera = Directory.GetFiles(clip.PhotoFolder).Length;

                Thread.Sleep(3000);
                // At most the event being packed at log out leaves the camera after it.
                Assert.InRange(Directory.GetFiles(clip.PhotoFolder).Length, onCamera - 20, onCamera);
            }
            finally
            {
                Unplug(clip);
            }
        }

        [Fact]
        public void WithTheServiceDownALocalStorageAccountKeepsThePhotosOnThisComputer()
        {
            // No camera record is added for this clip, and the service is stopped before plugging,
            // so the camera manager raises Error; the service is restarted even if the wait times
            // out.
            ClipDevice clip = NewClip(2, photos: 3);
            CameraManager.CameraManagerErrorEventArgs error = null;
            EventHandler<CameraManager.CameraManagerErrorEventArgs> handler = (s, e) => error = e;
            CameraManager.InstanceCameraManager.Error += handler;
            Service.Stop();
            try
            {
                clip.Plug();
                WaitFor(() => error != null, "the connection error");
            }
            finally
            {
                Service.Start();
                CameraManager.InstanceCameraManager.Error -= handler;
            }
            Assert.Equal(clip.Serial, error.CameraSerialNumber);

            // What "Use local storage" does in the retry alert.
            var local = new Account("0123456789ABCDEF0123456789ABCDEF", "Lifelog Clip", string.Empty, string.Empty, string.Empty, error.Camera.SerialNumber, Account.LocalStorage);
            local.SaveToDb();
            AccountManager.InstanceAccountManager.Accounts.Add(local);
            local.Camera = error.Camera;
            try
            {
                string kept = Path.Combine(local.LocalPath, local.Email);
                WaitFor(() => Directory.GetFiles(clip.PhotoFolder).Length == 0 && !local.IsTransferringFromCamera, "the photos to leave the camera");
                // All three photos, whose names begin with the clip's clock prefix, end up in the
                // local folder, and nothing is uploaded under this account's uuid.
                Assert.Equal(3, Directory.GetFiles(kept, "176568*.jpg").Length);
                Assert.Empty(StoredUnder(local.Uuid + "/"));
            }
            finally
            {
                Unplug(clip);
                // The account is removed from the manager and told it was removed, so later tests
                // do not see it.
                AccountManager.InstanceAccountManager.RemoveAccount(local);
                local.OnAccountRemoved();
            }
        }

        [Fact]
        public void AThrottledStreamReadsNoFasterThanItsCap()
        {
            string path = Path.Combine(NewFolder(), "event_1.tar");
            File.WriteAllBytes(path, new byte[60000]);
            // The cap is static, so it is set back to 0 in finally to keep it from reaching later
            // tests.
            ThrottledStream.MaximumBytesPerSecond = 100000;
            try
            {
                long total = 0;
                var clock = Stopwatch.StartNew();
                using (var stream = new ThrottledStream(path))
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) total += read;
                }
                Assert.Equal(60000, total);
                // At 100000 bytes per second the 60000 bytes need about 0.6 s; the measured rate
                // may be at most 5% over the cap, which is 105000.
                Assert.True(total / clock.Elapsed.TotalSeconds <= 100000 * 1.05, "read at " + total / clock.Elapsed.TotalSeconds + " bytes per second");
            }
            finally
            {
                ThrottledStream.MaximumBytesPerSecond = 0;
            }
        }
    }
}
