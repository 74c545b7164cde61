using LibUsbDotNet;

namespace SeldeRo.Models
{
    /// <summary>
    /// The Clip 2: the Clip 1's protocol, plus its name, Wi-Fi, Bluetooth and audio settings, its
    /// uploader server and token, and its JSON properties.
    /// </summary>
    public class SydetraCamera2 : SydetraCamera1
    {
        public SydetraCamera2(UsbDevice usbDevice, string deviceID) : base(usbDevice, deviceID)
        {
            clipVersion = 2;
        }

        protected override void ReadModelSettings()
        {
            DeviceName = ReadString(CameraString.DeviceName);
            WifiUploaderEnabled = ReadSetting(Setting.WifiUploader);
            WifiFWUpdateEnabled = ReadSetting(Setting.WifiFWUpdate);
            BluetoothEnabled = ReadSetting(Setting.Bluetooth);
            AudioFeedbackEnabled = ReadSetting(Setting.AudioFeedback);
        }
    }
}
