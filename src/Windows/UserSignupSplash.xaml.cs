/*
 * Shows a MetroWindow splash with the current account's full name and an activation line carrying
 * today's date, both held in dependency properties. Pressing Escape is caught on PreviewKeyDown
 * and passes through two virtual hooks before the window closes. The close button calls Close
 * directly.
 */
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using SeldeRo.Managers;

namespace SeldeRo.Windows
{
    /// <summary>
    /// Interaction logic for UserSignupSplash.xaml
    /// </summary>
    public partial class UserSignupSplash : MetroWindow
    {
        #region DependencyProperties

        /// <summary>
        /// Registered as a dependency property so the value can take part in WPF binding; it stays
        /// null unless the account constructor sets it.
        /// </summary>
        public static readonly DependencyProperty FullNameProperty = DependencyProperty.Register( "FullName", typeof( string ), typeof( UserSignupSplash ), new PropertyMetadata( null ) );

        public string FullName
        {
            get { return (string)GetValue( FullNameProperty ); }
            set { SetValue( FullNameProperty, value ); }
        }

        /// <summary>
        /// Holds finished display text rather than a date value, for example "Clip Activated: "
        /// followed by today's short date in the current culture.
        /// </summary>
        public static readonly DependencyProperty ActivationDateProperty = DependencyProperty.Register( "ActivationDate", typeof( string ), typeof( UserSignupSplash ), new PropertyMetadata( null ) );

        public string ActivationDate
        {
            get { return (string)GetValue( ActivationDateProperty ); }
            set { SetValue( ActivationDateProperty, value ); }
        }

        #endregion

        #region Constructors

        public UserSignupSplash()
        {
            InitializeComponent();
            RegisterKeyListeners();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so components and the key listener exist
        /// before the properties are set. The accountManager argument and its CurrentAccount must
        /// both be non-null.
        /// </summary>
        public UserSignupSplash( AccountManager accountManager )
            : this()
        {
            FullName = accountManager.CurrentAccount.FullName;
            ActivationDate = string.Format( "Clip Activated: {0}", System.DateTime.Now.ToShortDateString() );
        }

        private void RegisterKeyListeners()
        {
            // PreviewKeyDown tunnels, so the window sees a key before any focused child control
            // can handle it.
            PreviewKeyDown += OnKeyPressed;
        }

        internal void OnKeyPressed( object sender, KeyEventArgs e )
        {
            switch ( e.Key )
            {   // close the window on these key presses: 
                case Key.Escape:
                    OnEscapeKeyPressed();
                    // Marking the key handled stops it from reaching child controls.
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// A subclass can override this or OnClosing to change what Escape does; by default the
        /// chain ends in Close.
        /// </summary>
        internal virtual void OnEscapeKeyPressed()
        {
            OnClosing();
        }

        internal virtual void OnClosing()
        {
            Close();
        }

        /// <summary>
        /// This path skips OnClosing, so an override of that hook does not run when the button is
        /// clicked.
        /// </summary>
        private void ButtonClose_OnClick( object sender, RoutedEventArgs e )
        {
            Close();
        }
        #endregion
    }
}
