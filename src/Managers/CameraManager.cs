/*
 * Watches USB notifications for the two camera models and keeps at most one camera active at a
 * time. Each arrival or removal of a matching device calls CheckForCameras. It rebuilds the list
 * of present devices under a lock and compares it with the previous snapshot in _seenCameras. The
 * first newcomer becomes CameraAttached and extra newcomers are put on an ignore list. The active
 * camera is opened, its serial is read and its owner is looked up through the API, and the outcome
 * is reported through the attached, ignored or error events, possibly followed by a firmware
 * update. Removals notify the owning account and raise the detached event.
 */
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Helpers;
using SeldeRo.Models;
using SeldeRo.Objects;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace SeldeRo.Managers
{
	class CameraManager : BaseModel
	{
		#region Const

		public const int CLIP_PRODUCT_ID = 0x1337;
		public const int CLIP2_PRODUCT_ID = 0xcafe;
		public const int CLIP_VENDOR_ID = 0xf0f0;
		public const int CLIP_RECOVERY_PRODUCT_ID = 0x6164;
		public const int CLIP2_RECOVERY_PRODUCT_ID = 0x08;

		/// <summary>
		/// Compared together with the recovery product IDs in OnDeviceNotifyEvent to recognise a
		/// device in recovery mode.
		/// </summary>
		public int CLIP_RECOVERY_VENDOR_ID = 0x3EB;
		public int CLIP2_RECOVERY_VENDOR_ID = 0x4255;

		#endregion Const

		public class CameraWasIgnoredEventArgs : EventArgs
		{
			public CameraIgnoreReason IgnoreReason { get; set; }

			public CameraWasIgnoredEventArgs(CameraIgnoreReason ignoreReason)
			{
				this.IgnoreReason = ignoreReason;
			}
		}

		public class CameraManagerErrorEventArgs : EventArgs
		{
			public SydetraCamera Camera { get; set; }
			public string CameraSerialNumber { get; set; }
			public string ErrorMessage { get; set; }

			public CameraManagerErrorEventArgs(SydetraCamera camera, string serial, string errorMessage)
			{
				Camera = camera;
				ErrorMessage = errorMessage;
				CameraSerialNumber = serial;
			}
		}

		public class CameraWasAttachedEventArgs : EventArgs
		{
			public SydetraCamera Camera { get; set; }
			public Account Account { get; set; }
			public bool IsAuthenticated { get; set; }

			public CameraWasAttachedEventArgs(SydetraCamera camera, bool isAuthenticated, Account account)
			{
				Camera = camera;
				Account = account;
				IsAuthenticated = isAuthenticated;
			}
		}

		public class CameraWasDetachedEventArgs : EventArgs
		{
			public SydetraCamera Camera { get; set; }
			public string Email { get; set; }
			public CameraWasDetachedEventArgs(SydetraCamera camera, string email)
			{
				Camera = camera;
				Email = email;
			}
		}

		public class CameraEarlyNoticeEventArgs : EventArgs
		{
		}

		/// <summary>
		/// Two cameras count as equal when isSameCamera says so. GetHashCode returns one constant,
		/// so LINQ Except puts every camera in the same bucket and decides each pair through Equals
		/// alone.
		/// </summary>
		public class SydetraCameraComparator : IEqualityComparer<SydetraCamera>
		{
			public bool Equals(SydetraCamera cam1, SydetraCamera cam2)
			{
				return cam1.isSameCamera(cam2);
			}

			public int GetHashCode(SydetraCamera camera)
			{
				return 1;
			}
		}

		public event EventHandler<CameraWasIgnoredEventArgs> CamerasWasIgnored;
		public event EventHandler<CameraWasAttachedEventArgs> CamerasWasAttached;
		public event EventHandler<CameraWasDetachedEventArgs> CamerasWasDetached;
		public event EventHandler<CameraManagerErrorEventArgs> Error;
		public event EventHandler<CameraEarlyNoticeEventArgs> CameraEarlyNotice;

		/// <summary>
		/// Opened once for the whole process when the type is first used. The private constructor
		/// attaches the only handler.
		/// </summary>
		public static IDeviceNotifier UsbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();

		private static object _createSingletonLockObject = new object();
		private static CameraManager _instanceCameraManager = null;
		private bool _isInitialized;
		private object _checkForCamerasLockObject = new object();
		/// <summary>
		/// Snapshot from the previous CheckForCameras. It starts empty, so the first scan treats
		/// every present camera as newly attached.
		/// </summary>
		private SydetraCamera[] _seenCameras = new SydetraCamera[0];
		private SydetraCamera _activeCamera = null;
		/// <summary>
		/// Unique USB IDs of cameras that arrived while another camera was, or was becoming,
		/// active. An ID leaves the list when that camera is removed.
		/// </summary>
		private List<String> _ignoredCameraDeviceIds = new List<string>();
		private static NLog.Logger log = LogManager.GetCurrentClassLogger();

		private object _ignoredDeviceIdsLockObject = new object();

		public bool IsInitialized
		{
			get { return _isInitialized; }
		}

		public SydetraCamera CameraAttached
		{
			get { return _activeCamera; }
			set
			{
				_activeCamera = value;
				NotifyPropertyChanged("CameraAttached");
			}
		}

		public SydetraCamera[] Cameras
		{
			get { return _seenCameras; }
		}

		public bool IsCameraAttached
		{
			get
			{
				// True when any matching device was seen, including ignored ones, not only when an
				// active camera is set.
				return ((_seenCameras != null) && (_seenCameras.Any()));
			}
		}

		public static CameraManager InstanceCameraManager
		{
			get
			{
				lock (_createSingletonLockObject)
				{
					// Created lazily under the lock, so the constructor's notifier subscription
					// happens only once.
					return _instanceCameraManager ?? (_instanceCameraManager = new CameraManager());
				}
			}
		}

		private CameraManager()
		{
			UsbDeviceNotifier.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(OnDeviceNotifyEvent);
		}

		/// <summary>
		/// Runs the first scan on a new thread and returns at once. The callback runs on that
		/// worker thread after _isInitialized is set.
		/// </summary>
		public void Initialize(Action callback)
		{
			Thread initializerThread = new Thread(InitializeThreadWorker);
			initializerThread.Start(callback);
		}

		private void InitializeThreadWorker(Object callback)
		{
			log.Debug("CameraManager: CameraManager listening for USB events.");

			// Check for cameras that are already plugged-in
			CheckForCameras();
			_isInitialized = true;
			log.Debug("CameraManager: CheckForCameras returned");
			if (callback != null) (callback as Action)();
		}

		/// <summary>
		/// Only four vendor/product pairs are handled and anything else is dropped. A recovery-mode
		/// device never triggers a scan; it shows a modal dialog on the notifying thread, and only
		/// OK opens the support page.
		/// </summary>
		private void OnDeviceNotifyEvent(Object sender, DeviceNotifyEventArgs e)
		{
			IUsbDeviceNotifyInfo device = e.Device;
			if (device == null) return;

			if (device.IdProduct == CLIP_PRODUCT_ID && device.IdVendor == CLIP_VENDOR_ID)
			{
				log.Debug("CameraManager: Sydetra Clip USB event detected.");
				CheckForCameras();
				return;
			}
			else if (device.IdProduct == CLIP2_PRODUCT_ID && device.IdVendor == CLIP_VENDOR_ID)
			{
				log.Debug("CameraManager: Sydetra Clip 2 USB event detected.");
				CheckForCameras();
				return;
			}
			else if (device.IdProduct == CLIP_RECOVERY_PRODUCT_ID && device.IdVendor == CLIP_RECOVERY_VENDOR_ID)
			{
				log.Debug("CameraManager: Sydetra Clip Recovery mode USB event detected.");
				if (System.Windows.Forms.MessageBox.Show("Your Sydetra Clip is in Recovery Mode, please contact our support team to find out what to do next.", "Your Sydetra Clip is in Recovery Mode", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
				{
					Process.Start("http://support.clipvendor.example");
					return;
				}
			}
			else if (device.IdProduct == CLIP2_RECOVERY_PRODUCT_ID && device.IdVendor == CLIP2_RECOVERY_VENDOR_ID)
			{
				log.Debug("CameraManager: Sydetra Clip 2 Recovery mode USB event detected.");
				if (System.Windows.Forms.MessageBox.Show("Your Sydetra Clip 2 is in Recovery Mode, please contact our support team to find out what to do next.", "Your Sydetra Clip 2 is in Recovery Mode", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
				{
					Process.Start("http://support.clipvendor.example");
					return;
				}
			}
		}

		/// <summary>
		/// Serialised by its own lock, because both USB notifications and Initialize call it.
		/// Example: nothing seen, no active camera, devices A and B found. A becomes active, B's ID
		/// is ignored and CamerasWasIgnored fires. Later C appears while A is still active, so C
		/// alone is ignored.
		/// </summary>
		public void CheckForCameras()
		{
			log.Debug("CameraManager: Checking for cameras.");

			lock (this._checkForCamerasLockObject)
			{
				UsbDeviceFinder clipFinder = new UsbDeviceFinder(CameraManager.CLIP_VENDOR_ID, CameraManager.CLIP_PRODUCT_ID);

				UsbRegDeviceList allLibUsbDevicesMatchingClipDeviceFinder = UsbDevice.AllDevices.FindAll(clipFinder); //FindAll simply returns an empty collection if there is no match

				UsbDeviceFinder clip2Finder = new UsbDeviceFinder(CameraManager.CLIP_VENDOR_ID, CameraManager.CLIP2_PRODUCT_ID);
				UsbRegDeviceList allLibUsbDevicesMatchingClip2DeviceFinder = UsbDevice.AllDevices.FindAll(clip2Finder);

				// Sized to both match counts and filled in order: first-model devices, then
				// second-model devices. The foreach loops cast each registry entry to
				// WinUsbRegistry.
				SydetraCamera[] detectedConnectedCameras = new SydetraCamera[allLibUsbDevicesMatchingClipDeviceFinder.Count + allLibUsbDevicesMatchingClip2DeviceFinder.Count];
				int detectedCount = 0;
				foreach (WinUsbRegistry deviceWrapper in allLibUsbDevicesMatchingClipDeviceFinder)
				{
					detectedConnectedCameras[detectedCount++] = new SydetraCamera1(deviceWrapper.Device, deviceWrapper.DeviceID);
				}
				foreach (WinUsbRegistry deviceWrapper in allLibUsbDevicesMatchingClip2DeviceFinder)
				{
					log.Debug("CameraManager: Sydetra Clip 2 attached.");
					detectedConnectedCameras[detectedCount++] = new SydetraCamera2(deviceWrapper.Device, deviceWrapper.DeviceID);
				}

				//Check for newly attached cameras
				SydetraCameraComparator comp = new CameraManager.SydetraCameraComparator();
				// Except is deferred and is evaluated again by every Count, Any, First and Skip
				// below. _seenCameras is only replaced after all of them, so each evaluation still
				// compares against the previous snapshot.
				IEnumerable<SydetraCamera> attachedCameras = detectedConnectedCameras.Except(_seenCameras, comp);

				//Check for removed cameras
				IEnumerable<SydetraCamera> removedCameras = _seenCameras.Except(detectedConnectedCameras, comp);

				// All three flags are computed before CameraAttached is assigned below. Setting
				// the first camera therefore cannot make ignoreNewAttached2 true in the same pass.
				var ignoreNewAttached = this.CameraAttached == null && attachedCameras.Count() > 1;
				var ignoreNewAttached2 = this.CameraAttached != null && attachedCameras.Count() > 0;
				var isFirstAttached = this.CameraAttached == null && attachedCameras.Any();

				if (isFirstAttached)
				{
					this.CameraAttached = attachedCameras.First();
					//Communicate to the UI there is a new camera attached
					this.actOnCameraInserted(this.CameraAttached);
				}

				if (ignoreNewAttached || ignoreNewAttached2)
				{
					log.Info("CameraManager: New camera was attached but ignored (other cam already connected)");
					if (ignoreNewAttached)
					{
						// With no active camera, the first newcomer was just made active, so only
						// the rest are ignored.
						AddIgnoredDeviceIds(attachedCameras.Skip(1).Select(c => c.GetUniqueUsbID()));
					}
					else
					{
						AddIgnoredDeviceIds(attachedCameras.Select(c => c.GetUniqueUsbID()));
					}
					this.RaiseCameraWasIgnoredEvent(CameraManager.CameraIgnoreReason.MultipleCamerasNotSupported);
				}

				//Handle removed cameras
				foreach (SydetraCamera removedCamera in removedCameras)
				{
					//Communicate to the UI a camera was removed
					this.ActOnCameraRemoved(removedCamera);
					//Clear the active camera if it was the one removed
					if (CameraAttached != null && removedCamera.GetUniqueUsbID() == CameraAttached.GetUniqueUsbID())
					{
						// Runs after ActOnCameraRemoved, so handlers still see the old active
						// camera while the removal is reported.
						CameraAttached = null;
					}
				}

				//Remember this check
				this._seenCameras = detectedConnectedCameras;
			}
		}

		private void AddIgnoredDeviceIds(IEnumerable<String> deviceIds)
		{
			lock (_ignoredDeviceIdsLockObject)
			{
				_ignoredCameraDeviceIds.AddRange(deviceIds);
			}
		}

		private void RemoveIgnoredDeviceIds(IEnumerable<String> deviceIds)
		{
			lock (_ignoredDeviceIdsLockObject)
			{
				// Removes every copy of each given ID, covering an ID that was added more than
				// once.
				_ignoredCameraDeviceIds.RemoveAll(id => deviceIds.Contains(id));
			}
		}

		private bool IsDeviceIdIgnored(string deviceId)
		{
			lock (_ignoredDeviceIdsLockObject)
			{
				return _ignoredCameraDeviceIds.Any(id => id.Equals(deviceId));
			}
		}

		/// <summary>
		/// Raises the early notice before opening the camera. IsConnected is set first so that a
		/// removal handled meanwhile, which sets it false, is noticed in the Open callback. Success
		/// continues the chain: serial read, then API lookup, then the attached event.
		/// </summary>
		public void actOnCameraInserted(SydetraCamera camera)
		{
			log.Debug("CameraManager: Sydetra Camera USB Insertion event.");

			this.RaiseCameraEarlyNotice();

			camera.IsConnected = true;
			camera.Open(() =>
			{
				if (camera.IsConnected == false)
				{
					// The camera went away while opening, so it is reported as detached with no
					// account email.
					RaiseCameraDetachedEvent(camera, "");

					MixpanelHelper.Track("client_camera_not_connected", new Dictionary<string, Object>() {
							{ "usbID", camera.GetUniqueUsbID() },
						});
				}
				else
				{
					this.GetCameraSerialAndInfo(camera);

					MixpanelHelper.Track("client_camera_connected", new Dictionary<string, Object>() {
						{ "firmware_version", camera.FirmwareVersion },
					});
				}
			});
		}

		public bool IsCameraIgnored(SydetraCamera camera)
		{
			// Short-circuit order avoids null dereferences. Null, no active camera, a camera other
			// than the active one, or an ID on the ignore list all count as ignored.
			return camera == null || this.CameraAttached == null || this.CameraAttached.GetUniqueUsbID() != camera.GetUniqueUsbID() || IsDeviceIdIgnored(camera.GetUniqueUsbID());
		}

		/// <summary>
		/// The serial is stored on the camera before the owner lookup, which relies on it for the
		/// offline fallback. On failure only a log entry is written and no event is raised.
		/// </summary>
		private void GetCameraSerialAndInfo(SydetraCamera camera)
		{
			camera.getSerialAsync((serial, exception) =>
			{
				if (exception == null)
				{
					log.Debug("CameraManager: Checking owner of cam. Serial: " + serial);
					camera.SerialNumber = serial;

					this.GetCameraInfo(camera, serial);
				}
				else
				{
					log.Error("Could not retrieve camera serial.");
				}
			});
		}

		/// <summary>
		/// Only the first API result is used. If the camera was unplugged before the response
		/// arrived, nothing is raised. An unowned camera is reported unauthenticated with no
		/// account. An owner among the logged-in accounts gets the camera, becomes current,
		/// triggers the firmware check and is reported authenticated. Any other owner is reported
		/// unauthenticated with an Account built from the API data.
		/// </summary>
		public void GetCameraInfo(SydetraCamera camera, String serial)
		{
			SydetraAPI.GetCameraInfo(serial, (res) =>
			{
				if ((res != null) && res.ResponseStatus != ResponseStatus.Error && res.StatusCode == HttpStatusCode.OK)
				{
					//Check that camera is still plugged-in
					if (camera.IsConnected)
					{
						if (res.Data.count == 0)
						{
							log.Info("CameraManager: Camera is not owned by anyone");
							RaiseCameraAttachedEvent(camera, false, null);
						}
						else
						{
							camera.Uuid = res.Data.results[0].uuid;
							//See if camera is attached to logged in account
							foreach (Account account in AccountManager.InstanceAccountManager.Accounts)
							{
								var ownerUuid = res.Data.results[0].user.uuid;
								if (account.Uuid.Equals(ownerUuid))
								{
									log.Info("CameraManager: Camera attached to logged on user");
									account.Camera = camera;
									// CameraSerialNumber holds quoted serials joined by " ,".
									// Example: with "'A1' ,'B2'", serial B2 matches "'B2'", while
									// A12 does not match A1 because of the quotes.
									if(!account.CameraSerialNumber.Contains("'" + camera.SerialNumber + "'"))
									{
										account.CameraSerialNumber += " ,'" + camera.SerialNumber + "'";
									}
									AccountManager.InstanceAccountManager.CurrentAccount = account;

									this.CheckAndUpdateCameraFirmware(camera, res.Data.results[0].firmware);

									RaiseCameraAttachedEvent(camera, true, account);
									return;
								}
							}
							log.Info("CameraManager: Camera is owned, but user not logged in");

							RaiseCameraAttachedEvent(camera, false,
								new Account(
									res.Data.results[0].user.uuid,
									res.Data.results[0].user.full_name,
									res.Data.results[0].user.email,
									string.Empty,
									res.Data.results[0].user.avatar != null ? res.Data.results[0].user.avatar.src : string.Empty,
									res.Data.results[0].serial_number,
									Account.CloudStorage)
								);
							return;
						}
					}
				}
				else
				{
					// Any failed or non-OK response falls back to the serial lists stored in the
					// accounts. This path never calls the firmware check.
					log.Debug("Got no answer from API, so let's check this camera locally.");
					foreach (Account account in AccountManager.InstanceAccountManager.Accounts)
					{
						if(account.CameraSerialNumber.Contains("'" + camera.SerialNumber + "'"))
						{
							log.Info("CameraManager: Camera attached to logged on user");
							account.Camera = camera;

							RaiseCameraAttachedEvent(camera, true, account);
							return;
						}
					}
					log.Warn("CameraManager: Could not retrieve camera information");
					RaiseErrorEvent(camera, serial, "Could not retrieve camera information");
				}
			});
		}

		/// <summary>
		/// Runs the removal handling without a USB event. _seenCameras and CameraAttached are left
		/// unchanged.
		/// </summary>
		public void FakeCameraRemoved(SydetraCamera camera)
		{
			ActOnCameraRemoved(camera);
		}

		/// <summary>
		/// IsConnected is cleared first so pending Open and API callbacks treat the camera as gone.
		/// An ignored camera only leaves the ignore list and is reported with no email. For an
		/// owned camera the remaining file count is read before CameraDetached runs. Otherwise the
		/// instance from _seenCameras is reported. photosLeft stays -1 when no account owns the
		/// camera.
		/// </summary>
		private void ActOnCameraRemoved(SydetraCamera camera)
		{
			log.Info("CameraManager: Sydetra Camera USB Removal event.");

			int photosLeft = -1;
			//Not actually connected right now
			camera.IsConnected = false;

			if (this.IsDeviceIdIgnored(camera.GetUniqueUsbID()))
			{
				log.Info("CameraManager: An ignored camera was removed");
				this.RemoveIgnoredDeviceIds(new List<string> { camera.GetUniqueUsbID() });
				RaiseCameraDetachedEvent(camera, string.Empty);
				return;
			}

			/* Check if camera is owned by any logged in account */
			bool cameraIsOwnedByLoggedInUser = false;
			foreach (Account account in AccountManager.InstanceAccountManager.Accounts)
			{
				if (account.Camera != null && account.Camera.isSameCamera(camera))
				{
					photosLeft = account.CameraFilesLeft;
					account.CameraDetached();
					log.Info("CameraManager: Removed camera owned by " + account.FullName);
					cameraIsOwnedByLoggedInUser = true;
					RaiseCameraDetachedEvent(camera, account.Email);
					break;
				}
			}

			if (!cameraIsOwnedByLoggedInUser)
			{
				//Just call event handler with the same status as before
				foreach (SydetraCamera oldCamera in _seenCameras)
				{
					if (oldCamera.isSameCamera(camera))
					{
						log.Info("CameraManager: Camera without user removed.");
						RaiseCameraDetachedEvent(oldCamera, string.Empty);
						break;
					}
				}
			}

			if (camera != null)
			{
				MixpanelHelper.Track("client_camera_disconnected", new Dictionary<string, Object>() {
					{ "charge", camera.BatteryLevel },
					{ "photos_left", photosLeft },
					{ "firmware_version", camera.FirmwareVersion }
				});
			}
		}

		private void RaiseErrorEvent(SydetraCamera camera, string serial, string errorMessage)
		{
			// Error, ignored, early-notice and attached events fire on the calling thread. Only
			// the detached event is marshalled to the UI dispatcher.
			if (Error != null)
			{
				Error(this, new CameraManagerErrorEventArgs(camera, serial, errorMessage));
			}
		}

		private void RaiseCameraWasIgnoredEvent(CameraIgnoreReason ignoreReason)
		{
			if (CamerasWasIgnored != null)
			{
				CamerasWasIgnored(this, new CameraWasIgnoredEventArgs(ignoreReason));
			}
		}

		private void RaiseCameraEarlyNotice()
		{
			if (CameraEarlyNotice != null)
			{
				CameraEarlyNotice(this, new CameraEarlyNoticeEventArgs());
			}
		}

		public void RaiseCameraAttachedEvent(SydetraCamera camera, bool isAuthenticated, Account account)
		{
			if (CamerasWasAttached != null)
			{
				CamerasWasAttached(this, new CameraWasAttachedEventArgs(camera, isAuthenticated, account));
			}
		}

		private void RaiseCameraDetachedEvent(SydetraCamera camera, string email)
		{
			if (CamerasWasDetached != null)
			{
				// Dispatcher.Invoke is synchronous, so the calling thread waits until the detached
				// handlers finish on the UI thread.
				InvokeOnUiThread(new Action(() =>
				{
					CamerasWasDetached(this, new CameraWasDetachedEventArgs(camera, email));
				}));
			}
		}

		// Kept apart so that the camera logic runs where there is no WPF (the tests under Mono)
		// as long as nobody listens for detaching.
		private static void InvokeOnUiThread(Action action)
		{
			System.Windows.Application.Current.Dispatcher.Invoke(action);
		}

		#region IDispose Methods

		internal void Dispose()
		{
			// A new delegate over the same instance and method removes the handler added in the
			// constructor, because delegate removal compares target and method.
			UsbDeviceNotifier.OnDeviceNotify -= new EventHandler<DeviceNotifyEventArgs>(OnDeviceNotifyEvent);
			foreach (SydetraCamera camera in this.Cameras)
			{
				camera.Dispose();
			}
		}

		#endregion IDispose Methods

		/// <summary>
		/// Returns without action when either argument is null, or for a second-model camera with
		/// WifiUploaderEnabled equal to 1. The rest of the method compares versions, then installs
		/// automatically or asks the user first.
		/// </summary>
		public void CheckAndUpdateCameraFirmware(SydetraCamera camera, CameraFirmwareUpdateInfo latestAvailableFirmware)
		{
			if (camera == null || latestAvailableFirmware == null)
			{
				return;
			}

            if (camera.clipVersion == 2 && camera.WifiUploaderEnabled == 1)
            {
                return;
            }

			String latestVersion = string.Format("v{0}.{1}.{2}", latestAvailableFirmware.major_version, latestAvailableFirmware.minor_version, latestAvailableFirmware.patch_version);

			String currentVersion = camera.FirmwareVersion;
			// Example: "v1.4.2_x" becomes "v1.4.2", which parses to 1, 4 and 2. Against a server
			// version of 1.5.0, minor 5 > 4 marks the server version as newer.
			if (currentVersion.Contains("_")) // we also have platform identifiers in current versions
			{
				currentVersion = currentVersion.Split('_')[0];
			}

			log.Debug("clip firmware = '" + camera.FirmwareVersion + "', server says there is a '" + latestVersion + "'");
			// The pattern takes zero or more leading "v". If the current version does not match,
			// no update is offered.
			var regex = new Regex("v*([0-9]+)\\.([0-9]+)\\.([0-9]+)");
			bool newerFirmwareAvailable = false;
			var matches = regex.Match(currentVersion);
			if (matches.Success)
			{
				int majorFw = Int32.Parse(matches.Groups[1].Value);
				int minorFw = Int32.Parse(matches.Groups[2].Value);
				int patchFw = Int32.Parse(matches.Groups[3].Value);
				if (latestAvailableFirmware.major_version > majorFw)
				{
					newerFirmwareAvailable = true;
				}
				else if (latestAvailableFirmware.major_version == majorFw)
				{
					if (latestAvailableFirmware.minor_version > minorFw)
					{
						newerFirmwareAvailable = true;
					}
					else if (latestAvailableFirmware.minor_version == minorFw)
					{
						if (latestAvailableFirmware.patch_version > patchFw)
						{
							newerFirmwareAvailable = true;
						}
					}
				}
			}
			if (newerFirmwareAvailable)
			{
				var autoInstallEnabledSetting = KeyValueStore.InstanceKeyValueStore.GetVariable("FW_UPDATE_ENABLED");

				// A missing FW_UPDATE_ENABLED setting means install automatically. A stored false
				// value means ask the user first.
				bool doInstallNewFirmware = autoInstallEnabledSetting == null || Convert.ToBoolean(autoInstallEnabledSetting);
				if (!doInstallNewFirmware)
				{
					if (System.Windows.Forms.MessageBox.Show("There is a new firmware update available for your Sydetra Clip (" + latestVersion + "). Do you want to install it?", "Sydetra Clip Firmware Update", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
					{
						doInstallNewFirmware = true;
					}
				}
				if (doInstallNewFirmware)
				{
					log.Info("Will install firmware update " + latestVersion + " (current is " + currentVersion + ")");
					try
					{
						log.Debug("Getting Camera Firmware from Sydetra server... " + latestAvailableFirmware.url);
						// Returns a local file name, or null, in which case nothing is sent.
						String fwFileName = SydetraAPI.GetCameraFirmware(latestAvailableFirmware.url);
						log.Debug("Gotten Camera Firmware from Sydetra server as " + fwFileName);
						if (fwFileName != null)
						{
							// Only first-model cameras get the unpacked file. The downloaded
							// archive is deleted and the temp file takes its place.
							if (camera.clipVersion == 1 && GzipHelper.IsFileGzipCompressed(fwFileName))
							{
								log.Debug("Unpacking clip1 firware update");
								// unpack gzip'ed firmware for unpatched Clips 1
								string tempFile = Path.GetTempFileName();
								GzipHelper.GzipDecompressFile(fwFileName, tempFile);
								File.Delete(fwFileName);
								fwFileName = tempFile;
							}

							camera.sendFirmwareToDeviceAsync(fwFileName, (bool success, Exception e) =>
							{
								// The file sent is deleted whether or not the transfer succeeded.
								File.Delete(fwFileName);
								log.Info((success) ? "Firmware successfully sent to device" : "Failed sending firmware to device");
								if (success)
								{
									camera.IsFirmwareUpdated = true;

									MixpanelHelper.Track("client_camera_firmware_updated", new Dictionary<string, Object>()
									{
										{ "firmware_version", latestVersion }
									});
								}
							});
						}
					}
					catch (Exception ex)
					{
						log.Error("Failed to unpack firmware: " + ex);
					}
				}
				else
				{
					log.Info("Did not install firmware update " + latestVersion + " (current is " + currentVersion + "), since user didn't want to.");
				}
			}
		}

		/// <summary>
		/// Passed with CamerasWasIgnored. This class only ever raises MultipleCamerasNotSupported.
		/// </summary>
		public enum CameraIgnoreReason
		{
			Unknown = 0,
			MultipleCamerasNotSupported = 1,
		}
	}
}
