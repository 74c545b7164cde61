/*
 * Collects sign-up details from a form, checks them locally, creates an account through SydetraAPI
 * and then logs the new user in. PerformSignup builds SignUpData from the fields, runs
 * IsValidSignupData and sends the request. SignUpCallback then chains Authorize and GetUser, and
 * FinishSignup hands the user and token to the settings window on the UI thread. Validation and
 * request failures go to ShowError, which moves itself onto the dispatcher, picks a message, flags
 * fields and re-enables the Create button. The error flags, IsLoading and ErrorMessage are the
 * state the control exposes, with itself as DataContext.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Windows;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Framework;
using SeldeRo.Managers;
using SeldeRo.Objects;

namespace SeldeRo.Controls
{
    /// <summary>
    /// Interaction logic for CreateAccountControl.xaml
    /// </summary>

    public partial class CreateAccountControl : BaseUserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true once a valid request is sent, and cleared by ShowError or FinishSignup. It
        /// is false by default.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register("IsLoading", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set
            {
                SetValue(IsLoadingProperty, value);
            }
        }

        /// <summary>
        /// Like the other Is...Error flags below, this defaults to false. IsValidSignupData raises
        /// at most one flag per attempt, ShowError may raise several from a server reply, and
        /// ResetErrors clears all of them.
        /// </summary>
        public static readonly DependencyProperty IsFullNameErrorProperty = DependencyProperty.Register("IsFullNameError", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsFullNameError
        {
            get { return (bool)GetValue(IsFullNameErrorProperty); }
            set
            {
                SetValue(IsFullNameErrorProperty, value);
            }
        }

        public static readonly DependencyProperty IsPasswordErrorProperty = DependencyProperty.Register("IsPasswordError", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsPasswordError
        {
            get { return (bool)GetValue(IsPasswordErrorProperty); }
            set
            {
                SetValue(IsPasswordErrorProperty, value);
            }
        }

        public static readonly DependencyProperty IsEmailErrorProperty = DependencyProperty.Register("IsEmailError", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsEmailError
        {
            get { return (bool)GetValue(IsEmailErrorProperty); }
            set
            {
                SetValue(IsEmailErrorProperty, value);
            }
        }

        public static readonly DependencyProperty IsGenderErrorProperty = DependencyProperty.Register("IsGenderError", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsGenderError
        {
            get { return (bool)GetValue(IsGenderErrorProperty); }
            set
            {
                SetValue(IsGenderErrorProperty, value);
            }
        }

        public static readonly DependencyProperty IsBornErrorProperty = DependencyProperty.Register("IsBornError", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsBornError
        {
            get { return (bool)GetValue(IsBornErrorProperty); }
            set
            {
                SetValue(IsBornErrorProperty, value);
            }
        }

        public static readonly DependencyProperty IsCountryErrorProperty = DependencyProperty.Register("IsCountryError", typeof(bool), typeof(CreateAccountControl), new PropertyMetadata(false));
        public bool IsCountryError
        {
            get { return (bool)GetValue(IsCountryErrorProperty); }
            set
            {
                SetValue(IsCountryErrorProperty, value);
            }
        }

        public AccountManager accountManager { get; set; }

        /// <summary>
        /// Exposes the static lists of the model types as instance properties, so they can be
        /// reached through DataContext.
        /// </summary>
        public List<Gender> GenderList
        {
            get { return Gender.GenderList; }
        }

        public List<Country> CountryList
        {
            get { return Country.CountryList; }
        }

        public List<Born> YearList
        {
            get { return Born.YearList; }
        }

        private SettingsWindow settingsWindow;

        private string _errorMessage;
        /// <summary>
        /// Raises PropertyChanged with the name ErrorMessage, supplied by CallerMemberName. The
        /// error flags use dependency properties instead.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;
                NotifyPropertyChanged();
            }
        }

        public CreateAccountControl(AccountManager accountManager, SettingsWindow settingsWindow)
            : base("Create")
        {
            InitializeComponent();

            this.settingsWindow = settingsWindow;

            this.accountManager = accountManager;

            // Bindings resolve against this control's own properties.
            DataContext = this;

            // Needs the combo boxes that InitializeComponent creates.
            SetDefaultComboBoxValues();
        }

        internal override void OnActivate()
        {
            base.OnActivate();

            // Each activation starts from a blank form with default selections and no errors.
            ResetForm();
        }

        private void ResetForm()
        {
            FullNameTextBox.Text = string.Empty;
            EmailTextBox.Text = string.Empty;
            PasswordTextBox.Password = string.Empty;
            SecondEmailTextBox.Text = string.Empty;

            // BornComboBox is not reset here, so an earlier year selection stays.
            SetDefaultComboBoxValues();
            ResetErrors();
            FullNameTextBox.Focus();
        }

        private void SetDefaultComboBoxValues()
        {
            // Picks the second entry of GenderList by position, not by value.
            GenderComboBox.SelectedIndex = 1;
            CountryComboBox.SelectedItem = Country.CurrentCountry;
        }

        private void ResetErrors()
        {
            IsEmailError = false;
            IsFullNameError = false;
            IsPasswordError = false;
            IsGenderError = false;
            IsBornError = false;
            IsCountryError = false;
            HideError();
        }

        public override void OnDefaultButtonPressed()
        {
            // Same path as clicking Create.
            PerformSignup();
        }

        private void CreateButton_MouseUp(object sender, RoutedEventArgs routedEventArgs)
        {
            PerformSignup();
        }

        private void PerformSignup()
        {
            // Disabled up front. ShowError re-enables it, including when local validation fails,
            // and FinishSignup re-enables it on success.
            CreateButton.IsEnabled = false;
            var signupData = new SydetraAPI.SignUpData();
            signupData.FullName = FullNameTextBox.Text;
            signupData.Email = EmailTextBox.Text;
            signupData.Password = PasswordTextBox.Password;
            
            try
            {
                // If nothing is selected, the cast or the property read throws and the catch
                // supplies a fallback. The gender and country fallbacks pass validation.
                signupData.Gender = ((Gender)GenderComboBox.SelectedItem).Initial;
            }
            catch (Exception)
            {
                signupData.Gender = "O";
            }

            try
            {
                signupData.Born = ((Born)BornComboBox.SelectedItem).Year;
            }
            catch (Exception)
            {
                // "0" is shorter than four characters, so an empty year selection is rejected by
                // IsValidSignupData with the year message.
                signupData.Born = "0";
            }


            try
            {
                signupData.Country = ((Country)CountryComboBox.SelectedItem).Code;
            }
            catch (Exception)
            {
                signupData.Country = "US";
            }

            // On failure, validation has already shown its error and re-enabled the button.
            if (!IsValidSignupData(signupData, SecondEmailTextBox.Text)) return;
            IsLoading = true;
            // Hides any error box before the request goes out.
            ResetErrors();

            // The callback captures signupData, so the same email and password are used to log in
            // once the account exists.
            SydetraAPI.SignUp(signupData, x => SignUpCallback(x, signupData));
        }

        private void SignUpCallback(RestSharp.IRestResponse<SydetraAPI.SignupError> signupRes, SydetraAPI.SignUpData signupData)
        {
            // A null response gets the connectivity message and returns before the tracking call
            // below.
            if (signupRes == null)
            {
                ShowError("Could not create a new account for you right now, there's something wrong. Please make sure your computer is connected to Internet, and we will check that our service is OK as well.");
                return;
            }


            // Success needs both a non-Error transport status and HTTP 201 Created. A 200 reply,
            // for example, counts as failure.
            var actionSuccessful = signupRes.ResponseStatus != RestSharp.ResponseStatus.Error &&
                                   signupRes.StatusCode == System.Net.HttpStatusCode.Created;

            if (actionSuccessful)
            {
                // Logs in with the credentials just submitted, then fetches the user with the
                // returned access token. Both replies must succeed before FinishSignup runs.
                SydetraAPI.Authorize(signupData.Email, signupData.Password, authRes =>
                {
                    if (authRes != null && authRes.ResponseStatus != RestSharp.ResponseStatus.Error &&
                        authRes.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        SydetraAPI.GetUser(authRes.Data.accessToken, userRes =>
                        {
                            if (userRes.ResponseStatus != RestSharp.ResponseStatus.Error &&
                                userRes.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                FinishSignup(userRes, authRes);
                            }
                            else
                            {
                                ShowError("Account was created successfully, but login failed. Please try again later.");
                            }
                        });
                    }
                    else
                    {
                        // ShowError marshals to the UI thread itself, and enables the button again.
                        ShowError("Account was created successfully, but login failed. Please try again later.");
                    }
                });
            }
            else
            {
                // If the reply has no Data, reading errors throws and the catch falls back to the
                // plain message. If errors is null or empty, ShowError also uses the plain
                // message.
                try
                {
                    ShowError("Unable to create a new account right now. Please try again later.", signupRes.Data.errors);
                }
                catch (Exception)
                {
                    ShowError("Unable to create a new account right now. Please try again later.");
                }
            }

            // Runs after both the success and the failure branches. The error value is null when
            // the reply has no Data.
            Helpers.MixpanelHelper.Track( "client_setup_create_account_attempt", new Dictionary<string, object>() { { "success", actionSuccessful }, {"error", signupRes.Data != null ? signupRes.Data.errors : null } } );
        }

        private void FinishSignup(RestSharp.IRestResponse<User> userRes, RestSharp.IRestResponse<SydetraAPI.AuthResponse> authRes)
        {
            // Runs on the UI thread because it touches controls and the window. Invoke blocks the
            // calling thread until the work is done.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                settingsWindow.ShowSettingsControl();
                IsLoading = false;
                CreateButton.IsEnabled = true;
                // The window is closed before LoginComplete receives the user and the token.
                settingsWindow.Close();
                settingsWindow.LoginComplete(userRes.Data, authRes.Data);
            }));
        }

        /// <summary>
        /// Returns the first message of the first non-empty list, in the order email, password,
        /// full_name, birth_year, country, gender, or an empty string. For example, an empty email
        /// list and a password list of ["too short"] gives "too short".
        /// </summary>
        string GetErrorMessageFromSignupError(SydetraAPI.SignupErrorList error)
        {
            var errorMessage = string.Empty;



            if (error != null)
            {
                if (error.email != null && error.email.Any())
                {
                    errorMessage = error.email[0];
                }
                else if (error.password != null && error.password.Any())
                {
                    errorMessage = error.password[0];
                }
                else if (error.full_name != null && error.full_name.Any())
                {
                    errorMessage = error.full_name[0];
                }
                else if (error.birth_year != null && error.birth_year.Any())
                {
                    errorMessage = error.birth_year[0];
                }
                else if (error.country != null && error.country.Any())
                {
                    errorMessage = error.country[0];
                }
                else if (error.gender != null && error.gender.Any())
                {
                    errorMessage = error.gender[0];
                }
            }

            return errorMessage;
        }

        private Account SaveAccountBySignupResponse(User user, SydetraAPI.AuthResponse authRes)
        {
            var avatarUrl = user.avatar != null ? user.avatar.src : string.Empty;
            // Takes the first camera's serial number, so a user with no camera makes this line
            // throw. The avatar falls back to an empty URL.
            var account = new Account(user.uuid, user.full_name, user.email, authRes.accessToken, avatarUrl, user.camera[0].serial_number, Account.CloudStorage);
            account.SaveToDb();
            return account;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, which flags and focuses that
        /// one field: name, email format, password, year, then the repeated email.
        /// </summary>
        private bool IsValidSignupData(SydetraAPI.SignUpData signupData, string repeatedEmail)
        {
            ResetErrors();

            if (string.IsNullOrWhiteSpace(signupData.FullName))
            {
                IsFullNameError = true;
                ShowError("Name is required");
                FullNameTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(signupData.Email) || IsValidEmail(signupData.Email) == false)
            {
                IsEmailError = true;
                ShowError("A valid email is required");
                EmailTextBox.Focus();
                return false;
            }

            // A password of only whitespace fails even when it is long. Otherwise every character
            // counts, so "abcdefg" (7) fails and "abcdefgh" (8) passes.
            if (string.IsNullOrWhiteSpace(signupData.Password) || signupData.Password.Length < 8)
            {
                IsPasswordError = true;
                ShowError("Password has to be at least 8 characters");
                PasswordTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(signupData.Born) || signupData.Born.Length < 4)
            {
                IsBornError = true;
                ShowError("You need to select a year");
                BornComboBox.Focus();
                return false;
            }

            if (!signupData.Email.Equals(repeatedEmail))
            {
                IsEmailError = true;
                ShowError("Email confirmation must match email");
                SecondEmailTextBox.Focus();
                return false;
            }

            return true;
        }

        #region PasswordWatermark

        /// <summary>
        /// The watermark stands in for the empty password box. Focusing it hands focus to the real
        /// box and swaps which one is visible.
        /// </summary>
        void WatermarkPasswordGotFocus(object sender, RoutedEventArgs e)
        {
            PasswordTextBox.Focus();
            PasswordGotFocus(sender, e);
        }

        void PasswordLostFocus(object sender, RoutedEventArgs e)
        {
            CheckPasswordWatermark();
        }

        /// <summary>
        /// Shows the watermark only when no password has been typed, hiding the real box in its
        /// place, and does the reverse otherwise.
        /// </summary>
        void CheckPasswordWatermark()
        {
            bool isEmpty = string.IsNullOrEmpty(PasswordTextBox.Password);
            PasswordTextBoxWatermark.Opacity = isEmpty ? 100 : 0;
            PasswordTextBox.Opacity = isEmpty ? 0 : 100;
        }

        void PasswordGotFocus(object sender, RoutedEventArgs e)
        {
            PasswordTextBoxWatermark.Opacity = 0;
            PasswordTextBox.Opacity = 100;
        }

        #endregion

        /// <summary>
        /// Off the UI thread, it re-invokes itself through the dispatcher with underInvoke set, so
        /// the second call goes straight to the first branch.
        /// </summary>
        private void ShowError(string errorMessage, SydetraAPI.SignupErrorList errors = null, bool underInvoke = false)
        {
            if (underInvoke || Application.Current.Dispatcher.CheckAccess())
            {
                var anErrorMessage = GetErrorMessageFromSignupError(errors);
                // Server messages are used only when both a caller message and a server message
                // exist. Otherwise the caller's text is shown as it is.
                if (!string.IsNullOrWhiteSpace(errorMessage) && !string.IsNullOrWhiteSpace(anErrorMessage))
                {
                    // Each field with server errors is flagged and focused in turn, so focus ends
                    // on the last match in this order. For example, email and password errors
                    // leave focus on EmailTextBox, while the text shown follows the order in
                    // GetErrorMessageFromSignupError.
                    if (errors.country != null && errors.country.Count > 0)
                    {
                        IsCountryError = true;
                        CountryComboBox.Focus();
                    }
                    if (errors.birth_year != null && errors.birth_year.Count > 0)
                    {
                        IsBornError = true;
                        BornComboBox.Focus();
                    }

                    if (errors.gender != null && errors.gender.Count > 0)
                    {
                        IsGenderError = true;
                        GenderComboBox.Focus();
                    }

                    if (errors.password != null && errors.password.Count > 0)
                    {
                        IsPasswordError = true;
                        PasswordTextBox.Focus();
                    }

                    if (errors.email != null && errors.email.Count > 0)
                    {
                        IsEmailError = true;
                        EmailTextBox.Focus();
                    }

                    if (errors.full_name != null && errors.full_name.Count > 0)
                    {
                        IsFullNameError = true;
                        FullNameTextBox.Focus();
                    }

                    ErrorMessage = anErrorMessage;

                }
                else
                {
                    ErrorMessage = errorMessage;
                }

                // Both branches show the box and unlock the form for another try.
                ErrorBox.Opacity = 1;
                IsLoading = false;
                CreateButton.IsEnabled = true;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() => ShowError(errorMessage, errors, true)));
            }
        }

        /// <summary>
        /// Relies on MailAddress throwing FormatException for malformed text. Only that exception
        /// type is caught, and IsValidSignupData rules out blank input before calling it.
        /// </summary>
        public bool IsValidEmail(string emailaddress)
        {

            try
            {
                new MailAddress(emailaddress);

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Called through ResetErrors, so clearing the flags also hides the message box.
        /// </summary>
        private void HideError()
        {
            ErrorBox.Opacity = 0;
            ErrorMessage = string.Empty;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills prop with the name of the calling property.
        /// </summary>
        internal void NotifyPropertyChanged([CallerMemberName] string prop = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public delegate void OnSignupDelegate(string fullName, string email, string password, string gender, string born, string country);
    }
}
