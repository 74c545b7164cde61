using System.Collections.Generic;

namespace SeldeRo.Windows
{
    /// <summary>
    /// An information alert with an OK button, shown through UserAlertWindow. An alert whose id is
    /// already showing is not shown twice.
    /// </summary>
    public class InfoAlertWindow
    {
        private static readonly HashSet<string> showing = new HashSet<string>();
        private readonly string id;
        private readonly string title;
        private readonly string text;

        public InfoAlertWindow(string id, string title, string text)
        {
            this.id = id;
            this.title = title;
            this.text = text;
        }

        public void Show()
        {
            if (!showing.Add(id)) return;

            UserAlertWindow window = null;
            window = UserAlertWindow.Show(new UserAlertWindow.UserAlertWindowSettings
            {
                AlertType = UserAlertWindow.UserAlertType.Information,
                TitleText = title,
                DescriptionText = text,
                Button1Title = "OK",
                Button1ClickEventHandler = (sender, e) => window.Close(),
                IsModal = false,
            });
            window.Closed += (sender, e) => showing.Remove(id);
        }
    }
}
