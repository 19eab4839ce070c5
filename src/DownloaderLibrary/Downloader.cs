using System;
using System.IO;
using System.Net;
using System.Threading;
using BelvivikServiceLibrary;

namespace DownloaderLibrary
{
    /// <summary>
    /// Transfers one url over HTTP on a worker thread, with the credentials that DownloadSecurity holds for it
    /// </summary>
    public class Downloader : IDisposable
    {
        public delegate void DownloadComplete(bool success);
        public delegate void UploadComplete(bool success);
        public delegate void ProgressChanged(int percentComplete, long bytesTransferred, long bytesTotal);

        public event DownloadComplete DownloadCompleteEvent;
        public event UploadComplete UploadCompleteEvent;
        public event ProgressChanged ProgressChangedEvent;

        /// <summary>
        /// Why the last transfer failed; empty when it succeeded
        /// </summary>
        public string ErrorMessage = string.Empty;

        private const int BlockSize = 65536;
        private const string CancelledMessage = "The transfer was cancelled.";

        private IWebProxy proxy;
        private string url;
        private volatile bool cancelled;
        private HttpWebRequest request;
        private Thread worker;

        public Downloader(IWebProxy proxy, string url)
        {
            this.proxy = proxy;
            this.url = url;
        }

        /// <summary>
        /// Starts getting the url into fileName; false when it could not start
        /// </summary>
        public bool Download(bool silentMode, string fileName)
        {
            return this.Start("GET", fileName, null);
        }

        /// <summary>
        /// Starts putting the bytes of fileName at the url; false when it could not start
        /// </summary>
        public bool Upload(bool silentMode, string fileName)
        {
            if (!File.Exists(fileName))
            {
                this.ErrorMessage = "File not found: " + fileName;
                return false;
            }

            return this.Start("PUT", fileName, null);
        }

        /// <summary>
        /// Starts sending data to the url with the given method; false when it could not start
        /// </summary>
        public bool UploadData(bool silentMode, string method, byte[] data)
        {
            return this.Start(method, null, data);
        }

        public void CancelDownload()
        {
            this.Cancel();
        }

        public void CancelUpload()
        {
            this.Cancel();
        }

        public void Dispose()
        {
            this.Cancel();
        }

        private void Cancel()
        {
            this.cancelled = true;

            HttpWebRequest current = this.request;

            if (current != null)
            {
                current.Abort();
            }
        }

        private bool Start(string method, string fileName, byte[] data)
        {
            Uri uri;

            if (this.worker != null && this.worker.IsAlive)
            {
                this.ErrorMessage = "A transfer is already under way.";
                return false;
            }

            if (!TryGetWebAddress(this.url, out uri))
            {
                this.ErrorMessage = "Not an http or https address: " + this.url;
                return false;
            }

            this.ErrorMessage = string.Empty;
            this.worker = new Thread(delegate() { this.Transfer(uri, method, fileName, data); });
            this.worker.IsBackground = true;
            this.worker.Start();

            return true;
        }

        /// <summary>
        /// True when url is an absolute http or https address
        /// </summary>
        internal static bool TryGetWebAddress(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void Transfer(Uri uri, string method, string fileName, byte[] data)
        {
            bool download = method == "GET";
            bool success = false;
            string partialFileName = null;

            try
            {
                this.request = (HttpWebRequest)WebRequest.Create(uri);
                this.request.Method = method;
                this.request.Credentials = DownloadSecurity.GetCredentials(uri);
                this.request.PreAuthenticate = true;

                if (this.proxy != null)
                {
                    this.request.Proxy = this.proxy;
                }

                if (this.cancelled)
                {
                    throw new WebException(CancelledMessage);
                }

                if (!download)
                {
                    using (Stream source = data != null ? (Stream)new MemoryStream(data) : File.OpenRead(fileName))
                    {
                        this.request.ContentLength = source.Length;

                        using (Stream target = this.request.GetRequestStream())
                        {
                            this.Copy(source, target, source.Length);
                        }
                    }
                }

                using (WebResponse response = this.request.GetResponse())
                {
                    if (download)
                    {
                        partialFileName = fileName;

                        using (Stream source = response.GetResponseStream())
                        using (FileStream target = new FileStream(fileName, FileMode.Create))
                        {
                            this.Copy(source, target, response.ContentLength);
                        }
                    }
                }

                success = true;
            }
            catch (Exception e)
            {
                this.ErrorMessage = e.Message;
            }

            if (this.cancelled)
            {
                success = false;
                this.ErrorMessage = CancelledMessage;
            }

            if (!success)
            {
                CommonFunctions.DeleteFileSafe(partialFileName);
            }

            this.request = null;

            if (download && this.DownloadCompleteEvent != null)
            {
                this.DownloadCompleteEvent(success);
            }
            else if (!download && this.UploadCompleteEvent != null)
            {
                this.UploadCompleteEvent(success);
            }
        }

        private void Copy(Stream source, Stream target, long total)
        {
            byte[] buffer = new byte[BlockSize];
            long transferred = 0;
            int count;

            while (!this.cancelled && (count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, count);
                transferred += count;

                if (this.ProgressChangedEvent != null)
                {
                    this.ProgressChangedEvent(total > 0 ? (int)(transferred * 100 / total) : 0, transferred, total);
                }
            }

            if (this.cancelled)
            {
                throw new WebException(CancelledMessage);
            }
        }
    }
}
