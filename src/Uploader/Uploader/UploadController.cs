/*
 * Runs one account's transfers. A LocalStorageEngine over a per-account cache folder takes photos
 * off the camera, and for a cloud account a CloudStorageEngine uploads the files moved into that
 * folder. Start asks the service for storage credentials asynchronously and builds the engine in
 * the reply callback. Stop, pausing, AddToCache and credential renewal all work on the same engine
 * and credentials fields under engineLock. Progress events set the account's IsUploading and
 * UploadProgress, and together with IsTransferringFromCamera these decide whether system sleep is
 * prevented.
 */
using System;
using System.IO;
using System.Net;
using NLog;
using RestSharp;
using SeldeRo.API;
using SeldeRo.Helpers;
using SeldeRo.Models;
using SeldeRo.Objects;
using SeldeRo.Uploader.Cloud;
using SeldeRo.Uploader.Uploader.Cloud;

namespace SeldeRo.Uploader.Uploader
{
    /// <summary>
    /// One account's uploader: takes the photos off its camera (LocalStorageEngine) and, for a
    /// cloud account, uploads the packed files from the cache folder (CloudStorageEngine) with
    /// storage credentials from the service.
    /// </summary>
    public class UploadController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards cloudStorageEngine, credentials and the three flags below, because the credential
        /// replies arrive in callbacks after Start or the event handler has already returned.
        /// </summary>
        private readonly object engineLock = new object();
        private CloudStorageEngine cloudStorageEngine;
        private AmazonCredentials credentials;
        /// <summary>
        /// Set while Start's credential request is pending, so repeated Start calls send only one
        /// request; the callback clears it whatever the reply.
        /// </summary>
        private bool isStarting;
        private bool isRenewing;
        /// <summary>
        /// Set by Stop so that a credential reply arriving afterwards starts no engine; Start
        /// clears it again.
        /// </summary>
        private bool isStopped;

        public Account account;

        public UploadController(Account account)
        {
            this.account = account;
            string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sydetra", "Cache", account.Uuid);
            LocalStorageEngine = new LocalStorageEngine(this, cacheFolder);
        }

        public LocalStorageEngine LocalStorageEngine { get; private set; }

        private bool IsCloudAccount => account.UserStoragePreference != Account.LocalStorage;

        /// <summary>
        /// Asks the service for storage credentials and starts uploading what is in the cache
        /// folder. Does nothing for a local-storage account or when already started.
        /// </summary>
        public void Start()
        {
            lock (engineLock)
            {
                // A local-storage account never gets a cloud engine, and an existing engine or a
                // pending request makes this call a no-op.
                if (!IsCloudAccount || cloudStorageEngine != null || isStarting) return;
                isStarting = true;
                isStopped = false;
            }

            SydetraAPI.GetStorageCredentials(account.AccessToken, res =>
            {
                lock (engineLock)
                {
                    isStarting = false;
                    // Stop ran while the request was pending, so the reply is dropped; isStarting
                    // is already cleared, so a later Start asks again.
                    if (isStopped) return;
                    if (res.ResponseStatus != ResponseStatus.Completed || res.StatusCode != HttpStatusCode.OK)
                    {
                        log.Warn("No storage credentials for " + account.Email + ": " + res.StatusCode);
                        return;
                    }
                    StartEngine(new AmazonCredentials(res.Data));
                }
            });
        }

        private void StartEngine(AmazonCredentials newCredentials)
        {
            credentials = newCredentials;
            cloudStorageEngine = new CloudStorageEngine(this, LocalStorageEngine.cacheFolder);
            cloudStorageEngine.OnUploadCountChanged += CloudStorageEngine_OnUploadCountChanged;
            cloudStorageEngine.OnInvalidCredentials += CloudStorageEngine_OnInvalidCredentials;
            cloudStorageEngine.Start(credentials);
        }

        private void StopEngine()
        {
            if (cloudStorageEngine == null) return;
            // The handlers are removed before Stop and Dispose, so the discarded engine no longer
            // changes this account's state.
            cloudStorageEngine.OnUploadCountChanged -= CloudStorageEngine_OnUploadCountChanged;
            cloudStorageEngine.OnInvalidCredentials -= CloudStorageEngine_OnInvalidCredentials;
            cloudStorageEngine.Stop();
            cloudStorageEngine.Dispose();
            cloudStorageEngine = null;
            // No engine remains to report progress, so the uploading flag is cleared here.
            account.IsUploading = false;
        }

        public void Stop()
        {
            lock (engineLock)
            {
                isStopped = true;
                StopEngine();
            }
            account.IsTransferringFromCamera = false;
            UpdateSleepPrevention();
        }

        /// <summary>
        /// Pauses the uploads, or resumes them when paused.
        /// </summary>
        public void PauseCloudStorageUpload()
        {
            lock (engineLock)
            {
                // The flag flips even when no engine exists yet; only a running engine is touched
                // below.
                account.IsPaused = !account.IsPaused;
                if (cloudStorageEngine == null) return;

                if (account.IsPaused)
                    cloudStorageEngine.Stop();
                else if (cloudStorageEngine.IsInitialized)
                    cloudStorageEngine.Restart();
                else
                    cloudStorageEngine.Start(credentials);
            }
        }

        public void TransferFromCamera(SydetraCamera camera)
        {
            Start();
            LocalStorageEngine.TransferFromCamera(camera);
        }

        /// <summary>
        /// Moves a packed file into the cache folder and queues it, unless the engine is not
        /// running yet; it then finds the file when it starts.
        /// </summary>
        internal void AddToCache(string packedFile)
        {
            lock (engineLock)
            {
                string target = Path.Combine(LocalStorageEngine.cacheFolder, Path.GetFileName(packedFile));
                // Moving and queueing both happen under engineLock, so a file either lands before
                // the engine exists and is found when it starts, or is queued to the running
                // engine. File.Move throws if the target name already exists.
                File.Move(packedFile, target);
                if (cloudStorageEngine != null)
                {
                    cloudStorageEngine.QueueUploadRequest(target, true);
                }
            }
        }

        private void CloudStorageEngine_OnUploadCountChanged(object sender, CloudStorageEngine.UploadCountChangedArgs e)
        {
            long total = e.GetTotalSize();
            // Example: 50 of 200 uploaded gives IsUploading true and progress 100*50/200 = 25. A
            // total of 0 gives false and 0, which avoids a division by zero. Uploaded equal to
            // total also gives false.
            account.IsUploading = total > 0 && e.GetUploadedSize() < total;
            account.UploadProgress = total > 0 ? (int)(100 * e.GetUploadedSize() / total) : 0;
            UpdateSleepPrevention();
        }

        private void CloudStorageEngine_OnInvalidCredentials(object sender, EventArgs e)
        {
            lock (engineLock)
            {
                // Invalid-credential events that arrive while a renewal is pending are ignored.
                if (isRenewing) return;
                isRenewing = true;
            }

            SydetraAPI.GetStorageCredentials(account.AccessToken, res =>
            {
                lock (engineLock)
                {
                    isRenewing = false;
                    // On a failed reply the current engine keeps its old credentials, and nothing
                    // retries until the next invalid-credentials event.
                    if (isStopped || res.ResponseStatus != ResponseStatus.Completed || res.StatusCode != HttpStatusCode.OK)
                    {
                        log.Warn("Could not renew storage credentials for " + account.Email);
                        return;
                    }
                    StopEngine();
                    StartEngine(new AmazonCredentials(res.Data));
                }
            });
        }

        /// <summary>
        /// Keeps the computer awake while photos are taken off the camera or uploaded.
        /// </summary>
        internal void UpdateSleepPrevention()
        {
            try
            {
                if (account.IsUploading || account.IsTransferringFromCamera)
                    SystemSleepHelper.PreventSystemSleep();
                else
                    SystemSleepHelper.AllowSystemSleep();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                log.Debug("Sleep prevention is only there on Windows");
            }
        }
    }
}
