/*
 * Base for WPF user controls used as switchable screens with a Title that defaults to "Title".
 * Activate and Hibernate call the virtual OnActivate and OnHibernate, which by default only show
 * or collapse the control, so subclasses override those to add work. HandOverToControl hides this
 * control and shows the other directly, running neither one's OnActivate nor OnHibernate.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldeRo.Framework
{
    public class BaseUserControl : UserControl
    {
        public BaseUserControl()
        {
            this.Title = "Title";
        }

        public BaseUserControl(string title)
        {
            this.Title = title;
        }

        #region Methods

        public string Title { get; set; }

        public void Activate()
        {
            this.OnActivate();
        }

        internal virtual void OnActivate()
        {
            this.Show();
        }

        public void Hibernate()
        {
            this.OnHibernate();
        }

        internal virtual void OnHibernate()
        {
            this.Hide();
        }

        internal void Hide()
        {
            this.Visibility = Visibility.Collapsed;
        }

        internal void Show()
        {
            this.Visibility = Visibility.Visible;
        }

        internal virtual void HandOverToControl(BaseUserControl control)
        {
            this.Hide();
            control.Show();
        }

        public virtual void OnDefaultButtonPressed()
        {
        }

        #endregion
    }
}
