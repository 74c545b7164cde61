/*
 * MahApps MetroWindow base that turns Return and Escape into overridable hooks. The PreviewKeyDown
 * handler, attached in the constructor, sees keys before the focused child does and never sets
 * Handled, so the key still reaches that child. By default Enter does nothing and Escape goes
 * through OnClosing, which closes the window.
 */
using MahApps.Metro.Controls;
using System.Windows.Input;

namespace SeldeRo.Framework
{
    public class SydetraWindow : MetroWindow
    {
        public SydetraWindow()
        {
            RegisterKeyListeners();
        }

        private void RegisterKeyListeners()
        {
            this.PreviewKeyDown += OnKeyPressed;
        }

        internal void OnKeyPressed(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    this.OnEnterKeyPressed();
                    break;

                case Key.Escape:
                    this.OnEscapeKeyPressed();
                    break;
            }
        }

        #region Methods: KeyOverride-Methods

        internal virtual void OnEscapeKeyPressed()
        {
            this.OnClosing();
        }

        internal virtual void OnEnterKeyPressed()
        {
        }

        internal virtual void OnClosing()
        {
            this.Close();
        }

        #endregion
    }
}
