using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using SeldeRo.Helpers;
using SeldeRo.Models;
using SeldeRo.Objects;
using SeldeRo.Uploader.Helper;

namespace SeldeRo.Uploader.Uploader
{
    /// <summary>
    /// Takes the photos off the camera. A cloud account's photos are packed into event_ tar files
    /// in the cache folder for upload; a local-storage account's are kept under LocalPath\Email.
    /// A photo leaves the camera only once it is safe on this computer.
    /// </summary>
    public class LocalStorageEngine
    {
        private const int FilesPerEvent = 20;
        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly UploadController controller;
        private readonly object transferLock = new object();

        public string cacheFolder;

        public LocalStorageEngine(UploadController controller, string cacheFolder)
        {
            this.controller = controller;
            this.cacheFolder = cacheFolder;
        }

        private Account Account => controller.account;

        private string StagingFolder => Path.Combine(cacheFolder, "staging");

        public void EraseFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                log.Warn("Could not erase " + path + ": " + e.Message);
            }
        }

        public Task TransferFromCamera(SydetraCamera camera)
        {
            return Task.Run(() =>
            {
                lock (transferLock)
                {
                    try
                    {
                        Account.IsTransferringFromCamera = true;
                        controller.UpdateSleepPrevention();
                        Transfer(camera);
                    }
                    catch (Exception e)
                    {
                        log.Error("Transfer from camera stopped: " + e);
                    }
                    finally
                    {
                        Account.IsTransferringFromCamera = false;
                        controller.UpdateSleepPrevention();
                    }
                }
            });
        }

        private void Transfer(SydetraCamera camera)
        {
            List<string> files = null;
            camera.getCameraFilesAsync(list => files = list).Wait();
            if (files == null) return;

            bool keepLocally = Account.UserStoragePreference == Account.LocalStorage;
            string targetFolder = keepLocally ? Path.Combine(Account.LocalPath, Account.Email) : StagingFolder;
            Directory.CreateDirectory(targetFolder);
            Directory.CreateDirectory(cacheFolder);

            Account.CameraFilesLeft = files.Count;
            var batch = new List<string>();
            int done = 0;

            foreach (string file in files)
            {
                if (!camera.IsConnected || Account.Camera != camera) break;

                byte[] data = null;
                camera.getFileAsync(file, content => data = content).Wait();
                if (data == null) break;

                string copy = Path.Combine(targetFolder, Path.GetFileName(file));
                File.WriteAllBytes(copy, data);

                if (keepLocally)
                {
                    DeleteFromCamera(camera, new[] { file });
                }
                else
                {
                    batch.Add(file);
                    if (batch.Count == FilesPerEvent)
                    {
                        PackEvent(camera, batch);
                    }
                }

                done++;
                Account.CameraFilesLeft = files.Count - done;
                camera.UnloadingProgress = 100 * done / files.Count;
            }

            // An account that lost the camera leaves an unpacked event's photos on it.
            if (batch.Count > 0 && Account.Camera == camera)
            {
                PackEvent(camera, batch);
            }
        }

        /// <summary>
        /// Packs the staged copies into one event_ tar named after the first photo's time, hands
        /// it to the uploader, then empties the staging copies and the camera's originals.
        /// </summary>
        private void PackEvent(SydetraCamera camera, List<string> cameraFiles)
        {
            List<string> staged = cameraFiles.Select(f => Path.Combine(StagingFolder, Path.GetFileName(f))).ToList();
            string tarName = string.Format("event_{0}_{1}.tar", PhotoHelper.getDateFromFileName(Path.GetFileName(cameraFiles[0])), DateTime.UtcNow.Ticks);

            GzipHelper.CreateTar(staged, StagingFolder, tarName);
            controller.AddToCache(Path.Combine(StagingFolder, tarName));

            staged.ForEach(EraseFile);
            DeleteFromCamera(camera, cameraFiles);
            cameraFiles.Clear();
        }

        private static void DeleteFromCamera(SydetraCamera camera, IEnumerable<string> files)
        {
            foreach (string file in files)
            {
                camera.deleteFileAsync(file, deleted =>
                {
                    if (!deleted) log.Warn("Could not delete " + file + " from the camera");
                }).Wait();
            }
        }
    }
}
