// Stand-in for the LibUsbDotNet library (not served here): only the members this program uses.
// The devices it lists are the stand-in Clips of ClipDevice.cs that are plugged in; plugging and
// unplugging one raises OnDeviceNotify on every open notifier.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;

namespace LibUsbDotNet
{
    public abstract class UsbDevice
    {
        private static readonly List<UsbDevice> plugged = new List<UsbDevice>();

        protected UsbDevice(int vendorId, int productId, string deviceId)
        {
            VendorId = vendorId;
            ProductId = productId;
            DeviceId = deviceId;
        }

        public int VendorId { get; }
        public int ProductId { get; }
        public string DeviceId { get; }
        public bool IsOpen { get; private set; }

        public static UsbRegDeviceList AllDevices
        {
            get
            {
                lock (plugged)
                    return new UsbRegDeviceList(plugged.Select(d => new WinUsbRegistry(d)));
            }
        }

        public bool Open()
        {
            lock (plugged) IsOpen = plugged.Contains(this);
            return IsOpen;
        }

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        public bool ControlTransfer(ref UsbSetupPacket setupPacket, object buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            lock (plugged)
                if (!IsOpen || !plugged.Contains(this)) return false;
            lock (this)
                return Transfer(setupPacket, (byte[])buffer, bufferLength, out lengthTransferred);
        }

        protected abstract bool Transfer(UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred);

        /// <summary>Attaches the device to the bus, as a cable being plugged in.</summary>
        public void Plug()
        {
            lock (plugged)
            {
                if (plugged.Contains(this)) return;
                plugged.Add(this);
            }
            DeviceNotifier.Raise(new UsbDeviceNotifyInfo(VendorId, ProductId));
        }

        /// <summary>Detaches the device from the bus, as a cable being pulled.</summary>
        public void Unplug()
        {
            lock (plugged)
            {
                if (!plugged.Remove(this)) return;
            }
            IsOpen = false;
            DeviceNotifier.Raise(new UsbDeviceNotifyInfo(VendorId, ProductId));
        }

        private class UsbDeviceNotifyInfo : IUsbDeviceNotifyInfo
        {
            public UsbDeviceNotifyInfo(int vendorId, int productId)
            {
                IdVendor = vendorId;
                IdProduct = productId;
            }

            public int IdVendor { get; }
            public int IdProduct { get; }
        }
    }
}

namespace LibUsbDotNet.Main
{
    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;

        public UsbSetupPacket(byte requestType, byte request, short value, short index, short length)
        {
            RequestType = requestType;
            Request = request;
            Value = value;
            Index = index;
            Length = length;
        }
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }
        public int Pid { get; }
    }

    public class UsbRegDeviceList : IEnumerable<WinUsbRegistry>
    {
        private readonly List<WinUsbRegistry> entries;

        public UsbRegDeviceList(IEnumerable<WinUsbRegistry> entries)
        {
            this.entries = entries.ToList();
        }

        public int Count => entries.Count;

        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            return new UsbRegDeviceList(entries.Where(e => e.Vid == finder.Vid && e.Pid == finder.Pid));
        }

        public IEnumerator<WinUsbRegistry> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace LibUsbDotNet.WinUsb
{
    public class WinUsbRegistry
    {
        public WinUsbRegistry(UsbDevice device)
        {
            Device = device;
        }

        public UsbDevice Device { get; }
        public string DeviceID => Device.DeviceId;
        public int Vid => Device.VendorId;
        public int Pid => Device.ProductId;
    }
}

namespace LibUsbDotNet.DeviceNotify.Info
{
    public interface IUsbDeviceNotifyInfo
    {
        int IdVendor { get; }
        int IdProduct { get; }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public class DeviceNotifyEventArgs : EventArgs
    {
        public DeviceNotifyEventArgs(IUsbDeviceNotifyInfo device)
        {
            Device = device;
        }

        public IUsbDeviceNotifyInfo Device { get; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        private static readonly List<Notifier> notifiers = new List<Notifier>();

        public static IDeviceNotifier OpenDeviceNotifier()
        {
            var notifier = new Notifier();
            lock (notifiers) notifiers.Add(notifier);
            return notifier;
        }

        /// <summary>
        /// Arrival and removal raise the same arguments here, so a handler can't tell them apart,
        /// whereas LibUsbDotNet's DeviceNotifyEventArgs carries an EventType for that.
        /// </summary>
        internal static void Raise(IUsbDeviceNotifyInfo info)
        {
            Notifier[] current;
            lock (notifiers) current = notifiers.ToArray();
            foreach (var notifier in current)
                notifier.OnDeviceNotify?.Invoke(notifier, new DeviceNotifyEventArgs(info));
        }

        private class Notifier : IDeviceNotifier
        {
            public EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

            event EventHandler<DeviceNotifyEventArgs> IDeviceNotifier.OnDeviceNotify
            {
                add { OnDeviceNotify += value; }
                remove { OnDeviceNotify -= value; }
            }
        }
    }
}
