/*
 * Declares the contract for a USB-attached camera: device state and settings as properties, plus
 * operations that report results through callbacks instead of return values. Getters hand the
 * value to the callback, and most setters hand back a success flag paired with an Exception.
 * CameraAPI has the control-transfer shape of LibUsbDotNet, with the setup packet passed by ref
 * and the transferred length returned as out. The battery members form a timer-driven group whose
 * event handler matches System.Timers. The four feature toggles are the only settings stored in
 * this base class; everything else is left to subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Timers;
using SeldeRo.Objects;

namespace SeldeRo.Models {
    public abstract class SydetraCamera : BaseModel {
        /// <summary>
        /// Plain public fields, unlike the abstract properties below, so subclasses cannot override
        /// how they are read or written.
        /// </summary>
        public string deviceID;
        public int clipVersion;

        /// <summary>
        /// The setters are public, so any caller can overwrite these cached values, not only the
        /// subclass that reads them from the device.
        /// </summary>
        public abstract string Uuid { get; set; }
        public abstract int BatteryLevel { get; set; }
        public abstract int BatteryChargeProgress { get; set; }
        /// <summary>
        /// The formatted string properties are separate abstract members, not computed here from
        /// their int counterparts, so each subclass must keep the pair consistent.
        /// </summary>
        public abstract string BatteryLevelFormatted { get; set; }
        public abstract int DoubleTapEnabled { get; set; }
        public abstract string DoubleTapEnabledFormatted { get; set; }
        public abstract int PhotoInterval { get; set; }
        public abstract int VideoDuration { get; set; }
        public abstract int CameraActionVideoDuration { get; set; }
        public abstract string PhotoIntervalFormatted { get; set; }
        public abstract int UnloadingProgress { get; set; }
        public abstract string SerialNumber { get; set; }
        public abstract string HardwareRevision { get; set; }
        public abstract string FirmwareVersion { get; set; }
        public abstract string DeviceName { get; set; }
        public abstract bool IsConnected { get; set; }
        public abstract bool IsFirmwareUpdated { get; set; }

        /// <summary>
        /// No setters: these time values can only be produced inside the subclass.
        /// </summary>
        public abstract bool IsNtpTimeSet { get; }
        public abstract uint CameraUtcOnInit { get; }
        public abstract int CameraServerTimeDiff { get; }

        public abstract void Dispose();

        /// <summary>
        /// Returns a bool and reports the byte count through lengthTransferred; the packet is
        /// passed by ref, so the implementation may change it.
        /// </summary>
        public abstract bool CameraAPI(ref UsbSetupPacket setupPacket, object buffer,
        int bufferLength, out int lengthTransferred);
        public abstract void SetupBatteryCheck();

        /// <summary>
        /// The (object, ElapsedEventArgs) signature lets this method be attached directly to a
        /// System.Timers.Timer Elapsed event.
        /// </summary>
        public abstract void BatteryTimerEvent(object sender, ElapsedEventArgs e);
        public abstract void QueueBatteryCheck();
        public abstract void Open(Action callback);
        public abstract string GetUniqueUsbID();
        public abstract Task getSerialAsync(Action<string, Exception> callback);
        public abstract Task getHardwareRevisionAsync(Action<string, Exception> callback);

        /// <summary>
        /// get battery level as integer from 0 to 100
        /// </summary>
        /// <param name="callback">response of battery level</param>
        public abstract Task getBatteryLevelAsync(Action<int> callback);

        /// <summary>
        /// Int-only callbacks like this one have no error argument, so failures cannot be told
        /// apart from a returned value.
        /// </summary>
        public abstract Task getDoubleTapEnabledAsync(Action<int> callback);
        public abstract Task setDoubleTapEnabledAsync(int enabled, Action<bool, Exception> callback);
        public abstract Task getPhotoIntervalAsync(Action<int> callback);
        public abstract Task setPhotoIntervalAsync(int interval, Action<bool, Exception> callback);
        public abstract Task setStorageModeAsync(int interval, Action<bool, Exception> callback);
        public abstract Task setDummyAsync(int interval, Action<bool, Exception> callback);
        public abstract Task setVideoDurationAsync(int interval, Action<bool, Exception> callback);
        public abstract Task setCameraActionVideoDurationAsync(int interval, Action<bool, Exception> callback);
        public abstract Task setDeviceNameAsync(string name, Action<bool, Exception> callback);
        public abstract Task setUploaderServerAsync(string server, Action<bool, Exception> callback);
        public abstract Task setFactoryModeStateAsync(int state, Action<bool, Exception> callback);
        /// <summary>
        /// The callback receives a bool flag alongside the uint clock value.
        /// </summary>
        public abstract Task getRTCAsync(Action<bool, uint> callback);
        /// <summary>
        /// Returns void rather than Task, so callers cannot await it and learn that it finished
        /// only through the callback.
        /// </summary>
        public abstract void setRTCAsync(Action<bool, bool, uint> callback);
        public abstract Task getFirmwareAsync(Action<string, Exception> callback);
        public abstract Task sendFirmwareToDeviceAsync(string localPath, Action<bool, Exception> callback);
        public abstract Task deleteAllFilesOnCameraAsync(Action<bool, Exception> callback);
        /// <summary>
        /// The file operations below report through callbacks that take no Exception.
        /// </summary>
        public abstract Task getCameraFilesAsync(Action<List<string>> callback);
        public abstract Task getFileAsync(string path, Action<byte[]> callback);
        public abstract Task deleteFileAsync(string path, Action<bool> callback);
        public abstract Task deleteDirectoryAsync(string path, Action<bool> callback);
        public abstract Task runCommandAsync(string command, string data, Action<bool, Exception> callback);
        public abstract Task getPropertyAsJsonAsync(string property, Action<string, Exception> callback);
        public abstract bool isSameCamera(SydetraCamera camera);
        public abstract Task setAccessTokenAsync(string name, Action<bool, Exception> callback);

        /// <summary>
        /// Concrete auto-properties stored in the base class; the matching async get and set
        /// methods below are the ones that talk to the device.
        /// </summary>
        public int WifiUploaderEnabled { get; set; }
        public int WifiFWUpdateEnabled { get; set; }
        public int BluetoothEnabled { get; set; }
        public int AudioFeedbackEnabled { get; set; }

        /// <summary>
        /// only called in subclass constructor
        /// </summary>
        public SydetraCamera(UsbDevice usbDevice, string deviceID) {
        }

        public SydetraCamera() { }

        /// <summary>
        /// These getters pass an int to the callback, matching the int type of the toggle
        /// properties above.
        /// </summary>
        public abstract Task getWifiUploaderEnabledAsync(Action<int> callback);
        public abstract Task getWifiFWUpdateEnabledAsync(Action<int> callback);
        public abstract Task getBluetoothEnabledAsync(Action<int> callback);
        public abstract Task getAudioFeedbackEnabledAsync(Action<int> callback);

        public abstract Task setWifiUploaderEnabledAsync(int enabled, Action<bool, Exception> callback);
        public abstract Task setWifiFWUpdateEnabledAsync(int enabled, Action<bool, Exception> callback);
        public abstract Task setBluetoothEnabledAsync(int enabled, Action<bool, Exception> callback);
        public abstract Task setAudioFeedbackEnabledAsync(int enabled, Action<bool, Exception> callback);
    }
}
