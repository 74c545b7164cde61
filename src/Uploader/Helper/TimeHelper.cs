using System;
using System.Text.RegularExpressions;

namespace SeldeRo.Uploader.Helper
{
    public static class TimeHelper
    {
        public static uint UnixTimestamp()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }

    public static class PhotoHelper
    {
        private static readonly Regex TimestampRegex = new Regex("[0-9]+");

        /// <summary>
        /// Camera files, and the event_ tars made from them, are named after the camera clock
        /// (Unix seconds) when they were taken, for example "1765681800_0001.jpg" gives
        /// "1765681800". A name without digits gives an empty string.
        /// </summary>
        public static string getDateFromFileName(string name)
        {
            Match match = TimestampRegex.Match(name ?? string.Empty);
            return match.Success ? match.Value : string.Empty;
        }
    }
}
