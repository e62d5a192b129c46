/*
 * Provides one shared downloader built on a single WebClient, a helper that reads a product's
 * download URL and MD5 from an XML document, and a helper that hashes a file. Callers subscribe to
 * UpdateEvent and call DownloadURLFile. They then receive DownloadProcess events with a
 * percentage, followed by either DownloadCompleted or DownloadFailed, all carried in
 * UpdaterEventArgs. Progress and completion come from the WebClient callbacks wired once in the
 * constructor. The last reported percentage is kept in dlPercent so that only changes are raised.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace PresenterDownloadDriver.Updater
{
    /// <summary>
    /// Updater status
    /// </summary>
    enum UpdaterEvent
    {
        Unknow,
        DownloadStarted,
        DownloadProcess,
        DownloadCompleted,
        Busy,
        GetVersionError,
        LastestEquiped,
        LastestDownloaded,
        DownloadFailed,
    }

    /// <summary>
    /// Updater event arguments
    /// </summary>
    class UpdaterEventArgs : EventArgs
    {
        /// <summary>
        /// Updater event
        /// </summary>
        public UpdaterEvent Event { get; }

        /// <summary>
        /// Download percentage
        /// </summary>
        public int Percent { get; }

        /// <summary>
        /// New version
        /// </summary>
        public string Version { get; }
        /// <summary>
        /// update information
        /// </summary>
        public string Description { get; }


        public UpdaterEventArgs(UpdaterEvent e)
        {
            this.Event = e;
            this.Percent = 0;
        }

        public UpdaterEventArgs(UpdaterEvent e, int percent)
        {
            this.Event = e;
            this.Percent = percent;
        }
        public UpdaterEventArgs(UpdaterEvent e, string version, string description)
        {
            this.Event = e;
            this.Percent = 0;

            this.Version = version;
            this.Description = description;
        }
    }
    class Updater : IDisposable
    {
        private static Updater instance;
        private WebClient dlClient;
        private int dlPercent;

        public EventHandler<UpdaterEventArgs> UpdateEvent;

        /// <summary>
        /// Created on first access and returned on every later access, so all callers share one
        /// WebClient and one UpdateEvent list.
        /// </summary>
        public static Updater Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Updater();
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns true only when at least two matching elements were counted, for example X_url
        /// and X_md5 for product X. The values found are written into downloadurl and md5, which
        /// keep their incoming values when nothing matches.
        /// </summary>
        public bool GetDownloadUrl(string url, string product_typename, ref string downloadurl, ref string md5)
        {
            int step = 0;
            try
            {
                // XDocument.Load runs as soon as the query is built, so a download or parse
                // failure lands in the catch below, and both loops enumerate the same loaded
                // document.
                var elements = from e in (XDocument.Load(url)).Descendants()
                               where e.NodeType == System.Xml.XmlNodeType.Element
                               select new { ElementName = e.Name.ToString(), ElementValue = e.Value };
                // first find product.
                string urlElementName = product_typename + "_url";
                string md5ElementName = product_typename + "_md5";

                foreach (var element in elements)
                {
                    // Names compare case-insensitively, and a later duplicate element overwrites
                    // an earlier value while still adding to step.
                    if (String.Equals(element.ElementName, urlElementName, StringComparison.OrdinalIgnoreCase))
                    {
                        downloadurl = element.ElementValue;
                        step++;
                    }
                    else if (String.Equals(element.ElementName, md5ElementName, StringComparison.OrdinalIgnoreCase))
                    {
                        md5 = element.ElementValue;
                        step++;
                    }
                }
                //can not found the product, find the default product.
                if (step == 0)
                {
                    // The G2 names are tried only when no element of the requested product
                    // matched; a single match, such as a url with no md5, leaves step at 1 and the
                    // result false.
                    urlElementName = "G2_url";
                    md5ElementName = "G2_md5";
                    foreach (var element in elements)
                    {
                        if (String.Equals(element.ElementName, urlElementName, StringComparison.OrdinalIgnoreCase))
                        {
                            downloadurl = element.ElementValue;
                            step++;
                        }
                        else if (String.Equals(element.ElementName, md5ElementName, StringComparison.OrdinalIgnoreCase))
                        {
                            md5 = element.ElementValue;
                            step++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Can not get the download URL{0}", ex.ToString()));
                step = 0;
            }
            if (step < 2)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public Updater()
        {
            this.UpdateEvent = null;

            this.dlClient = new WebClient();
            this.dlPercent = 0;

            // download complete callback.
            this.dlClient.DownloadFileCompleted += (sender, args) =>
            {
                // A cancelled download or one with an error is reported as DownloadFailed without
                // a percentage; success always reports 100.
                if (args.Error != null || args.Cancelled)
                {
                    Trace.WriteLine($"APP download failed: {args.Error}");
                    this.UpdateEvent?.Invoke(sender, new UpdaterEventArgs(UpdaterEvent.DownloadFailed));
                    return;
                }
                Trace.WriteLine("APP download success");
                this.UpdateEvent?.Invoke(sender, new UpdaterEventArgs(UpdaterEvent.DownloadCompleted, 100));

            };

            // download process callback.
            this.dlClient.DownloadProgressChanged += (sender, args) =>
            {
                // Integer percentage of received bytes, computed in long before the cast; 512 of
                // 2048 bytes gives 25, and 0 is used when the server sent no total size.
                int percent = args.TotalBytesToReceive > 0 ? (int)(100 * args.BytesReceived / args.TotalBytesToReceive) : 0;
                // Only changed values are raised, so repeated callbacks with the same percentage
                // produce one event.
                if (percent != this.dlPercent)
                {
                    if (percent >= 100) percent = 100;
                    this.dlPercent = percent;
                    this.UpdateEvent?.Invoke(sender, new UpdaterEventArgs(UpdaterEvent.DownloadProcess, percent));
                }
            };
        }

        public void DownloadURLFile(string url, string pathname)
        {
            Trace.WriteLine("start to download the main program....");

            // A zero-progress event is raised synchronously before the transfer starts, so
            // listeners can reset their display.
            this.UpdateEvent?.Invoke(this, new UpdaterEventArgs(UpdaterEvent.DownloadProcess, 0));

            try
            {
                // Starts the transfer and returns at once; exceptions thrown while starting, such
                // as a malformed URL, are reported as DownloadFailed here rather than through the
                // completion callback.
                this.dlClient.DownloadFileAsync(new Uri(url), pathname);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Download main program error: {0}", e.ToString()));
                this.UpdateEvent?.Invoke(this, new UpdaterEventArgs(UpdaterEvent.DownloadFailed));
            }
        }

        /// <summary>
        /// Returns the MD5 of the file's bytes as 32 lowercase hex characters, two per byte from
        /// the x2 format, or null when the file cannot be opened or read.
        /// </summary>
        public string GetMD5FromFile(string fileName)
        {
            try
            {
                FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] hash = md5.ComputeHash(file);
                file.Close();
                StringBuilder hex = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    hex.Append(hash[i].ToString("x2"));
                }
                return hex.ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetMD5FromFile：" + ex.Message);
            }
            return null;
        }

        public void Dispose()
        {
            this.dlClient.Dispose();
        }
    }
}
