/*
 * Holds the choice's inputs until a button is pressed, then closes itself and passes them on. The
 * claim button calls claim with the same user, token answer and camera the window was built with,
 * and the other button calls other with no arguments.
 */
using System;
using System.Windows;
using MahApps.Metro.Controls;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Models;

namespace SeldeRo
{
    /// <summary>
    /// Asks whether the attached camera should be connected to the account: yes calls claim,
    /// the other button calls other.
    /// </summary>
    public partial class ClaimCameraWindow : MetroWindow
    {
        private readonly Action<User, SydetraAPI.AuthResponse, SydetraCamera> claim;
        private readonly Action other;
        private readonly User user;
        private readonly SydetraAPI.AuthResponse authRes;
        private readonly SydetraCamera camera;

        public ClaimCameraWindow(Action<User, SydetraAPI.AuthResponse, SydetraCamera> claim, Action other, User user, SydetraAPI.AuthResponse authRes, SydetraCamera camera)
        {
            this.claim = claim;
            this.other = other;
            this.user = user;
            this.authRes = authRes;
            this.camera = camera;
            InitializeComponent();

            // A null user is allowed and is shown as your account. camera must not be null,
            // because its SerialNumber is read here.
            string owner = user != null ? user.full_name : "your account";
            QuestionText.Text = string.Format("Do you want to connect the camera {0} to {1}? Its photos will then be uploaded to that account.", camera.SerialNumber, owner);
        }

        private void ClaimButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
            claim(user, authRes, camera);
        }

        private void OtherButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
            other();
        }
    }
}
