using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using LibUsbDotNet.StandIn;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Database;
using SeldeRo.Helpers;
using SeldeRo.Managers;
using SeldeRo.Objects;
using SydetraService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeRo.Tests
{
    /// <summary>
    /// What the tests share: the service stand-in, folders, sign-ins and waiting.
    /// </summary>
    public static class World
    {
        public const string Bucket = "lifelog-uploads";
        public static readonly ServiceStandIn Service;

        static World()
        {
            // Mono's ConfigurationManager can answer null while other threads read it for the first
            // time, so the settings are read here, on one thread, before anything else runs.
            Assert.NotNull(SQLiteDatabase.InstanceSQLiteDatabase);
            Assert.NotNull(SydetraAPI.BaseUrl);
            NtpHelper.GetTimeAsync(time => { }).Wait();
            // The managers start with the program, before any login or camera.
            Assert.NotNull(AccountManager.InstanceAccountManager);
            Assert.NotNull(CameraManager.InstanceCameraManager);
            Service = new ServiceStandIn(Setting("ServiceBaseUrl"), Setting("StorageEndpoint"), Bucket);
            Service.Start();
        }

        private static readonly NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);

        public static string Setting(string key) => settings[key];

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "seldero-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string NewEmail() => Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for an API callback and hands back what it got.</summary>
        public static T Call<T>(Action<Action<T>> call) where T : class
        {
            var done = new ManualResetEventSlim();
            T result = null;
            call(value => { result = value; done.Set(); });
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "No answer from the call");
            return result;
        }

        public static string LogIn(string email, string password) =>
            Call<RestSharp.IRestResponse<SydetraAPI.AuthResponse>>(cb => SydetraAPI.Authorize(email, password, cb)).Data.accessToken;

        /// <summary>
        /// A user logged in as the login window does it: the account is saved and listed.
        /// </summary>
        public static Account SignIn(string storageOption = "1")
        {
            string email = NewEmail();
            Service.AddUser("Test User", email, "password1");
            string token = LogIn(email, "password1");
            User user = Call<RestSharp.IRestResponse<User>>(cb => SydetraAPI.GetUser(token, cb)).Data;
            var account = new Account(user.uuid, user.full_name, user.email, token, "", "", storageOption);
            account.SaveToDb();
            AccountManager.InstanceAccountManager.Accounts.Add(account);
            return account;
        }

        /// <summary>A stand-in Clip holding photos named after the camera clock.</summary>
        public static ClipDevice NewClip(int clipVersion, int photos = 0, string firmware = "v1.0.0", int photoSize = 5000)
        {
            var clip = new ClipDevice(clipVersion, "SN" + Guid.NewGuid().ToString("N").Substring(0, 8), NewFolder(), firmware);
            var random = new Random(1);
            for (int i = 0; i < photos; i++)
            {
                var data = new byte[photoSize + i];
                random.NextBytes(data);
                File.WriteAllBytes(Path.Combine(clip.PhotoFolder, string.Format("{0}_{1:0000}.jpg", 1765681800 + i * 30, i)), data);
            }
            return clip;
        }

        public static void Unplug(ClipDevice clip)
        {
            clip.Unplug();
            var manager = CameraManager.InstanceCameraManager;
            Assert.DoesNotContain(manager.Cameras, c => c.GetUniqueUsbID() == clip.DeviceId);
            Assert.NotEqual(clip.DeviceId, manager.CameraAttached?.GetUniqueUsbID());
        }
    }
}
