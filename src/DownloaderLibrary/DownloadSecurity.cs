using System;
using System.Collections.Generic;
using System.Net;

namespace DownloaderLibrary
{
    /// <summary>
    /// Remembers the credentials to use for each server (scheme, host and port)
    /// </summary>
    public class DownloadSecurity
    {
        private static Dictionary<string, ICredentials> credentialsByServer = new Dictionary<string, ICredentials>();

        /// <summary>
        /// Remembers the credentials for the server of the url, replacing earlier ones; a malformed url throws
        /// </summary>
        public static void AddCredentials(string url, ICredentials credentials)
        {
            string server = GetServer(new Uri(url));

            lock (credentialsByServer)
            {
                credentialsByServer[server] = credentials;
            }
        }

        /// <summary>
        /// Gets the credentials remembered for the server of the url, or null
        /// </summary>
        public static ICredentials GetCredentials(Uri url)
        {
            ICredentials credentials;

            lock (credentialsByServer)
            {
                credentialsByServer.TryGetValue(GetServer(url), out credentials);
            }

            return credentials;
        }

        private static string GetServer(Uri url)
        {
            return url.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        }
    }
}
