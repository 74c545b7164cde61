using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LibUsbDotNet.StandIn;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Managers;
using SeldeRo.Models;
using SeldeRo.Objects;
using Xunit;
using static SeldeRo.Tests.World;

namespace SeldeRo.Tests
{
    /// <summary>
    /// Stand-in Clips plugged in and out, through CameraManager as the tray window starts it.
    /// </summary>
    public class CameraTests
    {
        private static CameraManager Manager => CameraManager.InstanceCameraManager;

        /// <summary>
        /// Subscribes before Plug so that an attach raised during Plug is not missed, and
        /// unsubscribes in finally so the handler is removed from the manager even when the wait
        /// fails.
        /// </summary>
        private static CameraManager.CameraWasAttachedEventArgs PlugAndWait(ClipDevice clip)
        {
            CameraManager.CameraWasAttachedEventArgs attached = null;
            EventHandler<CameraManager.CameraWasAttachedEventArgs> handler = (s, e) => attached = e;
            Manager.CamerasWasAttached += handler;
            try
            {
                clip.Plug();
                WaitFor(() => attached != null, "the camera to be attached");
                return attached;
            }
            finally
            {
                Manager.CamerasWasAttached -= handler;
            }
        }

        /// <summary>
        /// The image is the magic prefix, then the version, a newline and a body. After an update
        /// the clip reports the version embedded here, so FirmwareImage("v1.2.1") should make
        /// clip.FirmwareVersion "v1.2.1".
        /// </summary>
        private static byte[] FirmwareImage(string version) => Encoding.ASCII.GetBytes(ClipDevice.FirmwareMagic + version + "\nfirmware");

        [Fact]
        public void AClip1OwnedByASignedInAccountIsAttachedToItAndDetachedWhenUnplugged()
        {
            Account account = SignIn();
            ClipDevice clip = NewClip(1);
            // The camera is registered as owned by the signed-in account before plugging, so the
            // owner lookup at attach finds that account.
            Service.AddCamera(clip.Serial, 1, account.Uuid);

            var attached = PlugAndWait(clip);

            Assert.True(attached.IsAuthenticated);
            Assert.Same(account, attached.Account);
            Assert.Equal(clip.Serial, attached.Camera.SerialNumber);
            Assert.Equal(1, attached.Camera.clipVersion);
            // Formatted from the same battery value 80 that the Status JSON in the Clip 2 test
            // reports.
            Assert.Equal("80%", attached.Camera.BatteryLevelFormatted);
            Assert.Same(attached.Camera, account.Camera);
            // Serials are kept quoted inside the account's list, so the quoted form is what is
            // searched for.
            Assert.Contains("'" + clip.Serial + "'", account.CameraSerialNumber);
            Assert.Same(account, AccountManager.InstanceAccountManager.CurrentAccount);

            Unplug(clip);
            Assert.Null(account.Camera);
            Assert.False(attached.Camera.IsConnected);
        }

        [Fact]
        public void WithTheServiceDownACameraListedOnAnAccountIsAttachedToItLocally()
        {
            Account account = SignIn();
            ClipDevice clip = NewClip(1);
            // The clip's serial is second of two, so matching must look through the whole quoted
            // list and not only its first entry.
            account.CameraSerialNumber = "'OTHER', '" + clip.Serial + "'";
            // With the service stopped, the owner lookup cannot reach it, so the attach can only
            // come from the serials stored on the account.
            Service.Stop();
            try
            {
                var attached = PlugAndWait(clip);
                Assert.True(attached.IsAuthenticated);
                Assert.Same(account, attached.Account);
                Assert.Same(attached.Camera, account.Camera);
            }
            finally
            {
                // Restarted before unplugging so that later tests find the service listening
                // again.
                Service.Start();
                Unplug(clip);
            }
        }

        [Fact]
        public void AnUnownedClip2IsReportedNotAuthenticatedAndKeepsItsUploaderSettings()
        {
            // No AddCamera call is made, so the service knows no owner for this serial and the
            // attach is expected to be unauthenticated.
            ClipDevice clip = NewClip(2, firmware: "v2.0.1_clip2");
            var attached = PlugAndWait(clip);
            try
            {
                Assert.False(attached.IsAuthenticated);
                Assert.Null(attached.Account);
                SydetraCamera camera = attached.Camera;
                Assert.Equal(clip.Serial, camera.SerialNumber);
                Assert.Equal(2, camera.clipVersion);
                Assert.Equal("v2.0.1_clip2", camera.FirmwareVersion);

                // The uploader token as TrayWindow asks for it, checks it and sends it.
                string email = NewEmail();
                Service.AddUser("Ann Example", email, "password1");
                // Call turns the callback form into a returned response. The token is the response
                // Content, which is passed to the camera unchanged.
                var uploaderToken = Call<RestSharp.IRestResponse<APIError>>(cb => SydetraAPI.GetTokenForClipUploader(LogIn(email, "password1"), cb));
                Assert.True(uploaderToken.ResponseStatus != RestSharp.ResponseStatus.Error && uploaderToken.StatusCode == System.Net.HttpStatusCode.OK);
                bool tokenSet = false, serverSet = false;
                // Each Wait blocks until the async call finishes, so the callbacks are expected to
                // have set their flags before the assert.
                camera.setAccessTokenAsync(uploaderToken.Content, (ok, e) => tokenSet = ok).Wait();
                camera.setUploaderServerAsync("https://lifelogapp.example", (ok, e) => serverSet = ok).Wait();
                Assert.True(tokenSet && serverSet);
                // The clip records what it received, so these compare the device side with what
                // was sent.
                Assert.Equal(uploaderToken.Content, clip.AccessToken);
                Assert.Equal("https://lifelogapp.example", clip.UploaderServer);

                string status = null;
                camera.getPropertyAsJsonAsync("Status", (json, e) => status = json).Wait();
                // Matched as a substring of the raw JSON text, so any spacing around the colon
                // would fail it.
                Assert.Contains("\"battery\":80", status);
            }
            finally
            {
                Unplug(clip);
            }
        }

        [Fact]
        public void PropertyQueriesDuringATransferLeaveEveryPhotoWhole()
        {
            // 120 photos of 40000 bytes make 4,800,000 bytes to move while the loop below keeps
            // querying the camera.
            ClipDevice clip = NewClip(2, photos: 120, photoSize: 40000);
            // Read before plugging and keyed by file name, so each copied photo can be compared
            // byte for byte with its original.
            var originals = Directory.GetFiles(clip.PhotoFolder).ToDictionary(Path.GetFileName, File.ReadAllBytes);
            SydetraCamera camera = PlugAndWait(clip).Camera;
            // The fixed uuid and LocalStorage preference make this the local-storage account. Once
            // given the camera, it should receive the photos under LocalPath in a folder named
            // after its email, the path checked below.
            var local = new Account("0123456789ABCDEF0123456789ABCDEF", "Lifelog Clip", string.Empty, string.Empty, string.Empty, camera.SerialNumber, Account.LocalStorage);
            try
            {
                local.Camera = camera;
                // As the diagnostics report asks while the photos come off.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Loops until the clip's photo folder is empty or 30 seconds pass, and each Wait
                // keeps the queries one at a time alongside the transfer.
                while (Directory.GetFiles(clip.PhotoFolder).Length > 0 && DateTime.UtcNow < deadline)
                    camera.getPropertyAsJsonAsync("Status", (json, e) => { }).Wait();

                // An empty folder alone is not enough: every copy must also equal its original, so
                // a query that cut into a transfer would show up as a changed file.
                Assert.Empty(Directory.GetFiles(clip.PhotoFolder));
                foreach (var photo in originals)
                    Assert.Equal(photo.Value, File.ReadAllBytes(Path.Combine(local.LocalPath, local.Email, photo.Key)));
            }
            finally
            {
                Unplug(clip);
                local.Dispose();
                // The copies are deleted so that the target folder holds none of these names on
                // the next run.
                foreach (string name in originals.Keys)
                    File.Delete(Path.Combine(local.LocalPath, local.Email, name));
            }
        }

        [Fact]
        public void ASecondCameraIsIgnoredWhileOneIsAttached()
        {
            ClipDevice first = NewClip(1), second = NewClip(2);
            var attached = PlugAndWait(first);

            CameraManager.CameraWasIgnoredEventArgs ignored = null;
            EventHandler<CameraManager.CameraWasIgnoredEventArgs> handler = (s, e) => ignored = e;
            Manager.CamerasWasIgnored += handler;
            // There is no wait here: the assert expects the ignore event to have been raised by
            // the time Plug returns.
            second.Plug();
            Manager.CamerasWasIgnored -= handler;

            Assert.Equal(CameraManager.CameraIgnoreReason.MultipleCamerasNotSupported, ignored.IgnoreReason);
            // The first camera stays the attached one and is not marked ignored because of the
            // second.
            Assert.Same(attached.Camera, Manager.CameraAttached);
            Assert.False(Manager.IsCameraIgnored(attached.Camera));

            Unplug(second);
            Unplug(first);
        }

        [Fact]
        public void NewerFirmwareReachesTheCameraUnpackedAndAnEqualOrOlderVersionIsLeftAlone()
        {
            ClipDevice clip = NewClip(1, firmware: "v1.0.0");
            SydetraCamera camera = PlugAndWait(clip).Camera;
            try
            {
                // This first image is gzip-compressed, so the clip reports v1.2.1 only if the
                // update unpacks it before sending.
                var packed = new MemoryStream();
                using (var gzip = new GZipStream(packed, CompressionMode.Compress))
                    gzip.Write(FirmwareImage("v1.2.1"), 0, FirmwareImage("v1.2.1").Length);
                Service.PublishFirmware(1, 1, 2, 1, packed.ToArray());
                // The last part of the url is the version name the service matches, here
                // firmware/1/v1.2.1 for clip version 1.
                var newer = new CameraFirmwareUpdateInfo { major_version = 1, minor_version = 2, patch_version = 1, url = Service.BaseUrl + "firmware/1/v1.2.1" };

                Manager.CheckAndUpdateCameraFirmware(camera, newer);
                // WaitFor polls IsFirmwareUpdated until the update run sets it.
                WaitFor(() => camera.IsFirmwareUpdated, "the firmware update");
                Assert.Equal("v1.2.1", clip.FirmwareVersion);
                Assert.Equal("v1.2.1", camera.FirmwareVersion);

                // Were these images sent, the camera would report v9.9.9: the same version, then
                // an older patch of the same major and minor.
                for (int patch = 1; patch >= 0; patch--)
                {
                    Service.PublishFirmware(1, 1, 2, patch, FirmwareImage("v9.9.9"));
                    // Reset each round so that only an update started in this round could make it
                    // true again.
                    camera.IsFirmwareUpdated = false;
                    Manager.CheckAndUpdateCameraFirmware(camera, new CameraFirmwareUpdateInfo { major_version = 1, minor_version = 2, patch_version = patch, url = Service.BaseUrl + "firmware/1/v1.2." + patch });
                    // With no update expected there is nothing to wait for, so a fixed second
                    // gives any update that did start time to show.
                    System.Threading.Thread.Sleep(1000);
                    Assert.False(camera.IsFirmwareUpdated);
                    Assert.Equal("v1.2.1", clip.FirmwareVersion);
                }
            }
            finally
            {
                Unplug(clip);
            }
        }

        [Fact]
        public void TheFactoryResetEmptiesTheCameraAndSetsFactoryMode()
        {
            // Three photos give the deletion something to remove, which the empty-folder assert
            // then checks.
            ClipDevice clip = NewClip(1, photos: 3);
            SydetraCamera camera = PlugAndWait(clip).Camera;
            try
            {
                bool deleted = false, factoryMode = false;
                camera.deleteAllFilesOnCameraAsync((ok, e) => deleted = ok).Wait();
                camera.setFactoryModeStateAsync(1, (ok, e) => factoryMode = ok).Wait();

                Assert.True(deleted && factoryMode);
                Assert.Empty(Directory.GetFiles(clip.PhotoFolder));
                // The clip is expected to hold, as its setting 6, the 1 passed to
                // setFactoryModeStateAsync.
                Assert.Equal(1, clip.GetSettingValue(6));
            }
            finally
            {
                Unplug(clip);
            }
        }
    }
}
