/*
 * Talks to a Clip 1 camera over USB control transfers. Small Read and Write helpers build vendor
 * setup packets, and ReadSelected pulls large items in chunks after selecting them. Every public
 * operation wraps these in Get or Do, so it runs on a pool task and reports through a callback.
 * Open must run first: it opens the device, fills the identity and setting properties, notes the
 * camera clock, starts a five-minute battery poll and sets the clock. Property setters raise
 * change notifications so views can follow them, and usbLock serializes all transfers across the
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using NLog;
using SeldeRo.Helpers;

namespace SeldeRo.Models
{
    /// <summary>
    /// The Clip 1 over USB. Every operation is a vendor control transfer through CameraAPI, run on
    /// a worker task; results come back through the callbacks and the returned Task completes
    /// after its callback.
    /// </summary>
    public class SydetraCamera1 : SydetraCamera
    {
        // Vendor requests
        protected const byte GetString = 0x01, SetString = 0x02, GetBattery = 0x03, GetSetting = 0x04,
            SetSetting = 0x05, GetClock = 0x06, SetClock = 0x07, Select = 0x08, ReadSize = 0x09,
            ReadChunk = 0x0A, Delete = 0x0B, FirmwareBegin = 0x0C, FirmwareChunk = 0x0D,
            FirmwareEnd = 0x0E, Command = 0x0F;
        /// <summary>
        /// USB request types: 0xC0 is device-to-host, vendor, device recipient, and 0x40 is the
        /// same in the direction of the device.
        /// </summary>
        private const byte RequestIn = 0xC0, RequestOut = 0x40;
        /// <summary>
        /// The largest piece moved in one transfer, both when reading chunks and when sending
        /// firmware.
        /// </summary>
        private const int ChunkSize = 4096;
        /// <summary>
        /// Five minutes in milliseconds: 5 × 60 × 1000 = 300000.
        /// </summary>
        private const double BatteryCheckInterval = 5 * 60 * 1000;

        /// <summary>
        /// Each value goes in the setup packet's index field to pick which string or setting a
        /// request touches.
        /// </summary>
        protected enum CameraString { Serial = 0, HardwareRevision = 1, FirmwareVersion = 2, DeviceName = 3, UploaderServer = 4, AccessToken = 5 }
        protected enum Setting { PhotoInterval = 0, DoubleTap = 1, VideoDuration = 2, CameraActionVideoDuration = 3, StorageMode = 4, Dummy = 5, FactoryMode = 6, WifiUploader = 7, WifiFWUpdate = 8, Bluetooth = 9, AudioFeedback = 10 }

        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly UsbDevice usbDevice;
        /// <summary>
        /// Shared by CameraAPI and ReadSelected. Monitor locks are reentrant, so ReadSelected can
        /// hold this lock while its own Read and Write calls take it again.
        /// </summary>
        private readonly object usbLock = new object();
        private Timer batteryTimer;

        private string uuid, batteryLevelFormatted, doubleTapEnabledFormatted, photoIntervalFormatted;
        private string serialNumber, hardwareRevision, firmwareVersion, deviceName;
        private int batteryLevel, batteryChargeProgress, doubleTapEnabled, photoInterval, videoDuration, cameraActionVideoDuration, unloadingProgress;
        private bool isConnected, isFirmwareUpdated, isNtpTimeSet;
        /// <summary>
        /// The camera clock in Unix seconds, read during Open before setRTCAsync writes a new time.
        /// </summary>
        private uint cameraUtcOnInit;
        /// <summary>
        /// How many seconds the camera clock was ahead of the written time; the value is negative
        /// when the clock was behind.
        /// </summary>
        private int cameraServerTimeDiff;

        /// <summary>
        /// deviceID is kept as the camera's identity for isSameCamera and for log lines, and
        /// clipVersion 1 marks this model.
        /// </summary>
        public SydetraCamera1(UsbDevice usbDevice, string deviceID) : base(usbDevice, deviceID)
        {
            this.usbDevice = usbDevice;
            this.deviceID = deviceID;
            clipVersion = 1;
        }

        public override string Uuid { get => uuid; set => Set(ref uuid, value); }
        public override int BatteryLevel { get => batteryLevel; set => Set(ref batteryLevel, value); }
        public override int BatteryChargeProgress { get => batteryChargeProgress; set => Set(ref batteryChargeProgress, value); }
        public override string BatteryLevelFormatted { get => batteryLevelFormatted; set => Set(ref batteryLevelFormatted, value); }
        public override int DoubleTapEnabled { get => doubleTapEnabled; set => Set(ref doubleTapEnabled, value); }
        public override string DoubleTapEnabledFormatted { get => doubleTapEnabledFormatted; set => Set(ref doubleTapEnabledFormatted, value); }
        public override int PhotoInterval { get => photoInterval; set => Set(ref photoInterval, value); }
        public override int VideoDuration { get => videoDuration; set => Set(ref videoDuration, value); }
        public override int CameraActionVideoDuration { get => cameraActionVideoDuration; set => Set(ref cameraActionVideoDuration, value); }
        public override string PhotoIntervalFormatted { get => photoIntervalFormatted; set => Set(ref photoIntervalFormatted, value); }
        public override int UnloadingProgress { get => unloadingProgress; set => Set(ref unloadingProgress, value); }
        public override string SerialNumber { get => serialNumber; set => Set(ref serialNumber, value); }
        public override string HardwareRevision { get => hardwareRevision; set => Set(ref hardwareRevision, value); }
        public override string FirmwareVersion { get => firmwareVersion; set => Set(ref firmwareVersion, value); }
        public override string DeviceName { get => deviceName; set => Set(ref deviceName, value); }
        public override bool IsConnected { get => isConnected; set => Set(ref isConnected, value); }
        public override bool IsFirmwareUpdated { get => isFirmwareUpdated; set => Set(ref isFirmwareUpdated, value); }
        public override bool IsNtpTimeSet => isNtpTimeSet;
        public override uint CameraUtcOnInit => cameraUtcOnInit;
        public override int CameraServerTimeDiff => cameraServerTimeDiff;

        /// <summary>
        /// CallerMemberName fills name with the calling property, so setting BatteryLevel notifies
        /// BatteryLevel. A notification is raised even when the value is unchanged.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            NotifyPropertyChanged(name);
        }

        #region Transport

        /// <summary>
        /// Every transfer goes through here under usbLock, so transfers from concurrent tasks never
        /// interleave.
        /// </summary>
        public override bool CameraAPI(ref UsbSetupPacket setupPacket, object buffer, int bufferLength, out int lengthTransferred)
        {
            lock (usbLock)
            {
                return usbDevice.ControlTransfer(ref setupPacket, buffer, bufferLength, out lengthTransferred);
            }
        }

        /// <summary>
        /// Sends request with value and index in the setup packet and reads up to length bytes. The
        /// buffer is cut to what actually arrived, so a 4-byte read that gets 2 bytes returns 2
        /// bytes. A refused transfer throws CameraException.
        /// </summary>
        protected byte[] Read(byte request, int index = 0, int value = 0, int length = ChunkSize)
        {
            var packet = new UsbSetupPacket(RequestIn, request, (short)value, (short)index, (short)length);
            var buffer = new byte[length];
            if (!CameraAPI(ref packet, buffer, length, out int transferred))
            {
                throw new CameraException("The camera refused request " + request);
            }
            Array.Resize(ref buffer, transferred);
            return buffer;
        }

        protected void Write(byte request, byte[] data, int index = 0)
        {
            // The packet's length is the payload's length, and value is always 0 for writes.
            var packet = new UsbSetupPacket(RequestOut, request, 0, (short)index, (short)data.Length);
            if (!CameraAPI(ref packet, data, data.Length, out int transferred))
            {
                throw new CameraException("The camera refused request " + request);
            }
        }

        /// <summary>
        /// The text goes out as UTF-8 bytes with no terminator added.
        /// </summary>
        protected void Write(byte request, string text, int index = 0) => Write(request, Encoding.UTF8.GetBytes(text), index);

        /// <summary>
        /// Selects a file, the file list or a property on the camera, then reads it in chunks.
        /// </summary>
        protected byte[] ReadSelected(string what)
        {
            // One lock for the whole read, so no other request changes the selection midway.
            lock (usbLock)
            {
                // The camera first gets the selector text, then reports the total size as 4 bytes,
                // then hands out numbered chunks. For a 10000-byte item with full chunks, chunks
                // 0, 1 and 2 come back as 4096, 4096 and 1808 bytes, and the loop stops at 10000.
                Write(Select, what);
                int size = BitConverter.ToInt32(Read(ReadSize, length: 4), 0);
                var data = new MemoryStream(size);
                for (int chunk = 0; data.Length < size; chunk++)
                {
                    byte[] part = Read(ReadChunk, value: chunk);
                    // An empty chunk before size is reached would make the loop run forever, so it
                    // aborts the read instead.
                    if (part.Length == 0) throw new CameraException("The camera sent less than it announced");
                    data.Write(part, 0, part.Length);
                }
                return data.ToArray();
            }
        }

        /// <summary>
        /// Decoded as UTF-8 from however many bytes arrived.
        /// </summary>
        protected string ReadString(CameraString which) => Encoding.UTF8.GetString(Read(GetString, (int)which));

        /// <summary>
        /// Settings travel as 4-byte ints in this machine's byte order, the same order WriteSetting
        /// uses, so a written value reads back unchanged.
        /// </summary>
        protected int ReadSetting(Setting setting) => BitConverter.ToInt32(Read(GetSetting, (int)setting, length: 4), 0);

        protected void WriteSetting(Setting setting, int value) => Write(SetSetting, BitConverter.GetBytes(value), (int)setting);

        /// <summary>A get call: on failure the callback gets fallback.</summary>
        protected Task Get<T>(Func<T> read, T fallback, Action<T> callback)
        {
            // fallback is evaluated when Get is called, so getBatteryLevelAsync falls back to the
            // level known before the read. The callback runs once, after either the read or the
            // logged failure.
            return Task.Run(() =>
            {
                T result;
                try { result = read(); }
                catch (Exception e)
                {
                    log.Warn("Camera " + deviceID + ": " + e.Message);
                    result = fallback;
                }
                callback(result);
            });
        }

        /// <summary>A call that reports success, or the exception that stopped it.</summary>
        protected Task Do(Action work, Action<bool, Exception> callback)
        {
            // The callback runs once: with false and the exception when work throws, otherwise
            // with true and null. Property updates placed after the write inside work therefore
            // happen only when the write succeeded.
            return Task.Run(() =>
            {
                try { work(); }
                catch (Exception e)
                {
                    log.Warn("Camera " + deviceID + ": " + e.Message);
                    callback(false, e);
                    return;
                }
                callback(true, null);
            });
        }

        /// <summary>
        /// For reference results. A failure gives null plus the exception and is not logged here,
        /// unlike the other two helpers.
        /// </summary>
        protected Task Get<T>(Func<T> read, Action<T, Exception> callback) where T : class
        {
            return Task.Run(() =>
            {
                T result;
                try { result = read(); }
                catch (Exception e)
                {
                    callback(null, e);
                    return;
                }
                callback(result, null);
            });
        }

        #endregion

        #region Opening and identity

        public override void Open(Action callback)
        {
            Task.Run(() =>
            {
                try
                {
                    // Everything else depends on this result; when it is false nothing is read,
                    // and the callback still runs.
                    IsConnected = usbDevice.Open();
                    if (IsConnected)
                    {
                        HardwareRevision = ReadString(CameraString.HardwareRevision);
                        FirmwareVersion = ReadString(CameraString.FirmwareVersion);
                        ReadBattery();
                        ShowPhotoInterval(ReadSetting(Setting.PhotoInterval));
                        ShowDoubleTap(ReadSetting(Setting.DoubleTap));
                        ReadModelSettings();
                        // The clock is read before setRTCAsync so that cameraServerTimeDiff
                        // compares against the camera's own time and not 0.
                        cameraUtcOnInit = BitConverter.ToUInt32(Read(GetClock, length: 4), 0);
                        // Reached only after a successful open, so the poll never starts for a
                        // device that could not be opened.
                        SetupBatteryCheck();
                        // Runs in the background; Open's callback does not wait for the clock to
                        // be set.
                        setRTCAsync((ok, fromTimeServer, utc) => log.Debug("Camera clock set: " + ok + ", from time server: " + fromTimeServer));
                    }
                }
                catch (Exception e)
                {
                    log.Error("Could not open camera " + deviceID + ": " + e.Message);
                    // Any failed read during setup counts as not connected, even if the device
                    // itself opened.
                    IsConnected = false;
                }
                // Runs on the worker task in every case, whether connected or not.
                callback();
            });
        }

        /// <summary>Reads the settings only this model has; the Clip 1 has none.</summary>
        protected virtual void ReadModelSettings()
        {
        }

        public override string GetUniqueUsbID()
        {
            return deviceID;
        }

        public override bool isSameCamera(SydetraCamera camera)
        {
            // Two objects are the same camera when their USB device IDs match, and null is never
            // the same.
            return camera != null && GetUniqueUsbID() == camera.GetUniqueUsbID();
        }

        public override Task getSerialAsync(Action<string, Exception> callback)
        {
            // Unlike the two reads below, the serial is returned but not stored in SerialNumber.
            return Get(() => ReadString(CameraString.Serial), callback);
        }

        public override Task getHardwareRevisionAsync(Action<string, Exception> callback)
        {
            // The assignment also refreshes the HardwareRevision property as part of the read.
            return Get(() => HardwareRevision = ReadString(CameraString.HardwareRevision), callback);
        }

        public override Task getFirmwareAsync(Action<string, Exception> callback)
        {
            return Get(() => FirmwareVersion = ReadString(CameraString.FirmwareVersion), callback);
        }

        public override void Dispose()
        {
            // The timer is stopped before the device closes and is set to null, so a later
            // SetupBatteryCheck would start a fresh one.
            if (batteryTimer != null)
            {
                batteryTimer.Stop();
                batteryTimer.Dispose();
                batteryTimer = null;
            }
            usbDevice.Close();
        }

        #endregion

        #region Battery

        private int ReadBattery()
        {
            // Two bytes arrive: the level, then the charge progress. For 80 and 5 the text is 80%
            // (charging); for 80 and 0 it is 80%.
            byte[] battery = Read(GetBattery, length: 2);
            BatteryLevel = battery[0];
            BatteryChargeProgress = battery[1];
            BatteryLevelFormatted = BatteryChargeProgress > 0
                ? string.Format("{0}% (charging)", BatteryLevel)
                : string.Format("{0}%", BatteryLevel);
            return BatteryLevel;
        }

        public override void SetupBatteryCheck()
        {
            // A second call while a timer exists does nothing, so timers never stack.
            if (batteryTimer != null) return;
            // A System.Timers.Timer repeats by default and raises Elapsed on a pool thread every
            // 300000 ms.
            batteryTimer = new Timer(BatteryCheckInterval);
            batteryTimer.Elapsed += BatteryTimerEvent;
            batteryTimer.Start();
        }

        public override void BatteryTimerEvent(object sender, ElapsedEventArgs e)
        {
            QueueBatteryCheck();
        }

        public override void QueueBatteryCheck()
        {
            // The read is skipped while the camera is not connected. The read itself updates the
            // battery properties, so the callback has nothing to do.
            if (IsConnected)
            {
                getBatteryLevelAsync(level => { });
            }
        }

        public override Task getBatteryLevelAsync(Action<int> callback)
        {
            return Get(ReadBattery, BatteryLevel, callback);
        }

        #endregion

        #region Settings

        private void ShowPhotoInterval(int seconds)
        {
            PhotoInterval = seconds;
            // For 60 the text is Every 60 seconds.
            PhotoIntervalFormatted = string.Format("Every {0} seconds", seconds);
        }

        private void ShowDoubleTap(int enabled)
        {
            DoubleTapEnabled = enabled;
            // Only 1 reads as On; 0 or any other value is Off.
            DoubleTapEnabledFormatted = enabled == 1 ? "On" : "Off";
        }

        public override Task getPhotoIntervalAsync(Action<int> callback)
        {
            // Reads, stores and formats in one step, then returns the stored value. On failure the
            // last known interval comes back.
            return Get(() => { ShowPhotoInterval(ReadSetting(Setting.PhotoInterval)); return PhotoInterval; }, PhotoInterval, callback);
        }

        public override Task setPhotoIntervalAsync(int interval, Action<bool, Exception> callback)
        {
            // The properties change only after the camera accepted the write.
            return Do(() => { WriteSetting(Setting.PhotoInterval, interval); ShowPhotoInterval(interval); }, callback);
        }

        public override Task getDoubleTapEnabledAsync(Action<int> callback)
        {
            return Get(() => { ShowDoubleTap(ReadSetting(Setting.DoubleTap)); return DoubleTapEnabled; }, DoubleTapEnabled, callback);
        }

        public override Task setDoubleTapEnabledAsync(int enabled, Action<bool, Exception> callback)
        {
            return Do(() => { WriteSetting(Setting.DoubleTap, enabled); ShowDoubleTap(enabled); }, callback);
        }

        public override Task setVideoDurationAsync(int interval, Action<bool, Exception> callback)
        {
            return Do(() => { WriteSetting(Setting.VideoDuration, interval); VideoDuration = interval; }, callback);
        }

        public override Task setCameraActionVideoDurationAsync(int interval, Action<bool, Exception> callback)
        {
            return Do(() => { WriteSetting(Setting.CameraActionVideoDuration, interval); CameraActionVideoDuration = interval; }, callback);
        }

        public override Task setStorageModeAsync(int interval, Action<bool, Exception> callback)
        {
            // Write only: no property here tracks the storage mode, so nothing is updated locally.
            return Do(() => WriteSetting(Setting.StorageMode, interval), callback);
        }

        public override Task setDummyAsync(int interval, Action<bool, Exception> callback)
        {
            return Do(() => WriteSetting(Setting.Dummy, interval), callback);
        }

        public override Task setFactoryModeStateAsync(int state, Action<bool, Exception> callback)
        {
            return Do(() => WriteSetting(Setting.FactoryMode, state), callback);
        }

        public override Task setDeviceNameAsync(string name, Action<bool, Exception> callback)
        {
            return Do(() => { Write(SetString, name, (int)CameraString.DeviceName); DeviceName = name; }, callback);
        }

        public override Task setUploaderServerAsync(string server, Action<bool, Exception> callback)
        {
            return Do(() => Write(SetString, server, (int)CameraString.UploaderServer), callback);
        }

        public override Task setAccessTokenAsync(string name, Action<bool, Exception> callback)
        {
            return Do(() => Write(SetString, name, (int)CameraString.AccessToken), callback);
        }

        public override Task getWifiUploaderEnabledAsync(Action<int> callback)
        {
            // The assignment stores the flag in WifiUploaderEnabled before the value is returned.
            // The fallback is the value stored before this read.
            return Get(() => WifiUploaderEnabled = ReadSetting(Setting.WifiUploader), WifiUploaderEnabled, callback);
        }

        public override Task getWifiFWUpdateEnabledAsync(Action<int> callback)
        {
            return Get(() => WifiFWUpdateEnabled = ReadSetting(Setting.WifiFWUpdate), WifiFWUpdateEnabled, callback);
        }

        public override Task getBluetoothEnabledAsync(Action<int> callback)
        {
            return Get(() => BluetoothEnabled = ReadSetting(Setting.Bluetooth), BluetoothEnabled, callback);
        }

        public override Task getAudioFeedbackEnabledAsync(Action<int> callback)
        {
            return Get(() => AudioFeedbackEnabled = ReadSetting(Setting.AudioFeedback), AudioFeedbackEnabled, callback);
        }

        public override Task setWifiUploaderEnabledAsync(int enabled, Action<bool, Exception> callback)
        {
            // As with the Clip 1 settings, the property is set only after the write succeeds.
            return Do(() => { WriteSetting(Setting.WifiUploader, enabled); WifiUploaderEnabled = enabled; }, callback);
        }

        public override Task setWifiFWUpdateEnabledAsync(int enabled, Action<bool, Exception> callback)
        {
            return Do(() => { WriteSetting(Setting.WifiFWUpdate, enabled); WifiFWUpdateEnabled = enabled; }, callback);
        }

        public override Task setBluetoothEnabledAsync(int enabled, Action<bool, Exception> callback)
        {
            return Do(() => { WriteSetting(Setting.Bluetooth, enabled); BluetoothEnabled = enabled; }, callback);
        }

        public override Task setAudioFeedbackEnabledAsync(int enabled, Action<bool, Exception> callback)
        {
            return Do(() => { WriteSetting(Setting.AudioFeedback, enabled); AudioFeedbackEnabled = enabled; }, callback);
        }

        public override Task getPropertyAsJsonAsync(string property, Action<string, Exception> callback)
        {
            // The selector is the word property, a space and the name, and the returned bytes are
            // decoded as UTF-8 text.
            return Get(() => Encoding.UTF8.GetString(ReadSelected("property " + property)), callback);
        }

        #endregion

        #region Clock

        public override Task getRTCAsync(Action<bool, uint> callback)
        {
            return Task.Run(() =>
            {
                // Returns the same 4-byte clock value that Open stores; any failure gives false
                // and 0.
                try { callback(true, BitConverter.ToUInt32(Read(GetClock, length: 4), 0)); }
                catch (Exception) { callback(false, 0); }
            });
        }

        /// <summary>
        /// Sets the camera clock from the time server, or from this computer's clock when the time
        /// server does not answer. The callback gets success, whether the time server's time was
        /// used, and the time written.
        /// </summary>
        public override void setRTCAsync(Action<bool, bool, uint> callback)
        {
            NtpHelper.GetTimeAsync(serverTime =>
            {
                // NtpHelper reports no answer as DateTime.MinValue, and that is what selects the
                // fallback to this computer's clock.
                bool fromTimeServer = serverTime != DateTime.MinValue;
                // Unix seconds in UTC, narrowed to the 4 bytes the camera clock takes.
                uint utc = (uint)new DateTimeOffset(fromTimeServer ? serverTime : DateTime.UtcNow).ToUnixTimeSeconds();
                try
                {
                    Write(SetClock, BitConverter.GetBytes(utc));
                    // Set only after the camera took the write, so IsNtpTimeSet is true only when
                    // the time server's time was stored.
                    isNtpTimeSet = fromTimeServer;
                    // For a camera that read 1000 at open and a written time of 1030, the
                    // difference is -30, meaning the camera was 30 seconds behind. The long cast
                    // keeps the subtraction from wrapping as unsigned.
                    cameraServerTimeDiff = (int)((long)cameraUtcOnInit - utc);
                    callback(true, fromTimeServer, utc);
                }
                catch (Exception)
                {
                    // A failure still reports which time source was chosen and the time that would
                    // have been written.
                    callback(false, fromTimeServer, utc);
                }
            });
        }

        #endregion

        #region Files and firmware

        public override Task getCameraFilesAsync(Action<List<string>> callback)
        {
            // The list arrives as newline-separated text. Blank lines are dropped, and a failed
            // read gives null rather than an empty list.
            return Get(() => Encoding.UTF8.GetString(ReadSelected("list"))
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList(), null, callback);
        }

        public override Task getFileAsync(string path, Action<byte[]> callback)
        {
            // The whole file is held in memory, and the callback gets null on failure.
            return Get(() => ReadSelected("file " + path), null, callback);
        }

        public override Task deleteFileAsync(string path, Action<bool> callback)
        {
            // The selector text names the target as file or dir plus a path. The callback gets
            // true when the camera accepted it and false otherwise.
            return Get(() => { Write(Delete, "file " + path); return true; }, false, callback);
        }

        public override Task deleteDirectoryAsync(string path, Action<bool> callback)
        {
            return Get(() => { Write(Delete, "dir " + path); return true; }, false, callback);
        }

        public override Task deleteAllFilesOnCameraAsync(Action<bool, Exception> callback)
        {
            return Do(() => Write(Delete, "all"), callback);
        }

        public override Task runCommandAsync(string command, string data, Action<bool, Exception> callback)
        {
            // Command and data go in one string split by a newline, so command x with data y is
            // sent as x, a newline, then y.
            return Do(() => Write(Command, command + "\n" + data), callback);
        }

        /// <summary>
        /// Sends the image in chunks; the camera checks it when the last one is in, and the version
        /// it then reports is read back.
        /// </summary>
        public override Task sendFirmwareToDeviceAsync(string localPath, Action<bool, Exception> callback)
        {
            return Do(() =>
            {
                // The whole image is read first, so a missing file fails before anything reaches
                // the camera.
                byte[] image = File.ReadAllBytes(localPath);
                Write(FirmwareBegin, new byte[0]);
                // For a 9000-byte image the chunks start at 0, 4096 and 8192 and are 4096, 4096
                // and 808 bytes long. An empty image sends only the begin and end markers.
                for (int offset = 0; offset < image.Length; offset += ChunkSize)
                {
                    Write(FirmwareChunk, image.Skip(offset).Take(ChunkSize).ToArray());
                }
                Write(FirmwareEnd, new byte[0]);
                // Refreshed from the camera after the end marker.
                FirmwareVersion = ReadString(CameraString.FirmwareVersion);
            }, callback);
        }

        #endregion
    }
}
