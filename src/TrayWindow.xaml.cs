/*
 * Runs the uploader's tray-side UI: it creates the tray icon, keeps a small window hidden until
 * needed, and places it beside the taskbar. On load it subscribes to the account and camera
 * manager singletons, starts a periodic update loop, compares the clock with an NTP server and
 * applies the stored throttle speed. Camera and API events arrive off the UI thread and are
 * marshalled through the dispatcher. They decide which connect, retry, claim, login or settings
 * window appears and which account gets the attached camera. Child windows live in fields and are
 * reused while loaded. _exitApplication turns every close into a hide until the private Close
 * runs, and cleanup unsubscribes handlers and stops the updater before shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Helpers;
using SeldeRo.Managers;
using SeldeRo.Models;
using SeldeRo.Objects;
using SeldeRo.Uploader.Cloud;
using SeldeRo.Uploader.Uploader.Cloud;
using SeldeRo.Windows;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using MahApps.Metro.Controls;
using System.Threading.Tasks;
using System.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using NLog;
using RestSharp;
using Application = System.Windows.Application;

namespace SeldeRo
{
	/// <summary>
	/// Interaction logic for TrayWindow.xaml
	/// </summary>
	public partial class TrayWindow : MetroWindow
	{

		#region Fields

		/// <summary>
		/// Converted with TimeSpan.FromSeconds and passed as the loop interval in
		/// InitializeAutoUpdater: 21600 s is 360 minutes, so changing this value changes the check
		/// period.
		/// </summary>
		private const int SecondsBetweenEachSoftwareUpdateCheck = 21600; // Once every six hours
		/// <summary>
		/// Feed address read each time InitializeAutoUpdater builds a new updater, including the
		/// rebuild done by a forced update check.
		/// </summary>
		private const string SoftwareAppcastUrl = "https://dl.lifelog.example/appcast/windows.xml";
		/// <summary>
		/// Gap kept between the window and the taskbar or screen edge in SetWindowPosition; Top and
		/// Left are WPF device-independent units.
		/// </summary>
		private const int TRAY_PADDING = 20; // pixels

		// State tracking
		private bool _iconIsVisible;
		/// <summary>
		/// Set only by ShowAndBringToFront. Once true, a tray click on the visible window hides it,
		/// and the first-upload auto-open in InstanceAccountManager_OnUserTransferProgressChanged
		/// no longer fires.
		/// </summary>
		public bool HasWindowBeenOpened { get; set; }

		/// <summary>
		/// Only InsertTrayIcon and RemoveTrayIcon change the backing field; the constructor's
		/// SetupTrayIcon creates the icon without touching it.
		/// </summary>
		public bool IconIsVisible
		{
			get { return _iconIsVisible; }
		}

		/// <summary>
		/// Registered as a dependency property so the window's XAML can bind to it; SetupTrayWindow
		/// assigns it once from VersionHelper.ProductVersion.
		/// </summary>
		public static readonly DependencyProperty ApplicationNameAndVersionProperty =
			DependencyProperty.Register("ApplicationNameAndVersion", typeof(string), typeof(TrayWindow), new PropertyMetadata(null));

		public string ApplicationNameAndVersion
		{
			get { return (string)GetValue(ApplicationNameAndVersionProperty); }
			set { SetValue(ApplicationNameAndVersionProperty, value); }
		}

		// Child windows
		internal UserAlertWindow multiCameraAlertWindow;
		/// <summary>
		/// Each alert field keeps its window for reuse: the Open methods build a new window only
		/// when the field is null or the window is no longer loaded, otherwise they show or
		/// activate the existing one.
		/// </summary>
		internal UserAlertWindow connectCameraAlertWindow;
		/// <summary>
		/// Cleared by CloseRetryAlertWindow, so the next camera error builds a fresh window with
		/// the new error message.
		/// </summary>
		internal UserAlertWindow retryAlertWindow;
		/// <summary>
		/// Created by whichever of OpenSettings or OpenLogin runs first while no loaded settings
		/// window exists; only OpenLogin makes this tray window its owner.
		/// </summary>
		internal SettingsWindow settingsWindow;
		/// <summary>
		/// Replaced on every claim request, and hidden and cleared when the camera is detached.
		/// </summary>
		internal ClaimCameraWindow claimCameraWindow;

		/// <summary>
		/// Null after DeinitializeAutoUpdater; ForceCheckForUpdatesCommand_Execute stops it and
		/// builds a new instance.
		/// </summary>
		internal AppLimit.NetSparkle.Sparkle _autoupdater;
		/// <summary>
		/// Stays false until the private Close runs; while false, TrayWindow_OnClosing cancels
		/// every close and only hides the window.
		/// </summary>
		private bool _exitApplication;
		private static Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Holds the account from the latest attach event and is reset to null on detach.
		/// </summary>
		private Account _currentCameraAccount = null;

		// Default command routes
		public static readonly RoutedCommand ExitGracefullyCommand = new RoutedCommand();
		public static readonly RoutedCommand ForceCheckForUpdatesCommand = new RoutedCommand();

		// Settings to create local storage user if server status is down
		private SydetraCamera LocalStorageCam;

		#endregion


		#region Initializations

		/// <summary>
		/// The window is hidden and its events wired before the tray icon exists; manager
		/// subscriptions wait for the Loaded event.
		/// </summary>
		public TrayWindow()
		{
			InitializeComponent();

			SetupTrayWindow();
			SetupTrayIcon();
			SetupDataBindings();
		}

		/// <summary>
		/// Runs the NTP query on a thread-pool task and warns the user when the local clock differs
		/// from server time by more than ten minutes. The callback may run off the UI thread, so
		/// the alert is posted to the dispatcher.
		/// </summary>
		private void CheckSystemVsTimeServerDifference()
		{
			Task.Factory.StartNew(() =>
			{
				NtpHelper.GetTimeAsync(dateTime =>
				{
					try
					{
						// The helper reports failure by passing DateTime.MinValue, so no
						// comparison is made in that case.
						if (dateTime == DateTime.MinValue)
						{
							log.Error("[NTP] Failed retrieving time from NTP server, unable to verify system local time");
						}
						else
						{
							log.Debug("[NTP] Time received from NTP server: " + dateTime);

							// The difference is taken in absolute minutes, so a clock that is fast
							// and one that is slow both trigger. Example: the server returns 12:00
							// UTC and the local zone is UTC+2 with the clock at 14:15; ToLocalTime
							// gives 14:00, the difference is 15 minutes and the alert is shown.
							if (Math.Abs(DateTime.Now.Subtract(dateTime.ToLocalTime()).TotalMinutes) > 10)
							{
								// The alert window has to be created on the UI thread, which this
								// callback is not guaranteed to be on.
								Dispatcher.BeginInvoke(new Action(() =>
								{
									var infoAlertWindow = new InfoAlertWindow("SystemTimeOutOfOrbit", "System Time!", "Your system time is drifting more than 10 minutes. This might render problems. Please set the time on your computer.");
									infoAlertWindow.Show();
								}));
							}
						}
					}
					catch (Exception)
					{
						// A failure here is only logged; the user sees no alert and the exception
						// text is not recorded.
						log.Debug("[NTP] Exception while getting time from NTP server: ");
					}
				});
			}, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		/// <summary>
		/// Subscribes the managers, starts the updater and the clock check, then applies the stored
		/// throttle. Any exception is first reported to the application's unhandled-exception
		/// handler and then rethrown.
		/// </summary>
		private void Window_OnLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				log.Info("TrayWindow Loaded");
				MixpanelHelper.Track("client_start", new Dictionary<string, object>{
					{"trigger", "user"}
				});

				InitializeManagers();
				InitializeAutoUpdater();
				CheckSystemVsTimeServerDifference();

				// Read throttle speed setting and update ThrottledStream.MaximumBytesPerSecond
				string desiredDelayString = KeyValueStore.InstanceKeyValueStore.GetVariable("THROTTLE_SPEED");
				// A missing setting counts as 0; a non-numeric string makes Convert.ToInt32 throw
				// a FormatException, which the catch below reports and rethrows.
				int desiredDelayInt = desiredDelayString == null ? 0 : Convert.ToInt32(desiredDelayString);
				// The stored number is scaled by 1000. Example: a stored "250" gives 250000 bytes
				// per second, and an unset value gives 0.
				ThrottledStream.MaximumBytesPerSecond = 1000 * desiredDelayInt;
			}
			catch (Exception ex)
			{
				((App)Application.Current).CurrentDomain_UnhandledException(this, new UnhandledExceptionEventArgs(ex, true));
				// A bare throw keeps the original stack trace after the application handler has
				// seen the exception.
				throw;
			}
		}

		/// <summary>
		/// Binds the window to the account object that is current at construction time, the offline
		/// indicator to the network monitor and the list to the shared Accounts collection.
		/// </summary>
		private void SetupDataBindings()
		{
			DataContext = AccountManager.InstanceAccountManager.CurrentAccount;
			OfflineIndicator.DataContext = AccountManager.InstanceAccountManager.NetworkAvailabilityMonitor;

			AccountListView.ItemsSource = AccountManager.InstanceAccountManager.Accounts;

			// This handler only logs the change; the throttle value itself is read once, in
			// Window_OnLoaded.
			App.Settings.PropertyChanged += (sender, args) =>
			{
				if (args.PropertyName.Equals("ThrottleSpeed"))
				{
					log.Info("ThrottleSpeed Changed");
				}
			};
		}

		/// <summary>
		/// Every manager event is subscribed before CameraManager.Initialize is called, so events
		/// raised during initialization and the completion callback already find their handlers.
		/// </summary>
		private void InitializeManagers()
		{
			SydetraAPI.SydetraAuthenticationError += SydetraAPI_SydetraAuthenticationError;

			AccountManager.InstanceAccountManager.OnUserSignupCompleted += AccountManager_OnUserSignupCompleted;
			AccountManager.InstanceAccountManager.OnUserLogout += InstanceAccountManager_OnUserLogout;
			AccountManager.InstanceAccountManager.OnUserTransferProgressChanged += InstanceAccountManager_OnUserTransferProgressChanged;


			CameraManager.InstanceCameraManager.CameraEarlyNotice += InstanceCameraManager_CameraEarlyNotice;
			CameraManager.InstanceCameraManager.CamerasWasAttached += InstanceCameraManager_CamerasWasAttached;
			CameraManager.InstanceCameraManager.CamerasWasDetached += InstanceCameraManager_CamerasWasDetached;
			CameraManager.InstanceCameraManager.Error += InstanceCameraManager_CameraError;
			CameraManager.InstanceCameraManager.CamerasWasIgnored += InstanceManager_CamerasWasIgnored;
			CameraManager.InstanceCameraManager.Initialize(CameraManager_InitializedCallback);
		}

		/// <summary>
		/// Marshals synchronously onto the application dispatcher before opening the login view,
		/// because the API event can be raised from a background thread.
		/// </summary>
		private void SydetraAPI_SydetraAuthenticationError(object sender, EventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				OpenLogin(AccountManager.InstanceAccountManager.CurrentAccount);
			}));
		}

		/// <summary>
		/// Installs the WndProc hook once the native window handle exists; SourceInitialized is the
		/// first point at which the handle is available.
		/// </summary>
		private void TrayWindow_SourceInitialized(object sender, EventArgs e)
		{
			WindowInteropHelper wih = new WindowInteropHelper(this);
			HwndSource src = HwndSource.FromHwnd(wih.Handle);

			if (src != null)
				src.AddHook(WndProc);
		}

		/// <summary>
		/// Blocks window moves. For WM_SYSCOMMAND it masks wParam and, on SC_MOVE, marks the
		/// message handled, so the window stays where SetWindowPosition put it. Example: a caption
		/// drag sends 0xF012, which masks to 0xF010 and is blocked.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{

			const int WM_SYSCOMMAND = 0x112;
			const int SC_MASK = 0xfff0;
			const int SC_MOVE = 0xf010;

			switch (msg)
			{
				// Prevents the window from being moved
				case WM_SYSCOMMAND:
					// The system can set the low four bits of the command value, so they are
					// cleared before comparing.
					int command = wParam.ToInt32() & SC_MASK;

					if (command == SC_MOVE)
					{
						// Setting handled stops WPF from passing the move command on for default
						// processing.
						handled = true;
					}

					break;
			}

			return IntPtr.Zero;
		}

		private void SetupTrayIcon()
		{
			SystrayIcon.CreateTaskbarIcon();
			SystrayIcon.TrayLeftMouseUp += OnTrayLeftMouseUp;
		}

		/// <summary>
		/// Hidden visibility and manual startup location mean that nothing appears until a handler
		/// shows the window, and that SetWindowPosition alone decides where it goes.
		/// </summary>
		private void SetupTrayWindow()
		{
			Visibility = Visibility.Hidden;
			Activate();

			ApplicationNameAndVersion = VersionHelper.ProductVersion;

			WindowStartupLocation = WindowStartupLocation.Manual;

			// Invisible on taskbar
			ShowInTaskbar = false;

			// Register processing of keyboard strokes
			PreviewKeyDown += TrayWindow_OnKeyPressed;
			SizeChanged += TrayWindow_OnSizeChanged;
			SourceInitialized += TrayWindow_SourceInitialized;

			// Hooking the application's Exit event removes the tray icon even on a shutdown path
			// that never unloads this window.
			Application.Current.Exit += Application_OnExit;
		}

		#endregion

		private void TrayWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Deferred at Background priority so that layout has finished and ActualWidth and
			// ActualHeight hold the new size before the window is placed.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(SetWindowPosition));
		}


		#region CameraManager event handling

		/// <summary>
		/// The camera manager is fully initialized.
		/// This happens when the camera manager would have connected with already connected cameras.
		/// This is really important to show the initial screen.
		/// </summary>
		private void CameraManager_InitializedCallback()
		{
			// With no accounts yet, the tray window is hidden and, if no camera is attached, the
			// connect-camera prompt opens. When accounts exist, nothing changes here.
			Dispatcher.Invoke(new Action(() =>
			{
				if (!AccountManager.InstanceAccountManager.HasAccounts())
				{
					if (!CameraManager.InstanceCameraManager.IsCameraAttached)
					{
						Application.Current.Dispatcher.Invoke(new Action(() =>
						{
							OpenConnectCamera();
						}));
					}

					Hide();
				}
			}));
		}

		/// <summary>
		/// Shows the retry window, or activates the one already loaded. The error arguments travel
		/// as UserObject so the Retry button knows which camera to query, and the camera is kept in
		/// LocalStorageCam for the local-storage button.
		/// </summary>
		private void OpenRetryAlertWindow(CameraManager.CameraManagerErrorEventArgs cameraManagerErrorEventArgs)
		{
			var userAlertWindowSettings = new UserAlertWindow.UserAlertWindowSettings
			{
				Owner = this,
				AlertType = UserAlertWindow.UserAlertType.RetryOnError,

				TitleText = "Connection Error",
				DescriptionText = string.Format("You tried to reach the Lifelog Service, but it didn't work right now. You can use your clip with local storage.\n\nError Message: {0}", cameraManagerErrorEventArgs.ErrorMessage),

				Button1Title = "Use local storage",
				Button1ClickEventHandler = LocalStorageOnGetCameraInfoError,

				Button2Title = "Retry",
				Button2ClickEventHandler = RetryOnGetCameraInfoError,

				UserObject = cameraManagerErrorEventArgs,

				IsModal = false,
			};

			// Overwritten by every error, even when an existing window is only re-activated and so
			// keeps its earlier message.
			LocalStorageCam = cameraManagerErrorEventArgs.Camera;

			if (retryAlertWindow == null || !retryAlertWindow.IsLoaded)
			{
				retryAlertWindow = UserAlertWindow.Show(userAlertWindowSettings);
				retryAlertWindow.Activate();
			}
			else if (retryAlertWindow != null)
				retryAlertWindow.Activate();
		}

		private void CloseRetryAlertWindow()
		{
			if (retryAlertWindow != null)
			{
				retryAlertWindow.Close();
				retryAlertWindow = null;
			}
		}

		/// <summary>
		/// Closes the alert before querying again, so a repeated failure raises the camera error
		/// event and builds a new retry window with the new message.
		/// </summary>
		private void RetryOnGetCameraInfoError(object sender, SeldeRo.Controls.Alerts.AlertControlBase.AlertEventArgs e)
		{
			CloseRetryAlertWindow();
			var cameraManagerErrorEventArgs = (CameraManager.CameraManagerErrorEventArgs)e.UserObject;
			CameraManager.InstanceCameraManager.GetCameraInfo(cameraManagerErrorEventArgs.Camera, cameraManagerErrorEventArgs.CameraSerialNumber);
		}

		private void QuitOnGetCameraInfoError(object sender, SeldeRo.Controls.Alerts.AlertControlBase.AlertEventArgs e)
		{
			ExitGracefully();
		}

		/// <summary>
		/// Finds or creates the local-storage account with the fixed uuid. A newly created one is
		/// saved and added to the shared list. The account then gets LocalStorageCam, becomes
		/// current, and the camera goes back to the camera manager through
		/// RaiseCameraAttachedEvent.
		/// </summary>
		private void LocalStorageOnGetCameraInfoError(object sender, SeldeRo.Controls.Alerts.AlertControlBase.AlertEventArgs e)
		{
			CloseRetryAlertWindow();
			log.Debug("Clicked use Local Storage");
			log.Info("CameraManager: Seems Lifelog Service is down. Let's use this camera anyway.");

			Account localStorageAccount = null;
			// The loop has no break, so if several accounts share the uuid, the last one wins.
			foreach (Account acc in AccountManager.InstanceAccountManager.Accounts)
			{
				if (acc.Uuid == "0123456789ABCDEF0123456789ABCDEF")
				{
					localStorageAccount = acc;
				}
			}

			if (localStorageAccount == null)
			{
				// A new local-storage account has empty email, access token and avatar and is
				// stored with Account.LocalStorage.
				localStorageAccount = new Account("0123456789ABCDEF0123456789ABCDEF", "Lifelog Clip", string.Empty, string.Empty, string.Empty, LocalStorageCam.SerialNumber, Account.LocalStorage);
				localStorageAccount.SaveToDb();
				AccountManager.InstanceAccountManager.Accounts.Add(localStorageAccount);
			}

			localStorageAccount.Camera = LocalStorageCam;
			AccountManager.InstanceAccountManager.CurrentAccount = localStorageAccount;
			CameraManager.InstanceCameraManager.RaiseCameraAttachedEvent(LocalStorageCam, true, localStorageAccount);
		}

		#endregion


		#region Software Update Management

		/// <summary>
		/// Builds a new updater for the feed, keeps its diagnostic window off and starts its
		/// periodic loop.
		/// </summary>
		private void InitializeAutoUpdater()
		{
			_autoupdater = new AppLimit.NetSparkle.Sparkle(SoftwareAppcastUrl);
			_autoupdater.ShowDiagnosticWindow = false;

			_autoupdater.StartLoop(true, true, TimeSpan.FromSeconds(SecondsBetweenEachSoftwareUpdateCheck));
		}

		/// <summary>
		/// Both Window_OnUnloaded and CleanupResources can call this; when _autoupdater is already
		/// null, the resulting NullReferenceException is swallowed like any other failure.
		/// </summary>
		private void DeinitializeAutoUpdater()
		{
			try
			{
				_autoupdater.StopLoop();
				_autoupdater = null;
			}
			catch (Exception)
			{
			}
		}

		#endregion

		/// <summary>
		/// Runs on the UI thread: the connect-camera prompt closes and the retry alert takes its
		/// place.
		/// </summary>
		private void InstanceCameraManager_CameraError(object sender, CameraManager.CameraManagerErrorEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				HideConnectCamera();
				OpenRetryAlertWindow(e);
			}));
		}

		/// <summary>
		/// Stops the connect spinner and shows one information alert for the ignored camera. Only
		/// the multiple-cameras reason fills in the title and description; other reasons keep the
		/// settings defaults. A loaded alert is shown again instead of stacking a second one.
		/// </summary>
		private void InstanceManager_CamerasWasIgnored(object sender, CameraManager.CameraWasIgnoredEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				ConnectProgress.IsActive = false;

				if (multiCameraAlertWindow == null || !multiCameraAlertWindow.IsLoaded)
				{
					var userAlertWindowSettings = new UserAlertWindow.UserAlertWindowSettings
					{
						AlertType = UserAlertWindow.UserAlertType.Information,
						Owner = this,

						Button1ClickEventHandler = (clickSender, clickEventArgs) => { CloseMultiCameraAlertWindow(); },
						Button1Title = "OK",
						IsModal = false,
					};

					if (e.IgnoreReason == CameraManager.CameraIgnoreReason.MultipleCamerasNotSupported)
					{
						userAlertWindowSettings.TitleText = "Multiple cameras not supported";
						userAlertWindowSettings.DescriptionText = "You can only have one camera connected at a time.";
					}
					multiCameraAlertWindow = UserAlertWindow.Show(userAlertWindowSettings);
					multiCameraAlertWindow.Activate();
				}
				else
					multiCameraAlertWindow.Show();

			}));
		}

		/// <summary>
		/// Raised before the attach completes. The connect prompt switches to its loading state
		/// and, when accounts exist, the tray window opens with the spinner, which the attach,
		/// ignore and detach handlers later switch off.
		/// </summary>
		void InstanceCameraManager_CameraEarlyNotice(object sender, CameraManager.CameraEarlyNoticeEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				if (connectCameraAlertWindow != null)
				{
					connectCameraAlertWindow.IsLoading = true;
				}

				if (AccountManager.InstanceAccountManager.HasAccounts())
				{
					ShowAndBringToFront();
					ConnectProgress.IsActive = true;
				}
			}));
		}

		/// <summary>
		/// Decides what an attached camera leads to. A local-storage camera goes to the current
		/// account. Then an authenticated camera shows the tray, an unauthenticated one with no
		/// accounts opens login, and otherwise the server is asked whether the current user already
		/// owns it. Finally a clip version 2 camera with a usable account token gets an uploader
		/// token pushed to it.
		/// </summary>
		private void InstanceCameraManager_CamerasWasAttached(object sender, CameraManager.CameraWasAttachedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				ConnectProgress.IsActive = false;

				HideConnectCamera();

				_currentCameraAccount = e.Account;

				// The local-storage branch does not return, so the authentication checks below
				// still run for this camera.
				if (e.Camera.Uuid == "0123456789ABCDEF0123456789ABCDEF")
				{
					log.Debug("Use Local Storage, since the Lifelog Service seems to be down");
					ExecuteConnectCameraToAccount(null, null, e.Camera);
					if (settingsWindow != null)
					{
						settingsWindow.DeviceAttached();
					}
				}

				// The three branches are exclusive and checked in order: authenticated first, then
				// no accounts at all, then at least one account.
				if (e.IsAuthenticated)
				{
					ShowAndBringToFront();

					if (settingsWindow != null)
					{
						settingsWindow.ShowAccountConnectedToAttachedCamera();
					}
				}
				else if (!e.IsAuthenticated && AccountManager.InstanceAccountManager.Accounts.Count == 0)
				{
					OpenLogin(e.Account);
				}
				else if (AccountManager.InstanceAccountManager.Accounts.Count > 0)
				{
					// Uses the current account's token; the response callback is not assumed to be
					// on the UI thread, so its handling is dispatched.
					SydetraAPI.GetUser(AccountManager.InstanceAccountManager.CurrentAccount.AccessToken, (userRes) =>
					{
						Application.Current.Dispatcher.Invoke(new Action(() =>
						{
							// Check the account connected to the camera
							if (userRes.ResponseStatus != ResponseStatus.Error &&
								userRes.StatusCode == HttpStatusCode.OK)
							{
								// If camera already registered with an account, don't force user to claim this camera
								if (userRes.Data.camera.Count > 0)
								{
									bool camRegistered = false;

									// Serials are compared as exact strings; the first match stops
									// the search.
									foreach (var cam in userRes.Data.camera)
									{
										if (cam.serial_number == e.Camera.SerialNumber)
										{
											camRegistered = true;
											break;
										}
									}

									if (!camRegistered)
										OpenClaimCameraWindow(e.Camera);
								}
								else
								{
									ExecuteConnectCameraToAccount(null, null, e.Camera);
								}
							}

							// Runs for every response, successful or not.
							if (settingsWindow != null)
							{
								settingsWindow.DeviceAttached();
							}


						}));
					});
				}

				// Only an account with a non-empty token and a version 2 camera reaches the token
				// exchange; in every other case the camera gets no uploader token.
				if (e.Account != null
					&& e.Account.AccessToken != null
					&& e.Account.AccessToken != ""
					&& e.Account.Camera != null
					&& e.Account.Camera.clipVersion == 2
					)
				{
					if (e.Account.Camera.Uuid == "0123456789ABCDEF0123456789ABCDEF")
					{
						log.Debug("Not getting an access token for a Local Storage clip");
					}
					else
					{
						log.Debug("TrayWindow is getting an access token for the clip from account " + e.Account.Email);
						// Three asynchronous steps chained through callbacks: fetch a token from
						// the API, write it to the clip, then write the uploader server address.
						// Each step starts only if the previous one reported success.
						SydetraAPI.GetTokenForClipUploader(e.Account.AccessToken, (userRes) =>
						{
							if (userRes != null
							&& userRes.ResponseStatus != ResponseStatus.Error
							&& userRes.StatusCode == HttpStatusCode.OK)
							{
								// The raw response body is sent to the clip as the token.
								e.Account.Camera.setAccessTokenAsync(userRes.Content,
									(ok, ex) =>
									{
										if (ok)
										{
											log.Debug("Setting Clip2 AccessToken done");

											e.Account.Camera.setUploaderServerAsync("https://lifelogapp.example",
												(ok2, ex2) =>
												{
													if (ok2)
													{
														log.Debug("Setting Clip2 uploader server done.");
													}
													else
													{
														log.Warn("Tried to set clip2 uploader server, but it did not work out.");
													}
												});
										}
										else
										{
											log.Info("Tried to send access token to clip2 through USB, but it didn't work out.");
										}
									});

							}
							else
							{
								// When userRes is null, the concatenation adds nothing and the log
								// line ends after the message.
								log.Error("Tried to get another access token for Clip2 uploader, but didn't get one." + userRes);
							}
						});
					}
				}
			}));
		}


		#region Claim camera window

		/// <summary>
		/// Used after a login: the claim window gets the user and auth response, and its second
		/// action logs out instead of switching accounts.
		/// </summary>
		internal void DisplayClaimCameraWindow(User user, SydetraAPI.AuthResponse authRes, SydetraCamera camera)
		{
			claimCameraWindow = new ClaimCameraWindow(ClaimCameraHandler, LogoutHandler, user, authRes, camera);
			claimCameraWindow.Show();
		}

		/// <summary>
		/// Used after an attach whose camera the current user doesn't own; with no user or auth
		/// data, the second action opens login for another account.
		/// </summary>
		private void OpenClaimCameraWindow(SydetraCamera camera)
		{
			claimCameraWindow = new ClaimCameraWindow(ClaimCameraHandler, AnotherAccountHandler, null, null, camera);
			claimCameraWindow.Show();
		}

		internal void AnotherAccountHandler()
		{
			OpenLogin(null);
		}

		/// <summary>
		/// Logs out the current account. When no account is left, login opens; OpenLogin creates
		/// settingsWindow if needed, so it is non-null for NoAccountAvailable.
		/// </summary>
		internal void LogoutHandler()
		{
			var instance = AccountManager.InstanceAccountManager;
			instance.Logout();

			if (instance.Accounts.Count < 1)
			{
				OpenLogin(null);
				settingsWindow.NoAccountAvailable();
			}

			MixpanelHelper.Track("client_logout", null);
		}

		/// <summary>
		/// A login has already created, listed and made current the account of user, so the camera
		/// goes to the current account either way.
		/// </summary>
		internal void ClaimCameraHandler(User user, SydetraAPI.AuthResponse authRes, SydetraCamera camera)
		{
			ExecuteConnectCameraToAccount(null, null, camera);
		}

		/// <summary>
		/// Picks the target account: a new one built from authRes, or the current account when
		/// authRes is null. It then moves the camera's serial onto the target and off every other
		/// account, saves each changed account, and registers the camera with the server. Failure
		/// there logs out through LogoutHandler.
		/// </summary>
		public void ExecuteConnectCameraToAccount(User user, SydetraAPI.AuthResponse authRes, SydetraCamera camera)
		{
			Account account;
			if (authRes != null)
			{
				var instance = AccountManager.InstanceAccountManager;

				// Create a new account and set current to this account
				account = CreateAccount(user, authRes, camera.SerialNumber);
				instance.Accounts.Add(account);

				// Change Current User
				instance.CurrentAccount = account;
	
				// Update UI
				ConnectProgress.IsActive = false;
			}
			else
			{
				account = AccountManager.InstanceAccountManager.CurrentAccount;
			}

			// Give the account the connected camera. Remove it from other accounts
			foreach (Account acc in AccountManager.InstanceAccountManager.Accounts)
			{
				if (!(acc.Equals(account)))
				{
					// Serial lists are comma-separated quoted entries such as "'A1', 'B2'";
					// matching with the quotes keeps serial 12 from matching inside '123'.
					// Example: moving B2 away turns "'A1', 'B2'" into "'A1', ".
					if (acc.CameraSerialNumber.Contains("'"+camera.SerialNumber+"'"))
					{
						log.Debug("Removed cam from account " + acc.Email);
						acc.Camera = null;
						acc.CameraSerialNumber = acc.CameraSerialNumber.Replace("'"+camera.SerialNumber+"'","");
						acc.SaveToDb();
					}
				}
				else
				{
					acc.Camera = camera;
					// Example: a target holding "'A1'" becomes "'A1', 'B2'" after camera B2 is
					// appended.
					acc.CameraSerialNumber += ", '" + camera.SerialNumber+"'";
					acc.SaveToDb();
				}
			}

			// Connect progress start
			ConnectProgress.IsActive = true;

			ShowAndBringToFront();

			// The result callback may come from a non-UI thread, so both outcomes are dispatched;
			// a failed registration logs out the current account.
			ConnectCameraToAccount(account.AccessToken, camera, (success) =>
			{
				// Connect progress stop
				if (success)
				{
					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						ConnectProgress.IsActive = false;

						var userSignupSplash = new UserSignupSplash(AccountManager.InstanceAccountManager);
						userSignupSplash.Show();
					}));
				}
				else
				{
					Application.Current.Dispatcher.Invoke(new Action(LogoutHandler));
				}
			});
		}

		/// <summary>
		/// Reports true only for a non-error response with status 200; any other status, 201
		/// included, reports false.
		/// </summary>
		internal void ConnectCameraToAccount(string accessToken, SydetraCamera camera, Action<bool> connectionResultCallback)
		{
			log.Debug("ConnectCamToAccount: serial="+camera.SerialNumber+", uuid="+camera.Uuid);

			SydetraAPI.AddCameraToAccount(accessToken, camera.SerialNumber, camera.clipVersion, camera.HardwareRevision, res =>
			{
				log.Debug("AddCameraToAccount done: res=" + res + ", status=" + res.StatusCode + ", res.Content=" + res.Content);

				if (res.ResponseStatus != ResponseStatus.Error
					&& res.StatusCode == HttpStatusCode.OK)
				{
					connectionResultCallback(true);
				}
				else
				{
					connectionResultCallback(false);
				}
			});
		}

		/// <summary>
		/// Builds and saves a cloud-storage account from the login data and returns it without
		/// adding it to the Accounts list; the caller does that. A missing avatar becomes an empty
		/// string.
		/// </summary>
		internal Account CreateAccount(User user, SydetraAPI.AuthResponse authRes, String cameraSerial=null)
		{
			var avatar = user.avatar != null ? user.avatar.src : string.Empty;

			if (cameraSerial == null)
			{
				// Without an explicit serial, the user's cameras are joined into the quoted list
				// format. Example: cameras A1 and B2 give "'A1', 'B2'", and a user with no cameras
				// gives "".
				string camSerialList = "";

				// The first flag keeps a separator from being written before the first entry.
				bool first = true;
				foreach (Camera cam in user.camera)
				{
					if (!first)
					{
						camSerialList += ", ";
					}
					camSerialList += "'" + cam.serial_number + "'";
					first = false;
				}

				cameraSerial = camSerialList;
			}

			// Save in database
			var account = new Account(user.uuid, user.full_name, user.email, authRes.accessToken, avatar, cameraSerial, Account.CloudStorage);
			account.SaveToDb();

			return account;
		}

		#endregion


		#region CameraManager events


		/// <summary>
		/// Resets the attach state: the claim window is dropped and the settings window is told.
		/// Removing an ignored camera only closes the multiple-camera alert; otherwise, with no
		/// accounts, the UI returns to the connect-camera prompt.
		/// </summary>
		private void InstanceCameraManager_CamerasWasDetached(object sender, CameraManager.CameraWasDetachedEventArgs e)
		{
			_currentCameraAccount = null;

			if (claimCameraWindow != null)
			{
				claimCameraWindow.Hide();
				claimCameraWindow = null;
			}

			if (settingsWindow != null)
			{
				settingsWindow.DeviceDetached();
			}

			if (e.Camera != null && CameraManager.InstanceCameraManager.IsCameraIgnored(e.Camera))
			{
				CloseMultiCameraAlertWindow();
			}
			else if (!AccountManager.InstanceAccountManager.HasAccounts())
			{
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					HideDetailWindow();
					CloseRetryAlertWindow();
					OpenConnectCamera();
				}));
			}

			// Runs after both branches, so any spinner left over from the early notice stops.
			ConnectProgress.IsActive = false;
		}

		/// <summary>
		/// The field is cleared even when it was already null, so the next ignore event builds a
		/// new alert.
		/// </summary>
		private void CloseMultiCameraAlertWindow()
		{
			if (multiCameraAlertWindow != null)
			{
				multiCameraAlertWindow.Close();
			}
			multiCameraAlertWindow = null;
		}
		#endregion


		#region Unload window and trayicon

		/// <summary>
		/// Stops the updater, removes the tray icon and detaches every handler when the window
		/// leaves the visual tree.
		/// </summary>
		private void Window_OnUnloaded(object sender, RoutedEventArgs e)
		{
			DeinitializeAutoUpdater();
			RemoveTrayIcon();
			RemoveEventHandlers();
		}

		#endregion


		#region Activated windows
		/// <summary>
		/// Re-places the window each time it is activated, so a taskbar that moved in the meantime
		/// is taken into account.
		/// </summary>
		private void Window_OnActivated(object sender, EventArgs e)
		{
			SetWindowPosition();
		}
		#endregion


		#region Tray icon
		public void InsertTrayIcon()
		{
			_iconIsVisible = true;
			SystrayIcon.CreateTaskbarIcon();
		}

		/// <summary>
		/// Also called from Application_OnExit, where SystrayIcon is checked for null before
		/// removal.
		/// </summary>
		public void RemoveTrayIcon()
		{
			_iconIsVisible = false;
			if (SystrayIcon != null)
			{
				SystrayIcon.RemoveTaskbarIcon();
			}
		}
		#endregion


		#region Left mouse up on tray icon

		/// <summary>
		/// Toggles or opens the UI depending on state: hide a visible window that has been opened;
		/// show it when accounts exist; otherwise prompt for a camera or open login. Minimized
		/// settings and retry windows are restored afterwards, and each account is told the current
		/// visibility.
		/// </summary>
		private void OnTrayLeftMouseUp(object sender, RoutedEventArgs e)
		{
			try
			{
				// If the user have opened the window already
				// behave as a toggle
				if (Visibility.Equals(Visibility.Visible) && HasWindowBeenOpened)
				{
					Hide();
				}

				// If an user is set
				else if (AccountManager.InstanceAccountManager.HasAccounts())
				{
					// ShowAndBringToFront is queued, so the visibility passed to the accounts
					// below is still the value from before this click.
					System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
						{
							ShowAndBringToFront();
						}));
				}
				// If no user is set and no camera connected
				else if (!AccountManager.InstanceAccountManager.HasAccounts() && !CameraManager.InstanceCameraManager.IsCameraAttached)
				{
					// "No camera connected"
					OpenConnectCamera();
				}

				// If no user is set, but camera is connected
				else if (!AccountManager.InstanceAccountManager.HasAccounts() && CameraManager.InstanceCameraManager.IsCameraAttached)
				{
					// "Connect this computer" -> "Login screen"
					if (settingsWindow == null || !settingsWindow.IsLoaded)
						OpenLogin(null);
					else if (settingsWindow != null && settingsWindow.IsLoaded)
					{
						settingsWindow.Show();
						settingsWindow.Activate();
					}
				}


				if (settingsWindow != null &&
					settingsWindow.IsLoaded &&
					settingsWindow.WindowState == WindowState.Minimized)
				{
					settingsWindow.WindowState = WindowState.Normal;
					settingsWindow.Activate();
				}

				if (retryAlertWindow != null &&
					retryAlertWindow.IsLoaded &&
					retryAlertWindow.WindowState == WindowState.Minimized)
				{
					retryAlertWindow.WindowState = WindowState.Normal;
					retryAlertWindow.Activate();
				}


				// Runs after every branch, so in the hide branch the accounts receive Hidden.
				foreach (var account in AccountManager.InstanceAccountManager.Accounts)
				{
					account.TrayWindowVisibilityChanged(Visibility);
				}
			}
			catch (Exception)
			{
				// All exceptions in this handler are logged without their details and never reach
				// the caller.
				log.Error("TrayWindow: Exception in OnTrayLeftMouseUp.");
			}
		}

		/// <summary>
		/// Marks the window as opened, which OnTrayLeftMouseUp and the transfer-progress handler
		/// both test. It also makes the window topmost and restores any minimized alert and
		/// settings windows.
		/// </summary>
		public void ShowAndBringToFront()
		{
			HasWindowBeenOpened = true;

			Topmost = true;
			Show();
			Activate();

			RestoreMinimizedWindows();
		}


		/// <summary>
		/// Run whenever the settings window is activated, so that alerts which are visible get
		/// activated again after it instead of staying hidden behind it.
		/// </summary>
		private void RestoreOpenAlertWindows()
		{
			if (connectCameraAlertWindow != null && connectCameraAlertWindow.IsVisible)
			{
				connectCameraAlertWindow.Activate();
			}

			if (multiCameraAlertWindow != null && multiCameraAlertWindow.IsVisible)
			{
				multiCameraAlertWindow.Activate();
			}

			if (retryAlertWindow != null && retryAlertWindow.IsVisible)
			{
				retryAlertWindow.Activate();
			}
		}

		/// <summary>
		/// Restores this window and the visible connect, multi-camera and settings windows; the
		/// retry window is restored in OnTrayLeftMouseUp instead.
		/// </summary>
		public void RestoreMinimizedWindows()
		{
			if (IsVisible && WindowState == WindowState.Minimized)
			{
				WindowState = WindowState.Normal;
			}

			if (connectCameraAlertWindow != null && connectCameraAlertWindow.IsLoaded && connectCameraAlertWindow.IsVisible)
			{
				connectCameraAlertWindow.WindowState = WindowState.Normal;
				connectCameraAlertWindow.Activate();
			}

			if (multiCameraAlertWindow != null && multiCameraAlertWindow.IsLoaded && multiCameraAlertWindow.IsVisible)
			{
				multiCameraAlertWindow.WindowState = WindowState.Normal;
				multiCameraAlertWindow.Activate();
			}

			if (settingsWindow != null && settingsWindow.IsLoaded && settingsWindow.IsVisible)
			{
				if (settingsWindow.WindowState == WindowState.Minimized)
				{
					settingsWindow.WindowState = WindowState.Normal;
					settingsWindow.Activate();
				}
			}
		}
		#endregion


		#region Open Connect Camera/Settings
		public void OpenConnectCamera()
		{
			// Once the application has recorded an unhandled exception, the connect prompt is no
			// longer shown.
			if (!((App)Application.Current).CaughtUnhandledException)
			{
				log.Debug("Displaying ConnectCamera Window");
				if (connectCameraAlertWindow == null || !connectCameraAlertWindow.IsLoaded)
				{
					connectCameraAlertWindow = UserAlertWindow.Show(new UserAlertWindow.UserAlertWindowSettings(this, UserAlertWindow.UserAlertType.ConnectCamera));
					connectCameraAlertWindow.Activate();
				}
				else
				{
					connectCameraAlertWindow.Show();
					connectCameraAlertWindow.Activate();
				}
			}
		}

		/// <summary>
		/// Closes the prompt but keeps the field, so OpenConnectCamera decides from IsLoaded
		/// whether to build a new one.
		/// </summary>
		private void HideConnectCamera()
		{
			if (connectCameraAlertWindow != null)
			{
				connectCameraAlertWindow.Close();
			}
		}


		/// <summary>
		/// Reuses a loaded settings window, un-minimizing it if needed, and switches it to the
		/// settings view. A new window's Activated handler re-activates open alerts; unlike
		/// OpenLogin, no owner is set.
		/// </summary>
		private void OpenSettings()
		{
			log.Debug("Displaying Settings Window");

			if (settingsWindow == null || !settingsWindow.IsLoaded)
			{
				settingsWindow = new SettingsWindow(OnDetailWindowClosed);
				settingsWindow.trayWindow = this;
				settingsWindow.Activated += (sender, e) =>
				{
					RestoreOpenAlertWindows();
				};
			}
			else if (settingsWindow.WindowState == WindowState.Minimized)
			{
				settingsWindow.WindowState = WindowState.Normal;
			}

			settingsWindow.ShowSettingsControl();
			settingsWindow.Show();
			settingsWindow.ShowAccountConnectedToAttachedCamera();
		}

		/// <summary>
		/// Reuses or creates the settings window, owned by this tray window, switches it to the
		/// login view, shows it and activates it.
		/// </summary>
		private void OpenLogin(Account account)
		{
			log.Debug("Displaying Login Window");
			if (settingsWindow == null || !settingsWindow.IsLoaded)
			{
				settingsWindow = new SettingsWindow(OnDetailWindowClosed);
				settingsWindow.trayWindow = this;
				settingsWindow.Owner = this;
				settingsWindow.Activated += (sender, e) =>
				{
					RestoreOpenAlertWindows();
				};
			}


			settingsWindow.ShowLoginControl("");
			settingsWindow.Show();
			settingsWindow.Activate();
			MixpanelHelper.Track("client_setup_open_login", null);
		}


		/// <summary>
		/// Hide keeps the settings window loaded, so OpenSettings and OpenLogin reuse it rather
		/// than building a new one.
		/// </summary>
		private void HideDetailWindow()
		{
			if (settingsWindow != null)
			{
				settingsWindow.Hide();
			}
		}

		#endregion


		#region UserControls events
		/// <summary>
		/// Passed to each SettingsWindow; closing it while no account exists goes through the
		/// private Close, so the tray window really closes instead of hiding.
		/// </summary>
		private void OnDetailWindowClosed()
		{
			if (!AccountManager.InstanceAccountManager.HasAccounts())
			{
				Close();
			}
		}

		/// <summary>
		/// Places the window in the primary screen's corner next to the taskbar, TRAY_PADDING away
		/// from the edges. Example: a bottom taskbar 40 high on a 1920 by 1080 screen with a 300 by
		/// 400 window gives Top 1080-40-400-20 = 620 and Left 1920-300-20 = 1600. An edge outside
		/// the four cases leaves the position unchanged.
		/// </summary>
		public void SetWindowPosition()
		{
			var taskbarEdge = TaskBar.GetTaskBarEdge();
			var trayDimensions = TaskBar.GetTaskBarSize();
			var primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
			var primaryScreenHeight = SystemParameters.PrimaryScreenHeight;

			switch (taskbarEdge)
			{
				case TaskBar.TaskBarEdge.Bottom:
					Top = primaryScreenHeight - trayDimensions.Height - ActualHeight - TRAY_PADDING;
					Left = primaryScreenWidth - ActualWidth - TRAY_PADDING;
					break;
				case TaskBar.TaskBarEdge.Left:
					Top = primaryScreenHeight - ActualHeight - TRAY_PADDING;
					Left = trayDimensions.Width + TRAY_PADDING;
					break;
				case TaskBar.TaskBarEdge.Right:
					Top = primaryScreenHeight - ActualHeight - TRAY_PADDING;
					Left = primaryScreenWidth - trayDimensions.Width - ActualWidth - TRAY_PADDING;
					break;
				case TaskBar.TaskBarEdge.Top:
					Top = trayDimensions.Height + TRAY_PADDING;
					Left = primaryScreenWidth - ActualWidth - TRAY_PADDING;
					break;
			}
		}
		#endregion


		#region Key events
		internal void TrayWindow_OnKeyPressed(object sender, KeyEventArgs e)
		{
			if (e.Key.Equals(Key.Escape))
			{
				OnEscapeKeyPressed();
			}
		}

		/// <summary>
		/// Virtual, so a derived window can replace hiding with another reaction to Escape.
		/// </summary>
		internal virtual void OnEscapeKeyPressed()
		{
			Hide();
		}

		private void OnQuitButtonClick(object sender, RoutedEventArgs e)
		{
			ExitGracefully();
		}

		private void OnSettingsButtonClick(object sender, RoutedEventArgs e)
		{
			OpenSettings();
			MixpanelHelper.Track("client_open_settings", null);
		}
		#endregion


		#region Cleanup
		/// <summary>
		/// Called from both Window_OnUnloaded and CleanupResources. All removals share one try
		/// block, so an exception stops the remaining removals and is only logged at debug level.
		/// </summary>
		private void RemoveEventHandlers()
		{
			try
			{

				if (AccountManager.InstanceAccountManager != null)
				{
					AccountManager.InstanceAccountManager.OnUserSignupCompleted -= AccountManager_OnUserSignupCompleted;
				}
				SydetraAPI.SydetraAuthenticationError -= SydetraAPI_SydetraAuthenticationError;
				AccountManager.InstanceAccountManager.OnUserLogout -= InstanceAccountManager_OnUserLogout;
				AccountManager.InstanceAccountManager.OnUserTransferProgressChanged -= InstanceAccountManager_OnUserTransferProgressChanged;

				Application.Current.Exit -= Application_OnExit;

				CameraManager.InstanceCameraManager.Error -= InstanceCameraManager_CameraError;
				CameraManager.InstanceCameraManager.CamerasWasIgnored -= InstanceManager_CamerasWasIgnored;
				CameraManager.InstanceCameraManager.CameraEarlyNotice -= InstanceCameraManager_CameraEarlyNotice;
				CameraManager.InstanceCameraManager.CamerasWasAttached -= InstanceCameraManager_CamerasWasAttached;
				CameraManager.InstanceCameraManager.CamerasWasDetached -= InstanceCameraManager_CamerasWasDetached;

				// The camera manager is disposed here, after its handlers are removed and before
				// the WPF handlers are detached.
				CameraManager.InstanceCameraManager.Dispose();

				// WPF
				PreviewKeyDown -= TrayWindow_OnKeyPressed;
				SizeChanged -= TrayWindow_OnSizeChanged;
				SourceInitialized -= TrayWindow_SourceInitialized;
			}
			catch (Exception ex)
			{
				log.Debug(ex.Message);
			}
		}

		private void AccountManager_OnUserSignupCompleted(object sender, EventArgs e)
		{
			var userSignupSplash = new UserSignupSplash(AccountManager.InstanceAccountManager);
			userSignupSplash.Show();
		}

		/// <summary>
		/// Opens the tray window the first time an upload starts, if the user has never opened it;
		/// the handler unsubscribes itself, so this happens at most once per run.
		/// </summary>
		private void InstanceAccountManager_OnUserTransferProgressChanged(object sender, AccountManager.AccountTransferProgressChanged e)
		{
			// Open the window the first time uploading shows
			if (!HasWindowBeenOpened
				&& e.StateChanged == AccountManager.AccountTransferStateType.Uploading)
			{
				AccountManager.InstanceAccountManager.OnUserTransferProgressChanged -= InstanceAccountManager_OnUserTransferProgressChanged;
				Application.Current.Dispatcher.Invoke(new Action(ShowAndBringToFront));
			}
		}

		private void InstanceAccountManager_OnUserLogout(object sender, EventArgs e)
		{
			AccountManager.InstanceAccountManager.HasAccounts();
		}
		#endregion


		#region Commands
		/// <summary>
		/// Stops and drops the running updater, then builds a new one with InitializeAutoUpdater.
		/// </summary>
		private void ForceCheckForUpdatesCommand_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (_autoupdater != null)
			{
				_autoupdater.StopLoop();
				_autoupdater = null;
			}
			// A new loop checks at once.
			InitializeAutoUpdater();
		}

		private void ExitGracefullyCommand_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ExitGracefully();
		}

		/// <summary>
		/// Lets the commands run in every state.
		/// </summary>
		private void CanExecuteAlwaysTrue(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		#endregion


		#region Exit methods
		/// <summary>
		/// Any failure while removing the icon during application exit is swallowed so that it
		/// cannot interrupt shutdown.
		/// </summary>
		private void Application_OnExit(object sender, ExitEventArgs e)
		{
			try
			{
				RemoveTrayIcon();
			}
			catch (Exception)
			{
				// Supress
			}
		}

		/// <summary>
		/// Releases the updater, handlers and account manager before asking the application to shut
		/// down.
		/// </summary>
		private void ExitGracefully()
		{
			CleanupResources();
			Application.Current.Shutdown();
		}

		/// <summary>
		/// The account manager is disposed last, after the handlers that reference it have been
		/// removed.
		/// </summary>
		private void CleanupResources()
		{
			if (_autoupdater != null)
			{
				DeinitializeAutoUpdater();
			}

			RemoveEventHandlers();

			if (AccountManager.InstanceAccountManager != null)
			{
				AccountManager.InstanceAccountManager.Dispose();
			}
		}

		/// <summary>
		/// Hides Window.Close with new, so only calls made through a TrayWindow reference set the
		/// flag; a call through a Window reference reaches base Close and TrayWindow_OnClosing
		/// cancels it.
		/// </summary>
		private new void Close()
		{
			_exitApplication = true;
			base.Close();
		}

		/// <summary>
		/// Unless _exitApplication is set, closing is cancelled and the window is only hidden. The
		/// balloon hint appears once, guarded by a flag written to the key-value store.
		/// </summary>
		private void TrayWindow_OnClosing(object sender, CancelEventArgs e)
		{
			if (!_exitApplication)
			{
				e.Cancel = true;
				Hide();

				if (KeyValueStore.InstanceKeyValueStore.GetVariable("TRAY_CLOSED_FEEDBACK_SHOWN") == null)
				{
					SystrayIcon.ShowBalloonTip("Lifelog Uploader is still working", "To see the tray window again, click on this icon", BalloonIcon.None);
					KeyValueStore.InstanceKeyValueStore.SetVariable("TRAY_CLOSED_FEEDBACK_SHOWN", "true");
				}
			}
		}
		#endregion

		/// <summary>
		/// Acts on the current account only; with no current account, the click does nothing.
		/// </summary>
		private void PauseResume_OnClick(object sender, EventArgs e)
		{
			var account = AccountManager.InstanceAccountManager.CurrentAccount;

			if (account != null)
			{
				account.UserUploadController.PauseCloudStorageUpload();
			}
		}
	}
}
