/*
 * Tests the Updater singleton. A download from a one-shot local HTTP server must report progress,
 * completion and failure through UpdateEvent. A product's URL and MD5 are read from an XML
 * manifest, falling back to the G2 entries. A file's MD5 is returned as hex, or null when the file
 * is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PresenterDownloadDriver.Updater;
using Xunit;

namespace PresenterDownloadDriver.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void DownloadURLFileSavesTheFileAndReportsProgress()
        {
            byte[] payload = new byte[200000];
            new System.Random(1).NextBytes(payload);
            // Binding to port 0 makes the OS pick a free port; the probe then stops so the
            // HttpListener can claim that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = $"http://127.0.0.1:{port}/installer.exe";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The thread answers one request only. The content length gives the client a total
            // size to compute percentages from.
            new Thread(() =>
            {
                HttpListenerResponse response = listener.GetContext().Response;
                response.ContentLength64 = payload.Length;
                response.OutputStream.Write(payload, 0, payload.Length);
                response.Close();
            }).Start();

            string saved = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            List<int> percents = new List<int>();
            int completed = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            ManualResetEvent failed = new ManualResetEvent(false);
            // The handler may run on another thread, so the list is locked and the count is
            // incremented atomically. Only the first completion sets done, and any extra ones show
            // up in the count.
            System.EventHandler<UpdaterEventArgs> handler = (sender, e) =>
            {
                if (e.Event == UpdaterEvent.DownloadProcess)
                    lock (percents) percents.Add(e.Percent);
                else if (e.Event == UpdaterEvent.DownloadCompleted && Interlocked.Increment(ref completed) == 1)
                    done.Set();
                else if (e.Event == UpdaterEvent.DownloadFailed)
                    failed.Set();
            };
            Updater.Updater.Instance.UpdateEvent += handler;
            try
            {
                Updater.Updater.Instance.DownloadURLFile(url, saved);
                Assert.True(done.WaitOne(10000));
                Assert.Equal(payload, File.ReadAllBytes(saved));
                // Progress reports may still be arriving after done is set, so the test waits up
                // to five seconds for a 100 report.
                Assert.True(SpinWait.SpinUntil(() => { lock (percents) return percents.Contains(100); }, 5000));
                Assert.Equal(1, completed);
                Assert.Contains(0, percents);

                // With the listener closed, the second download must fail, and completed staying
                // at 1 shows that a failure raises no completion event.
                listener.Close();
                Updater.Updater.Instance.DownloadURLFile(url, saved);
                Assert.True(failed.WaitOne(10000));
                Assert.Equal(1, completed);
            }
            finally
            {
                Updater.Updater.Instance.UpdateEvent -= handler;
                listener.Close();
                File.Delete(saved);
            }
        }

        [Fact]
        public void GetDownloadUrlFindsTheProductThenG2ElseFails()
        {
            string manifest = Path.GetTempFileName();
            try
            {
                File.WriteAllText(manifest, "<products><P1_url>http://a/p1.exe</P1_url><P1_md5>m1</P1_md5>" +
                    "<G2_url>http://a/g2.exe</G2_url><G2_md5>m2</G2_md5></products>");
                string url = null, md5 = null;
                // Lower-case "p1" still finds the P1_url and P1_md5 tags.
                Assert.True(Updater.Updater.Instance.GetDownloadUrl(manifest, "p1", ref url, ref md5));
                Assert.Equal(new[] { "http://a/p1.exe", "m1" }, new[] { url, md5 });
                // A product with no tags of its own gets the G2 URL and MD5.
                Assert.True(Updater.Updater.Instance.GetDownloadUrl(manifest, "P9", ref url, ref md5));
                Assert.Equal(new[] { "http://a/g2.exe", "m2" }, new[] { url, md5 });

                File.WriteAllText(manifest, "<products><P1_url>http://a/p1.exe</P1_url><P1_md5>m1</P1_md5></products>");
                // Without G2 entries, an unknown product makes the lookup return false.
                Assert.False(Updater.Updater.Instance.GetDownloadUrl(manifest, "P9", ref url, ref md5));
            }
            finally
            {
                File.Delete(manifest);
            }
        }

        [Fact]
        public void GetMD5FromFileHashesOrGivesNull()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            // The expected value is the standard MD5 digest of "abc", written as 32 lower-case hex
            // digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Updater.Updater.Instance.GetMD5FromFile(file));
            File.Delete(file);
            // Once the file is gone, the method returns null instead of throwing.
            Assert.Null(Updater.Updater.Instance.GetMD5FromFile(file));
        }
    }
}
