/*
 * Models one node in a site's resource tree (a file, folder, site or document library), with
 * serializable metadata, parent and child links, and blocking download and upload operations.
 * Download and Upload each hold a per-instance lock, create a Downloader for the resource Url,
 * register the site's credentials and start the transfer. Each then blocks on a ManualResetEvent
 * until the Downloader's completion callback stores the result and signals it. The callbacks reach
 * the waiting call through the NonSerialized downloadState or uploadState field, which exists only
 * while a transfer runs and which the Cancel methods read. Started, progress and completed
 * notifications go to static events shared by all resources and are suppressed in SilentMode,
 * while a per-call ProgressUpdate delegate gets progress either way.
 */
using System;
using System.Diagnostics;
using System.ComponentModel.Design;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using DownloaderLibrary;
using DownloaderLibrary.Dialogs;
using BelvivikServiceLibrary;

namespace SharePointLibrary
{
    [Serializable]
    public class SharePointResource
    {
        /// <summary>
        /// Lives for one Download call: the calling thread creates it and waits, while the
        /// Downloader callbacks write Result and signal DownloadSyncEvent through it.
        /// </summary>
        private class DownloadState
        {
            internal DownloadArgs Args;
            internal Downloader Downloader;
            internal ManualResetEvent DownloadSyncEvent;
            internal bool Result;
        }

        /// <summary>
        /// Upload's counterpart of DownloadState, filled and cleared the same way by Upload and its
        /// callbacks.
        /// </summary>
        private class UploadState
        {
            internal UploadArgs Args;
            internal Downloader Downloader;
            internal ManualResetEvent UploadSyncEvent;
            internal bool Result;
        }

        /// <summary>
        /// Upload sends data only for FILE and FOLDER; SITE and DOCUMENT_LIBRARY complete at once
        /// without any request.
        /// </summary>
        public enum ResourceType
        {
            FILE, 
            FOLDER,
            SITE, 
            DOCUMENT_LIBRARY
        }; 
        public ResourceType TypeOfResource;

        /// <summary>
        /// Walked upward by IsCircular; null marks the top of the tree.
        /// </summary>
        public SharePointResource Parent;

        // each resource belongs to a site: it 
        // will never have a null value
        public SharePointSite Site;  

        /// <summary>
        /// Passed to Downloader as the transfer target and used as the key when the site's
        /// credentials are registered.
        /// </summary>
        public string Url = string.Empty;

        public string Name = string.Empty;
        public string OriginalFileLocation = string.Empty;
        public string Author = string.Empty;
        public DateTime LastModified;
        public long Size;

        /// <summary>
        /// Trace.Assert is conditional on the TRACE symbol, so in builds without it a null site is
        /// stored with no check.
        /// </summary>
        public SharePointResource(SharePointSite site)
        {
            Trace.Assert(site != null);
            this.Site = site;
        }
        
        // desktop only fields

        [NonSerialized]
        private DownloadState downloadState;

        /// <summary>
        /// Passed to every download event and kept in DownloadState; SilentMode hides the static
        /// events, but ProgressUpdate is still called.
        /// </summary>
        public class DownloadArgs
        {
            public SharePointResource Resource;
            public string DestinationFileName;
            public long Revision;
            public bool SilentMode;
            public ProgressUpdate ProgressUpdate;
            public bool Cancelled;
        }

        /// <summary>
        /// BinaryFormatter does not restore NonSerialized fields, so after loading this is null and
        /// Download creates a new lock object before using it.
        /// </summary>
        [NonSerialized]
        private object downloadLock = new object();

        /// <summary>
        /// The handlers are static, so a subscriber is told about every resource's downloads, not
        /// just one instance's.
        /// </summary>
        public delegate void DownloadStartedDeleg(DownloadArgs args);
        private static event DownloadStartedDeleg downloadStartedHandlers;
        /// <summary>
        /// On a static member, Synchronized accessors lock on the type, so concurrent subscribe and
        /// unsubscribe calls cannot lose a handler.
        /// </summary>
        public static event DownloadStartedDeleg DownloadStartedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                downloadStartedHandlers += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                downloadStartedHandlers -= value;
            }
        }
        /// <summary>
        /// Skipped when nobody has subscribed, args is null or the call is silent.
        /// </summary>
        private void SendDownloadStartedEvent(DownloadArgs args)
        {
            if (downloadStartedHandlers != null && args != null && (!args.SilentMode))
            {
                downloadStartedHandlers(args);
            }
        }

        public delegate void DownloadCompletedDeleg(DownloadArgs args, SharePointReturnStatus R);
        private static event DownloadCompletedDeleg downloadCompletedHandlers;
        public static event DownloadCompletedDeleg DownloadCompletedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                downloadCompletedHandlers += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                downloadCompletedHandlers -= value;
            }
        }
        /// <summary>
        /// Raised from both the success path and the exception path of Download, with the same
        /// rules for skipping as the started event.
        /// </summary>
        private void SendDownloadCompletedEvent(DownloadArgs args, SharePointReturnStatus R)
        {
            if (downloadCompletedHandlers != null && args != null && (!args.SilentMode))
            {
                downloadCompletedHandlers(args, R);
            }
        }

        public delegate void DownloadProgressDeleg(DownloadArgs args, int percentComplete, long bytesSent, long totalBytes);
        private static event DownloadProgressDeleg downloadProgressHandlers;
        public static event DownloadProgressDeleg DownloadProgressEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                downloadProgressHandlers += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                downloadProgressHandlers -= value;
            }
        }
        /// <summary>
        /// Progress goes out two ways: through the static event, which SilentMode suppresses, and
        /// through the caller's ProgressUpdate. ProgressUpdate runs even when silent, but only when
        /// args.Resource is set, and it receives that resource's Name.
        /// </summary>
        private void SendDownloadProgressEvent(DownloadArgs args, int percentComplete, long bytesSent, long totalBytes)
        {
            if (downloadProgressHandlers != null && args != null && (!args.SilentMode))
            {
                downloadProgressHandlers(args, percentComplete, bytesSent, totalBytes);
            }

            if (args != null && args.ProgressUpdate != null && args.Resource != null)
            {
                args.ProgressUpdate(args.Resource.Name, percentComplete, bytesSent, totalBytes);
            }
        }

        /// <summary>
        /// Does not take downloadLock, which Download holds for the whole transfer, so it can run
        /// while Download is blocked; with no transfer running, or no Downloader created yet, it
        /// does nothing.
        /// </summary>
        public void DownloadCancel()
        {
            // read once: Download clears it on its own thread
            DownloadState state = downloadState;
            Downloader downloader = state != null ? state.Downloader : null;

            if (downloader != null)
            {
                downloader.CancelDownload();
            }
        }

        /// <summary>
        /// A second call on the same resource waits on downloadLock until the first returns. The
        /// started event fires first and the completed event follows, on success or after a caught
        /// exception; an exception is logged and its message copied into ErrorMessage.
        /// </summary>
        public SharePointReturnStatus Download(DownloadArgs args)
        {
            if (downloadLock == null)
            {
                downloadLock = new object();
            }

            lock (downloadLock)
            {
                // A fresh state for each call. The callbacks find it through this field, so it is
                // set before the Downloader is created and subscribed.
                downloadState = new DownloadState();
                downloadState.Args = args;

                SharePointReturnStatus R = new SharePointReturnStatus();

                SendDownloadStartedEvent(args);

                try
                {
                    downloadState.Downloader = new Downloader(null, this.Url);

                    if (this.Site != null)
                    {
                        // Credentials are registered again here, for this resource's own Url.
                        DownloadSecurity.AddCredentials(this.Url, this.Site.Credentials);
                    }

                    // Created unsignalled before subscribing: DownloadComplete ignores any
                    // callback while this is null, so the event must exist before the transfer can
                    // finish.
                    downloadState.DownloadSyncEvent = new ManualResetEvent(false);

                    downloadState.Downloader.DownloadCompleteEvent += new Downloader.DownloadComplete(this.DownloadComplete);
                    downloadState.Downloader.ProgressChangedEvent += new Downloader.ProgressChanged(this.DownloadProgressChanged);

                    // When Download returns false the event is set here, so WaitOne does not wait
                    // for a callback; Result then stays false unless a callback has already set
                    // it.
                    if (!downloadState.Downloader.Download(
                        args.SilentMode,
                        args.DestinationFileName))
                    {
                        downloadState.DownloadSyncEvent.Set();
                    }

                    // Blocks with no timeout until DownloadComplete or the branch above signals.
                    downloadState.DownloadSyncEvent.WaitOne();

                    // Read after the wait, because DownloadComplete writes Result before it sets
                    // the event.
                    R.Result = downloadState.Result;

                    SendDownloadCompletedEvent(args, R);
                }
                catch (Exception e)
                {
                    SPLogging.Log(e);
                    R.ErrorMessage = e.Message;
                    SendDownloadCompletedEvent(args, R);
                }
                finally
                {
                    // The event is closed and cleared first, so a late DownloadComplete sees null
                    // and does nothing; the handlers are then detached before the Downloader is
                    // disposed.
                    if (downloadState.DownloadSyncEvent != null)
                    {
                        downloadState.DownloadSyncEvent.Close();
                        downloadState.DownloadSyncEvent = null;
                    }

                    if (downloadState.Downloader != null)
                    {
                        // A new delegate removes the earlier one, because delegates compare equal
                        // when their target and method match.
                        downloadState.Downloader.DownloadCompleteEvent -= new Downloader.DownloadComplete(this.DownloadComplete);
                        downloadState.Downloader.ProgressChangedEvent -= new Downloader.ProgressChanged(this.DownloadProgressChanged);
                        downloadState.Downloader.Dispose();
                        downloadState.Downloader = null;
                    }
                }

                // Cleared after every call, so DownloadCancel and any late progress or completion
                // callback see no active transfer.
                downloadState = null;

                return R;
            }
        }

        /// <summary>
        /// Progress that arrives while no download is active is dropped.
        /// </summary>
        protected virtual void DownloadProgressChanged(int percentComplete, long bytesTransferred, long bytesTotal)
        {
            if (this.downloadState != null)
            {
                SendDownloadProgressEvent(downloadState.Args, percentComplete, bytesTransferred, bytesTotal);
            }
        }

        /// <summary>
        /// Result is stored before Set because the waiting Download reads it as soon as it wakes.
        /// </summary>
        protected virtual void DownloadComplete(bool success)
        {
            if (this.downloadState != null && this.downloadState.DownloadSyncEvent != null)
            {
                this.downloadState.Result = success;
                this.downloadState.DownloadSyncEvent.Set();
            }
        }

        [NonSerialized]
        SharePointResource.UploadState uploadState;

        /// <summary>
        /// Like downloadLock, this is null after BinaryFormatter loading and Upload recreates it.
        /// </summary>
        [NonSerialized]
        private object uploadLock = new object();

        /// <summary>
        /// Same role as DownloadArgs; SourceFileName is the local file that a FILE upload reads.
        /// </summary>
        public class UploadArgs
        {
            public SharePointResource Resource;
            public string SourceFileName;
            public bool SilentMode;
            public ProgressUpdate ProgressUpdate;
            public bool Cancelled;
        }

        /// <summary>
        /// Used for both directions; fileName receives the resource's Name, not a local path.
        /// </summary>
        public delegate void ProgressUpdate(string fileName, int percentComplete, long bytesSent, long totalBytes);

        public delegate void UploadStartedDeleg(UploadArgs args);
        private static event UploadStartedDeleg uploadStartedHandlers;
        public static event UploadStartedDeleg UploadStartedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                uploadStartedHandlers += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                uploadStartedHandlers -= value;
            }
        }
        private void SendUploadStartedEvent(UploadArgs args)
        {
            if (uploadStartedHandlers != null && args != null && (!args.SilentMode))
            {
                uploadStartedHandlers(args);
            }
        }

        public delegate void UploadCompletedDeleg(UploadArgs args, SharePointReturnStatus R);

        private static event UploadCompletedDeleg uploadCompletedHandlers;
        public static event UploadCompletedDeleg UploadCompletedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                uploadCompletedHandlers += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                uploadCompletedHandlers -= value;
            }
        }
        /// <summary>
        /// Raised from both the normal path and the exception path of Upload, with the same rules
        /// for skipping as the started event.
        /// </summary>
        private void SendUploadCompletedEvent(UploadArgs args, SharePointReturnStatus R)
        {
            if (uploadCompletedHandlers != null && args != null && (!args.SilentMode))
            {
                uploadCompletedHandlers(args, R);
            }
        }

        public delegate void UploadProgressDeleg(UploadArgs args, int percentComplete, long bytesSent, long totalBytes);

        private static event UploadProgressDeleg uploadProgressHandlers;
        public static event UploadProgressDeleg UploadProgressEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                uploadProgressHandlers += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                uploadProgressHandlers -= value;
            }
        }
        private void SendUploadProgressEvent(UploadArgs args, int percentComplete, long bytesSent, long totalBytes)
        {
            if (uploadProgressHandlers != null && args != null && (!args.SilentMode))
            {
                uploadProgressHandlers(args, percentComplete, bytesSent, totalBytes);
            }

            if (args != null && args.ProgressUpdate != null && args.Resource != null)
            {
                args.ProgressUpdate(args.Resource.Name, percentComplete, bytesSent, totalBytes);
            }
        }

        /// <summary>
        /// Like DownloadCancel, it takes no lock and does nothing when no upload is running.
        /// </summary>
        public void UploadCancel()
        {
            // read once: Upload clears it on its own thread
            UploadState state = uploadState;
            Downloader downloader = state != null ? state.Downloader : null;

            if (downloader != null)
            {
                downloader.CancelUpload();
            }
        }

        /// <summary>
        /// Follows the same sequence as Download, but chooses the request by TypeOfResource.
        /// ErrorMessage comes from the Downloader on the normal path and from the exception
        /// otherwise.
        /// </summary>
        public SharePointReturnStatus Upload(UploadArgs args)
        {
            if (uploadLock == null)
            {
                uploadLock = new object();
            }

            lock (uploadLock)
            {
                uploadState = new UploadState();
                uploadState.Args = args;

                SharePointReturnStatus R = new SharePointReturnStatus();

                SendUploadStartedEvent(args);

                try
                {
                    uploadState.Downloader = new Downloader(null, this.Url);

                    if (this.Site != null)
                    {
                        DownloadSecurity.AddCredentials(this.Url, this.Site.Credentials);
                    }

                    uploadState.UploadSyncEvent = new ManualResetEvent(false);

                    uploadState.Downloader.UploadCompleteEvent += new Downloader.UploadComplete(this.UploadComplete);
                    uploadState.Downloader.ProgressChangedEvent += new Downloader.ProgressChanged(this.UploadProgressChanged);

                    string tempFileName = null;

                    switch (this.TypeOfResource)
                    {
                        case ResourceType.FILE:
                            try
                            {
                                // The source is copied to a temporary file and that copy is
                                // uploaded. If the copy fails, the partial temporary file is
                                // removed and the original source file is uploaded instead.
                                tempFileName = IOServices.GetTempFileName();

                                System.IO.File.Copy(args.SourceFileName, tempFileName, true);
                            }
                            catch (Exception uploadException)
                            {
                                SPLogging.Log(uploadException);
                                CommonFunctions.DeleteFileSafe(tempFileName);
                                tempFileName = null;
                            }

                            // A false return means no completion callback is awaited, so the event
                            // is set here and Result stays false.
                            if (!uploadState.Downloader.Upload(
                                args.SilentMode,
                                tempFileName != null ? tempFileName : args.SourceFileName))
                            {
                                uploadState.UploadSyncEvent.Set();
                            }
                            break;
                        case ResourceType.FOLDER:
                            // The folder is created with a WebDAV MKCOL request and an empty body.
                            if (!uploadState.Downloader.UploadData(args.SilentMode, "MKCOL", new byte[0]))
                            {
                                uploadState.UploadSyncEvent.Set();
                            }
                            break;
                        // The other types send nothing: the event is set at once and Result stays
                        // false.
                        default:
                            uploadState.UploadSyncEvent.Set();
                            break;
                    }

                    uploadState.UploadSyncEvent.WaitOne();

                    // The temporary copy is deleted only after the wait, once the Downloader has
                    // finished with it.
                    if (tempFileName != null)
                    {
                        CommonFunctions.DeleteFileSafe(tempFileName);
                    }

                    // Taken from the Downloader even on success, so R carries whatever message the
                    // Downloader left.
                    R.ErrorMessage = this.uploadState.Downloader.ErrorMessage;
                    R.Result = uploadState.Result;

                    SendUploadCompletedEvent(args, R);
                }
                catch (Exception e)
                {
                    SPLogging.Log(e);
                    R.ErrorMessage = e.Message;
                    SendUploadCompletedEvent(args, R);
                }
                finally
                {
                    if (uploadState.UploadSyncEvent != null)
                    {
                        uploadState.UploadSyncEvent.Close();
                        uploadState.UploadSyncEvent = null;
                    }

                    if (uploadState.Downloader != null)
                    {
                        uploadState.Downloader.UploadCompleteEvent -= new Downloader.UploadComplete(this.UploadComplete);
                        uploadState.Downloader.ProgressChangedEvent -= new Downloader.ProgressChanged(this.UploadProgressChanged);
                        uploadState.Downloader.Dispose();
                        uploadState.Downloader = null;
                    }
                }

                uploadState = null;

                return R;
            }
        }

        /// <summary>
        /// Progress that arrives while no upload is active is dropped.
        /// </summary>
        protected virtual void UploadProgressChanged(int percentComplete, long bytesTransferred, long bytesTotal)
        {
            if (this.uploadState != null)
            {
                SendUploadProgressEvent(this.uploadState.Args, percentComplete, bytesTransferred, bytesTotal);
            }
        }

        /// <summary>
        /// Result is written before Set for the same reason as in DownloadComplete.
        /// </summary>
        protected virtual void UploadComplete(bool success)
        {
            if (this.uploadState != null && this.uploadState.UploadSyncEvent != null)
            {
                this.uploadState.Result = success;
                this.uploadState.UploadSyncEvent.Set();
            }
        }

        /// <summary>
        /// Delegates to the owning site; with no site it returns a new status with its default
        /// values.
        /// </summary>
        public SharePointReturnStatus CreateFolder()
        {
            if (this.Site != null)
            {
                return this.Site.CreateFolder(this);
            }

            return new SharePointReturnStatus();
        }

        /// <summary>
        /// Same pattern as CreateFolder, using the site's DeleteResource.
        /// </summary>
        public SharePointReturnStatus Delete()
        {
            if (this.Site != null)
            {
                return this.Site.DeleteResource(this);
            }

            return new SharePointReturnStatus();
        }

        /// <summary>
        /// Walks depth first, each parent before its children, and appends to the caller's list
        /// without clearing it. Example: a root with children A (holding A1) and B adds root, A,
        /// A1, B.
        /// </summary>
        public void GetResources(List<SharePointResource> resources)
        {
            resources.Add(this);

            foreach (SharePointResource S in this.ChildResources)
            {
                S.GetResources(resources);
            }
        }

        /// <summary>
        /// Children are serialized with the resource, so a saved tree keeps its shape.
        /// </summary>
        public List<SharePointResource> ChildResources = new List<SharePointResource>();

        public SharePointReturnStatus LastResult;

        /// <summary>
        /// Compares each node only with its direct parent and then recurses up the chain, so it
        /// reports any adjacent pair that shares a Url or UniqueID. Example: A (Url u1) under B
        /// (u2) under C (u2): A against B differs, then B against C matches, so the result is true.
        /// </summary>
        public bool IsCircular()
        {
            if (this.Parent == null)
            {
                return false;
            }

            if (this.Parent.Url == this.Url || this.Parent.UniqueID == this.UniqueID)
            {
                return true;
            }

            return this.Parent.IsCircular();
        }


        /// <summary>
        /// A null Name gives an empty string.
        /// </summary>
        public override string ToString()
        {
            if (this.Name == null)
            {
                return string.Empty;
            }

            return this.Name;
        }

        /// <summary>
        /// Produces TYPE: Name, LastModified, Author, Size, UniqueID {Url}, with the date formatted
        /// for the current culture.
        /// </summary>
        public string DescriptorString()
        {
            try
            {
                StringBuilder textRepresentation = new StringBuilder();

                textRepresentation.Append(TypeOfResource.ToString());
                textRepresentation.Append(": ");
                textRepresentation.Append(Name);
                textRepresentation.Append(", ");
                textRepresentation.Append(LastModified.ToString());
                textRepresentation.Append(", ");
                textRepresentation.Append(Author);
                textRepresentation.Append(", ");
                textRepresentation.Append(Size.ToString());
                textRepresentation.Append(", ");
                textRepresentation.Append(UniqueID);
                textRepresentation.Append(" {");
                textRepresentation.Append(Url);
                textRepresentation.Append("}");

                return textRepresentation.ToString();
            }
            catch (Exception e)
            {
                // Any exception while building the text is returned as the exception's text
                // instead of being thrown.
                return e.ToString();
            }
        }

        public string ID = string.Empty;
        /// <summary>
        /// One of the two keys that IsCircular compares; DescriptorString also includes it.
        /// </summary>
        public string UniqueID = string.Empty;
    }
}
