using System;
using System.IO;
using System.Net;
using System.Windows;
using NLog;
using RestSharp;
using SeldeRo.API;
using SeldeRo.Models;
using SeldeRo.Repositories;
using SeldeRo.Uploader.Uploader;

namespace SeldeRo.Objects
{
    /// <summary>
    /// A signed-in user (or the local-storage account) with its camera serials, its attached
    /// camera and its uploader. CameraSerialNumber is a comma-separated list of quoted serials,
    /// for example "'A1', 'B2'".
    /// </summary>
    public class Account : BaseModel, IDisposable
    {
        public const string CloudStorage = "1";
        public const string LocalStorage = "2";
        private static Logger log = LogManager.GetCurrentClassLogger();

        private string _fullName;
        private string _email;
        private string _avatarUrl;
        private SydetraCamera _camera;
        private int _cameraFilesLeft;
        private bool _isPaused;
        private bool _isUploading;
        private bool _isTransferringFromCamera;
        private bool _isAnalyzing;
        private int _uploadProgress;

        public Account(string uuid, string name, string email, string accessToken, string avatarUrl, string cameraSerial, string storageOpt)
        {
            Uuid = uuid;
            _fullName = name;
            _email = email;
            AccessToken = accessToken;
            _avatarUrl = avatarUrl;
            CameraSerialNumber = cameraSerial ?? string.Empty;
            UserStoragePreference = storageOpt;
            UserUploadController = new UploadController(this);
        }

        public string Uuid { get; private set; }
        public string AccessToken { get; private set; }
        public string CameraSerialNumber { get; set; }
        public string UserStoragePreference { get; private set; }
        public UploadController UserUploadController { get; private set; }

        public string FullName
        {
            get { return _fullName; }
            set { _fullName = value; NotifyPropertyChanged("FullName"); }
        }

        public string Email
        {
            get { return _email; }
            set { _email = value; NotifyPropertyChanged("Email"); }
        }

        public string AvatarUrl
        {
            get { return _avatarUrl; }
            set { _avatarUrl = value; NotifyPropertyChanged("AvatarUrl"); }
        }

        /// <summary>
        /// Local copies of a local-storage account go to LocalPath\Email.
        /// </summary>
        public string LocalPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Lifelog");

        public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken) || UserStoragePreference == LocalStorage;

        /// <summary>
        /// Giving the account a connected camera starts taking its photos off.
        /// </summary>
        public SydetraCamera Camera
        {
            get { return _camera; }
            set
            {
                _camera = value;
                NotifyPropertyChanged("Camera");
                if (value != null && value.IsConnected)
                {
                    UserUploadController.TransferFromCamera(value);
                }
            }
        }

        public int CameraFilesLeft
        {
            get { return _cameraFilesLeft; }
            set { _cameraFilesLeft = value; NotifyPropertyChanged("CameraFilesLeft"); }
        }

        public bool IsPaused
        {
            get { return _isPaused; }
            set { _isPaused = value; NotifyPropertyChanged("IsPaused"); }
        }

        public bool IsUploading
        {
            get { return _isUploading; }
            set
            {
                if (_isUploading == value) return;
                _isUploading = value;
                NotifyPropertyChanged("IsUploading");
            }
        }

        public bool IsTransferringFromCamera
        {
            get { return _isTransferringFromCamera; }
            set { _isTransferringFromCamera = value; NotifyPropertyChanged("IsTransferringFromCamera"); }
        }

        public bool IsAnalyzing
        {
            get { return _isAnalyzing; }
            set { _isAnalyzing = value; NotifyPropertyChanged("IsAnalyzing"); }
        }

        /// <summary>
        /// Percent of the current upload session, shown in the tray window's account list.
        /// </summary>
        public int UploadProgress
        {
            get { return _uploadProgress; }
            set { _uploadProgress = value; NotifyPropertyChanged("UploadProgress"); }
        }

        /// <summary>
        /// The settings window's account list shows each account by name.
        /// </summary>
        public override string ToString() => FullName;

        public void CameraDetached()
        {
            Camera = null;
        }

        public void TrayWindowVisibilityChanged(Visibility visibility)
        {
            if (visibility == Visibility.Visible) NotifyPropertyChanged("UploadProgress");
        }

        /// <summary>
        /// Refreshes name, email and avatar from the service, then starts the uploader.
        /// </summary>
        public void UpdateAccountData()
        {
            if (string.IsNullOrEmpty(AccessToken))
            {
                UserUploadController.Start();
                return;
            }

            SydetraAPI.GetUser(AccessToken, res =>
            {
                if (res.ResponseStatus == ResponseStatus.Completed && res.StatusCode == HttpStatusCode.OK)
                {
                    FullName = res.Data.full_name;
                    Email = res.Data.email;
                    AvatarUrl = res.Data.avatar != null ? res.Data.avatar.src : string.Empty;
                    SaveToDb();
                }
                else
                {
                    log.Warn("Could not refresh account " + Uuid + ": " + res.StatusCode);
                }
                UserUploadController.Start();
            });
        }

        public void SaveToDb()
        {
            AccountStore.Instance.Save(this);
        }

        public void OnAccountRemoved()
        {
            AccountStore.Instance.Delete(Uuid);
            // Ends its camera transfer: the photos not yet taken stay on the camera.
            Camera = null;
            Dispose();
        }

        public void Dispose()
        {
            UserUploadController.Stop();
        }
    }
}
