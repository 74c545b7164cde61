// Stand-in for the Clip camera itself (a device, not rebuilt): a Clip 1 or Clip 2 on the stand-in
// USB bus. It keeps its serial, settings, clock, battery, firmware version and a folder of photo
// files, and answers the vendor control transfers that the program's camera classes send.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.StandIn
{
    public class ClipDevice : UsbDevice
    {
        // Requests (bRequest); wIndex picks the string or setting where one is named.
        public const byte GetString = 0x01, SetString = 0x02, GetBattery = 0x03, GetSetting = 0x04,
            SetSetting = 0x05, GetClock = 0x06, SetClock = 0x07, Select = 0x08, ReadSize = 0x09,
            ReadChunk = 0x0A, Delete = 0x0B, FirmwareBegin = 0x0C, FirmwareChunk = 0x0D,
            FirmwareEnd = 0x0E, Command = 0x0F;
        public const int ChunkSize = 4096;
        public const string FirmwareMagic = "SYDETRA-FW ";
        // String indexes: 0 serial, 1 hardware revision, 2 firmware version, 3 device name,
        // 4 uploader server, 5 uploader access token. Settings 0-6 exist on both models
        // (6 is factory mode), 7-10 only on the Clip 2.
        const int SettingCount = 11, Clip1SettingCount = 7;

        private static int nextId;
        private readonly string[] strings = new string[6];
        private readonly int[] settings = new int[SettingCount];
        private long clockOffset;
        private byte[] readBuffer = new byte[0];
        private MemoryStream firmwareImage;

        public ClipDevice(int clipVersion, string serial, string photoFolder, string firmwareVersion = "v1.0.0")
            : base(0xf0f0, clipVersion == 1 ? 0x1337 : 0xcafe, "USB\\VID_F0F0\\CLIP" + (++nextId))
        {
            ClipVersion = clipVersion;
            PhotoFolder = photoFolder;
            Directory.CreateDirectory(photoFolder);
            strings[0] = serial;
            strings[1] = "rev" + clipVersion;
            strings[2] = firmwareVersion;
            strings[3] = "Clip";
            BatteryLevel = 80;
            settings[0] = 30;
        }

        public int ClipVersion { get; }
        public string PhotoFolder { get; }
        public int BatteryLevel { get; set; }
        public int BatteryChargeProgress { get; set; }
        public string Serial => strings[0];
        public string FirmwareVersion => strings[2];
        public string DeviceName => strings[3];
        public string UploaderServer => strings[4];
        public string AccessToken => strings[5];
        public uint Clock => (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockOffset);

        public int GetSettingValue(int id) => settings[id];

        protected override bool Transfer(UsbSetupPacket packet, byte[] buffer, int length, out int transferred)
        {
            transferred = 0;
            bool isRead = (packet.RequestType & 0x80) != 0;
            int index = packet.Index;
            string text = isRead ? null : Encoding.UTF8.GetString(buffer, 0, length);

            switch (packet.Request)
            {
                case GetString:
                    if (index < 0 || index > 3) return false;
                    return Answer(Encoding.UTF8.GetBytes(strings[index] ?? ""), buffer, length, out transferred);
                case SetString:
                    if (ClipVersion == 1 || index < 3 || index > 5) return false;
                    strings[index] = text;
                    break;
                case GetBattery:
                    return Answer(new[] { (byte)BatteryLevel, (byte)BatteryChargeProgress }, buffer, length, out transferred);
                case GetSetting:
                    if (!IsSetting(index)) return false;
                    return Answer(BitConverter.GetBytes(settings[index]), buffer, length, out transferred);
                case SetSetting:
                    if (!IsSetting(index) || length != 4) return false;
                    settings[index] = BitConverter.ToInt32(buffer, 0);
                    break;
                case GetClock:
                    return Answer(BitConverter.GetBytes(Clock), buffer, length, out transferred);
                case SetClock:
                    clockOffset = BitConverter.ToUInt32(buffer, 0) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    break;
                case Select:
                    var selected = Prepare(text);
                    if (selected == null) return false;
                    readBuffer = selected;
                    break;
                case ReadSize:
                    return Answer(BitConverter.GetBytes(readBuffer.Length), buffer, length, out transferred);
                case ReadChunk:
                    int offset = (ushort)packet.Value * ChunkSize;
                    if (offset > readBuffer.Length) return false;
                    return Answer(readBuffer.Skip(offset).Take(ChunkSize).ToArray(), buffer, length, out transferred);
                case Delete:
                    if (!DeleteEntry(text)) return false;
                    break;
                case FirmwareBegin:
                    firmwareImage = new MemoryStream();
                    break;
                case FirmwareChunk:
                    if (firmwareImage == null) return false;
                    firmwareImage.Write(buffer, 0, length);
                    break;
                case FirmwareEnd:
                    if (!InstallFirmware()) return false;
                    break;
                case Command:
                    break;
                default:
                    return false;
            }
            transferred = isRead ? 0 : length;
            return true;
        }

        private bool IsSetting(int id) => id >= 0 && id < (ClipVersion == 1 ? Clip1SettingCount : SettingCount);

        private static bool Answer(byte[] data, byte[] buffer, int length, out int transferred)
        {
            transferred = Math.Min(data.Length, length);
            Array.Copy(data, buffer, transferred);
            return true;
        }

        private string FullPath(string path) => Path.Combine(PhotoFolder, path.TrimStart('/'));

        /// <summary>"list", "file PATH" or, on a Clip 2, "property NAME".</summary>
        private byte[] Prepare(string what)
        {
            if (what == "list")
            {
                var files = Directory.GetFiles(PhotoFolder, "*", SearchOption.AllDirectories)
                    .Select(f => f.Substring(PhotoFolder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'))
                    .OrderBy(f => f, StringComparer.Ordinal);
                return Encoding.UTF8.GetBytes(string.Join("\n", files));
            }
            if (what.StartsWith("file "))
            {
                var path = FullPath(what.Substring(5));
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            if (what.StartsWith("property ") && ClipVersion == 2)
            {
                string name = what.Substring(9), json;
                switch (name)
                {
                    case "DeviceName": json = "\"" + DeviceName + "\""; break;
                    case "Networks": json = "[]"; break;
                    case "BSS": json = "null"; break;
                    case "Status": json = "{\"battery\":" + BatteryLevel + ",\"firmware\":\"" + FirmwareVersion + "\"}"; break;
                    default: return null;
                }
                return Encoding.UTF8.GetBytes("{\"" + name + "\":" + json + "}");
            }
            return null;
        }

        /// <summary>"file PATH", "dir PATH" or "all".</summary>
        private bool DeleteEntry(string what)
        {
            if (what == "all")
            {
                foreach (var file in Directory.GetFiles(PhotoFolder)) File.Delete(file);
                foreach (var dir in Directory.GetDirectories(PhotoFolder)) Directory.Delete(dir, true);
                return true;
            }
            if (what.StartsWith("file ") && File.Exists(FullPath(what.Substring(5))))
            {
                File.Delete(FullPath(what.Substring(5)));
                return true;
            }
            if (what.StartsWith("dir ") && Directory.Exists(FullPath(what.Substring(4))))
            {
                Directory.Delete(FullPath(what.Substring(4)), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An image is "SYDETRA-FW vX.Y.Z" on its first line. A Clip 2 unpacks a gzipped image
        /// itself; a Clip 1 refuses one.
        /// </summary>
        private bool InstallFirmware()
        {
            byte[] image = firmwareImage.ToArray();
            firmwareImage = null;
            if (ClipVersion == 2 && image.Length > 2 && image[0] == 0x1f && image[1] == 0x8b)
            {
                using (var unpacked = new MemoryStream())
                {
                    using (var gzip = new GZipStream(new MemoryStream(image), CompressionMode.Decompress))
                        gzip.CopyTo(unpacked);
                    image = unpacked.ToArray();
                }
            }
            string header = Encoding.ASCII.GetString(image, 0, Math.Min(image.Length, 64)).Split('\n')[0];
            if (!header.StartsWith(FirmwareMagic)) return false;
            strings[2] = header.Substring(FirmwareMagic.Length).Trim();
            return true;
        }
    }
}
