// Stand-in for AppLimit.NetSparkle (not served here): a loop that reads the appcast (an RSS feed
// whose items carry an enclosure with sparkle:version and url) and offers a newer version than the
// running program's.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Timer = System.Threading.Timer;

namespace AppLimit.NetSparkle
{
    public class Sparkle
    {
        private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly string appcastUrl;
        private Timer timer;

        public Sparkle(string appcastUrl)
        {
            this.appcastUrl = appcastUrl;
        }

        public bool ShowDiagnosticWindow { get; set; }

        public void StartLoop(bool doInitialCheck, bool forceInitialCheck, TimeSpan checkFrequency)
        {
            StopLoop();
            // forceInitialCheck is ignored here; in NetSparkle it makes the first check run even
            // if the last one was recent.
            timer = new Timer(state => CheckForUpdates(), null, doInitialCheck ? TimeSpan.Zero : checkFrequency, checkFrequency);
        }

        public void StopLoop()
        {
            timer?.Dispose();
            timer = null;
        }

        private void CheckForUpdates()
        {
            try
            {
                string feed;
                using (var client = new WebClient())
                    feed = client.DownloadString(appcastUrl);

                var newest = XDocument.Parse(feed).Descendants("enclosure")
                    .Select(e => new { Version = Version.Parse((string)e.Attribute(SparkleNs + "version")), Url = (string)e.Attribute("url") })
                    .OrderByDescending(e => e.Version).FirstOrDefault();
                var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;

                if (newest != null && newest.Version > current &&
                    MessageBox.Show("Version " + newest.Version + " is available (you have " + current + "). Download it now?",
                        "Software Update", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // A Yes only opens the URL here, whereas NetSparkle shows its own update
                    // window and downloads the update itself.
                    Process.Start(newest.Url);
                }
            }
            catch (Exception e)
            {
                if (ShowDiagnosticWindow) MessageBox.Show(e.Message, "Software Update");
            }
        }
    }
}
