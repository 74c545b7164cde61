using System.ComponentModel;

namespace SeldeRo.Objects
{
    /// <summary>
    /// Base for bindable objects: subclasses raise PropertyChanged by name.
    /// </summary>
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
