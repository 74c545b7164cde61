// Stand-in for iTuner's NetworkStatus (not served here), handed on to
// System.Net.NetworkInformation.
using System;
using System.Net.NetworkInformation;

namespace iTuner
{
    public class NetworkStatusChangedArgs : EventArgs
    {
        public NetworkStatusChangedArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; private set; }
    }

    public static class NetworkStatus
    {
        private static EventHandler<NetworkStatusChangedArgs> handler;

        public static event EventHandler<NetworkStatusChangedArgs> AvailabilityChanged
        {
            add
            {
                if (handler == null)
                    NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                handler += value;
            }
            remove
            {
                handler -= value;
                if (handler == null)
                    NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            }
        }

        public static bool IsNetworkAvailable()
        {
            // Virtual adapters count as available here, whereas iTuner's check filters them out.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        private static void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            handler?.Invoke(null, new NetworkStatusChangedArgs(e.IsAvailable));
        }
    }
}
