/*
 * Process-wide singleton that mirrors network availability reported by iTuner's NetworkStatus into
 * IsOnline and re-raises each change as OnNetworkAvailabilityChanged with the new value. The
 * static initializer creates it and its constructor subscribes to the static NetworkStatus event;
 * Dispose unsubscribes, after which IsOnline keeps its last value.
 */
using iTuner;
using SeldeRo.Objects;

namespace SeldeRo.Helpers
{
    public class NetworkAvailabilityMonitor : BaseModel, System.IDisposable
    {
        private static NetworkAvailabilityMonitor _networkAvailabilityMonitor = new NetworkAvailabilityMonitor();

        public static NetworkAvailabilityMonitor Instance => _networkAvailabilityMonitor;

        private NetworkAvailabilityMonitor()
        {
            NetworkStatus.AvailabilityChanged += NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Instance field initializers run before the constructor body, so the starting value is
        /// read before the change handler is attached.
        /// </summary>
        private bool _isOnline = NetworkStatus.IsNetworkAvailable();

        public bool IsOnline
        {
            get { return this._isOnline; }
            set
            {
                this._isOnline = value;
                this.NotifyPropertyChanged("IsOnline");
            }
        }

        public delegate void NetworkAvailabilityChangedHandler(bool available);

        public event NetworkAvailabilityChangedHandler OnNetworkAvailabilityChanged;

        private void NetworkAvailabilityChanged(object sender, NetworkStatusChangedArgs e)
        {
            // Exceptions from the setter or subscribers are swallowed here; a throwing subscriber
            // stops later ones from being called.
            try
            {
                this.IsOnline = e.IsAvailable;

                if (this.OnNetworkAvailabilityChanged != null)
                {
                    this.OnNetworkAvailabilityChanged.Invoke(this.IsOnline);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void Dispose()
        {
            NetworkStatus.AvailabilityChanged -= NetworkAvailabilityChanged;
        }
    }
}
