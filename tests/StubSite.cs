/*
 * Builds a separate SharePoint site for each test: a new temp folder with two files, a local HTTP
 * server over that folder on a free loopback port, and an organizer holding a SharePointSite with
 * the server's user name and password. Tests reach files on disk through ServerPath and resources
 * through Find. Each test must dispose the object to stop the server and delete the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SharePointLibrary;
using Xunit;

// the tests share the log file and the static download and upload events
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePointLibrary.Tests
{
    /// <summary>
    /// A site served by the stand-in server from a new folder holding "Shared Documents/Plans/report.txt"
    /// and "Shared Documents/readme.txt", with an organizer that holds it
    /// </summary>
    public class StubSite : IDisposable
    {
        /// <summary>
        /// The GUID "N" format gives 32 hex digits with no dashes, so each instance gets its own
        /// folder.
        /// </summary>
        public string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public SharePointOrganizer Organizer = new SharePointOrganizer();
        public SharePointSite Site;
        private HttpListener listener;

        public StubSite()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped right away so the
            // server can bind to that port.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port + "/";
            freePort.Stop();

            Directory.CreateDirectory(this.ServerPath("Shared Documents/Plans"));
            File.WriteAllText(this.ServerPath("Shared Documents/Plans/report.txt"), "plans");
            File.WriteAllText(this.ServerPath("Shared Documents/readme.txt"), "read me");
            this.listener = SharePointStub.SharePointStub.Start(url, this.Folder, "alice", "secret");
            this.Site = new SharePointSite(url, "alice", "secret");
            this.Organizer.Sites.Add(this.Site);
        }

        public string ServerPath(string path)
        {
            // Paths are written with forward slashes and converted for the local file system; on
            // Windows, "Shared Documents/Plans" becomes Shared Documents\Plans under Folder.
            return Path.Combine(this.Folder, path.Replace('/', Path.DirectorySeparatorChar));
        }

        public SharePointResource Find(string name)
        {
            // Returns the first resource with exactly that name, or null, and finds anything only
            // after UpdateResources has filled the list.
            foreach (SharePointResource resource in this.Organizer.Resources)
            {
                if (resource.Name == name)
                {
                    return resource;
                }
            }

            return null;
        }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted, and the recursive delete also
            // removes any files the tests wrote there.
            this.listener.Stop();
            Directory.Delete(this.Folder, true);
        }
    }
}
