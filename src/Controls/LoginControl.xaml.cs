/*
 * Runs the login form of the settings window: it checks the typed email and password, rejects an
 * email that is already signed in, then hands the credentials to a BackgroundWorker whose DoWork
 * calls the API's Authorize and, on success, GetUser with the returned access token. Those
 * callbacks may run off the UI thread, so failures go through ShowError, which moves itself onto
 * the dispatcher, and the success path runs inside Dispatcher.Invoke before passing the user and
 * auth data to the settings window. A password-reset request follows a similar path. Each
 * operation first disables the buttons, and ShowError or the login success path enables them
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Framework;
using SeldeRo.Helpers;
using SeldeRo.Managers;
using SeldeRo.Windows;
using NLog;
using RestSharp;

namespace SeldeRo.Controls
{	public partial class LoginControl : BaseUserControl, INotifyPropertyChanged
	{	// Get the current logger for logging
		private static Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Carries the email and password into the worker as the RunWorkerAsync argument, where
		/// DoWork unpacks it.
		/// </summary>
		class LoginCredentials {
			internal string email;
			internal string password;
		}

		/// <summary>
		/// The only worker for login requests; a second run while it is busy is prevented because
		/// the login button is disabled until ShowError or a successful login enables it again.
		/// </summary>
		private readonly BackgroundWorker AuthorizationBackgroundWorker = new BackgroundWorker();
		private AccountManager accountManager;
		private SettingsWindow settingsWindow;

		private string _errorMessage;
		/// <summary>
		/// Bound from XAML through the DataContext set in the constructor; the setter raises
		/// PropertyChanged with "ErrorMessage" filled in by CallerMemberName.
		/// </summary>
		public string ErrorMessage
		{	get
			{	return this._errorMessage;
			}
			set
			{	this._errorMessage = value;
				NotifyPropertyChanged();
			}
		}

		private bool _isLoading = false;
		public bool IsLoading
		{	get
			{	return this._isLoading;
			}
			set
			{	this._isLoading = value;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Setting DataContext to this makes the bindings to ErrorMessage and IsLoading resolve;
		/// the worker handlers are attached here once, for the lifetime of the control.
		/// </summary>
		public LoginControl(AccountManager accountManager, SettingsWindow settingsWindow)
			: base("Login")
		{	this.InitializeComponent();
			this.DataContext = this;
			this.ErrorBox.DataContext = this;
			this.settingsWindow = settingsWindow;
			this.accountManager = accountManager;

			AuthorizationBackgroundWorker.DoWork += AuthorizationBackgroundWorker_DoWork;
			AuthorizationBackgroundWorker.RunWorkerCompleted += AuthorizationBackgroundWorker_RunWorkerCompleted;
		}

		internal override void OnActivate()
		{	base.OnActivate();

			this.SetInputFocus();
		}

		/// <summary>
		/// An email that is already filled in, for example by PresetEmail, sends focus straight to
		/// the password box.
		/// </summary>
		private void SetInputFocus()
		{	if(!string.IsNullOrEmpty(this.EmailField.Text))
			{	this.PasswordField.Focus();
			}
			else
			{	this.EmailField.Focus();
			}
		}

		/// <summary>
		/// A non-empty email is filled in and locked so it cannot be edited; null or empty leaves
		/// the field as it is, and focus is updated in either case.
		/// </summary>
		public void PresetEmail(string email)
		{	if(!string.IsNullOrEmpty(email))
			{	this.EmailField.Text = email;
				this.EmailField.IsEnabled = false;
			}
			this.SetInputFocus();
		}

		/// <summary>
		/// Shows either the normal text or the flash text: FlashMessage("") gives Text opacity 1
		/// and FlashText opacity 0, while FlashMessage("Hi") gives the reverse.
		/// </summary>
		public void FlashMessage(string flashMessage)
		{	bool isEmpty = string.IsNullOrEmpty(flashMessage);
			this.Text.Opacity = isEmpty ? 1 : 0;
			this.FlashText.Opacity = isEmpty ? 0 : 1;
			this.FlashText.Text = flashMessage;
		}

		public override void OnDefaultButtonPressed()
		{	// Enter does what the login button does, and nothing while a login is running.
			if(this.LoginButton.IsEnabled)
			{	this.PerformLogin();
			}
		}

        /// <summary>
        /// Left empty because the outcome is handled inside the API callbacks started by
        /// AuthorizeUser.
        /// </summary>
        private void AuthorizationBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {

        }

        /// <summary>
        /// Runs on a worker thread, so nothing started from here may touch controls directly; that
        /// is why AuthorizeUser uses ShowError and Dispatcher.Invoke.
        /// </summary>
        private void AuthorizationBackgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
            this.AuthorizeUser(e.Argument as LoginCredentials);
        }

        #region Click Events
        private void LoginButton_OnClick(object sender, RoutedEventArgs e)
		{	this.PerformLogin();
		}

		private void CreateButton_OnClick(object sender, RoutedEventArgs e)
		{	this.settingsWindow.ShowCreateAccountControl();
		}
		#endregion /* Click Events */

		#region Core Operations
		/// <summary>
		/// The buttons are disabled before validation, and every early return goes through
		/// ShowError, which enables them again.
		/// </summary>
		private void PerformLogin()
		{	this.DisableForm();
			this.FlashMessage("");
			this.HideError();

			string email = this.EmailField.Text;
			string password = this.PasswordField.Password;

			if(string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
			{	this.ShowError("Please enter an email and a password.");
				return;
			}

			if(AccountManager.InstanceAccountManager.Accounts.Any(acc => email == acc.Email)) {
                this.ShowError("Account with this email is already logged in.");
                return;
            }

			this.IsLoading = true;
			AuthorizationBackgroundWorker.RunWorkerAsync(new LoginCredentials {
				email = this.EmailField.Text,
				password = this.PasswordField.Password
			});
		}

		private void AuthorizeUser(LoginCredentials credentials) {
            // A null response is treated as having no network connection.
            SydetraAPI.Authorize(credentials.email, credentials.password, (IRestResponse<SydetraAPI.AuthResponse> authRes) => {
                if(authRes == null)
                {
                    this.ShowError("Cannot login while in offline mode. Please connect your computer to Internet, and try again.");
                    return;
                }

                // Success needs both a transport without error and HTTP 200; any other result is
                // reported as wrong credentials.
                if(authRes.ResponseStatus != ResponseStatus.Error && authRes.StatusCode == HttpStatusCode.OK)
                {
                    // Logs the token metadata but leaves the access token out of the URL.
                    log.Debug("https://login.example?access_token=[hidden]" +
                                                            "&token_type=" + authRes.Data.tokenType +
                                                                "&state=" + authRes.Data.state +
                                                            "&expires_in=" + authRes.Data.expiresIn +
                                                                "&scope=" + authRes.Data.scope);

                    // The second request uses the access token from the first to fetch the
                    // account.
                    SydetraAPI.GetUser(authRes.Data.accessToken, (IRestResponse<User> userRes) =>
                    {
                        if(userRes == null)
                        {
                            this.ShowError("Failed to fetch account information. Please try again");
                            return;
                        }

                        bool userResCheck = (userRes.ResponseStatus != ResponseStatus.Error && userRes.StatusCode == HttpStatusCode.OK);
                        if (userResCheck) {
                            // Control changes and window calls must run on the UI thread; the
                            // settings window is closed first and then given the user and auth
                            // data.
                            Application.Current.Dispatcher.Invoke(() => {
                                this.ResetForm();
                                this.CheckPasswordWatermark();

                                this.settingsWindow.ShowSettingsControl();
                                this.ForgotButton.IsEnabled = true;
                                this.LoginButton.IsEnabled = true;
                                this.IsLoading = false;

                                settingsWindow.Close();
                                settingsWindow.LoginComplete(userRes.Data, authRes.Data);
                            });
                        }
                        else
                        {
                            ShowError("Failed to fetch account information. Please try again. HTTP:" + userRes.StatusCode.ToString());
                        }

                        // Tracked after either outcome of a non-null user response; a null
                        // response returns before this point and is not tracked.
                        MixpanelHelper.Track("client_setup_login_attempt", new Dictionary<string, object>{
                            { "success", userResCheck }
                        });
                    });
                }
                else
                {
                    this.ShowError("Email or password incorrect. Please try again");
                }
            });
        }

		#endregion


		#region Form Display/Errors
		public void ResetForm()
		{	this.ClearForm();
			this.EnableForm();
		}

        private void ClearForm()
		{	this.EmailField.Text = "";
			this.PasswordField.Password = "";
		}

		private void DisableForm()
		{	this.ForgotButton.IsEnabled = false;
			this.LoginButton.IsEnabled = false;
		}

		private void EnableForm()
		{	this.ForgotButton.IsEnabled = true;
			this.LoginButton.IsEnabled = true;
		}

		/// <summary>
		/// Ends every failed operation and also shows the reset-success notice. It clears IsLoading
		/// and enables both buttons; from another thread it calls itself through Invoke with
		/// underInvoke true, which skips the access check.
		/// </summary>
		private void ShowError(string error, bool underInvoke = false)
		{	if (underInvoke || Application.Current.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                this.ErrorBox.Opacity = 1;
                this.ErrorMessage = error;
                this.IsLoading = false;

                this.LoginButton.IsEnabled = true;
			    this.ForgotButton.IsEnabled = true;
			} else {
                Application.Current.Dispatcher.Invoke(() => {
                    ShowError(error, true);
                });
            }
		}

		private void HideError()
		{	this.ErrorBox.Opacity = 0;
            this.ErrorMessage = "";
        }

        private void WatermarkPasswordGotFocus(object sender, RoutedEventArgs e)
		{	this.PasswordField.Focus();
			this.PasswordGotFocus(sender, e);
		}

		private void PasswordLostFocus(object sender, RoutedEventArgs e)
		{	CheckPasswordWatermark();
		}

		/// <summary>
		/// The watermark shows only while the password is empty, and the password box shows only
		/// while it has text.
		/// </summary>
		private void CheckPasswordWatermark()
		{	bool isEmpty = string.IsNullOrEmpty(this.PasswordField.Password);
			this.PasswordWatermark.Opacity = isEmpty ? 100 : 0;
			this.PasswordField.Opacity = isEmpty ? 0 : 100;
		}

		private void PasswordGotFocus(object sender, RoutedEventArgs e)
		{	this.PasswordWatermark.Opacity = 0;
			this.PasswordField.Opacity = 100;
		}

		//  Forgot
		private void ForgotButton_OnClick(object sender, RoutedEventArgs e)
		{	this.FlashMessage("");
			this.HideError();
			this.LoginButton.IsEnabled = false;
			this.ForgotButton.IsEnabled = false;
			this.IsLoading = true;

			// Validation happens after the buttons are disabled; ShowError enables them again.
			if(string.IsNullOrEmpty(this.EmailField.Text))
			{	this.ShowError("Enter your email in the email field.");
				return;
			}
			SydetraAPI.ResetPassword(this.EmailField.Text, (IRestResponse<APIError> res) =>
			{	Application.Current.Dispatcher.Invoke(() =>
				{	bool success = (res.StatusCode == HttpStatusCode.OK || res.StatusCode == HttpStatusCode.NoContent);
					string error = "";
					if(success)
					{	ShowError("Instructions for resetting your password has been sent to your email.");
                    }
                    else
                    {	
                        // Null content is reported as a network error; otherwise the server's
                        // content is shown with double quotes removed.
                        error = res.Content == null ? "Network error, try again later." : res.Content.Replace("\"", "");
						ShowError(error);
					}

					MixpanelHelper.Track("client_request_forgotten_password", new Dictionary<string, object> {
						{ "success", success },
						{ "error", error }
					});
                });
            });
        }
		#endregion

		#region Property Changed
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName supplies the calling property's name, so the setters pass no argument.
		/// </summary>
		internal void NotifyPropertyChanged([CallerMemberName] string prop = "")
		{	if(PropertyChanged != null)
			{	PropertyChanged(this, new PropertyChangedEventArgs(prop));
			}
		}
		#endregion
	}
}
