/*
 * Keeps the list of configured SharePoint sites, flattens their resource trees for callers, and
 * saves or loads the whole set to a file with BinaryFormatter. UpdateResources asks each site in
 * turn to refresh. CancelUpdateResources stops that walk before the next site and passes the stop
 * on to the site in progress, which it finds through the shared currentUpdateResourcesSite field.
 * Deserialize limits the types it will build through SitesBinder, then registers every loaded
 * site's credentials for its Url with DownloadSecurity.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel.Design;
using DownloaderLibrary;

namespace SharePointLibrary
{
    /// <summary>
    /// Serializable because Serialize and Deserialize write and read the whole organizer, including
    /// its site list, through BinaryFormatter.
    /// </summary>
    [Serializable]
    public class SharePointOrganizer
    {
        /// <summary>
        /// The values are separate bits, so they can be combined: ALL | RESOURCE gives 0x3.
        /// </summary>
        [Flags]
        public enum SharePointDataType { ALL = 0x1, RESOURCE = 0x2 };

        private List<SharePointSite> sites = new List<SharePointSite>();

        /// <summary>
        /// Setting null is allowed; the next read replaces it with a new empty list, so readers
        /// never get null.
        /// </summary>
        public List<SharePointSite> Sites
        {
            get
            {
                if (sites == null)
                {
                    sites = new List<SharePointSite>();
                }

                return sites;
            }

            set
            {
                sites = value;
            }
        }

        /// <summary>
        /// Built fresh on each read with one entry per site, in site order, so changing the
        /// returned list does not change the sites.
        /// </summary>
        public List<SharePointResource> Roots
        {
            get
            {
                List<SharePointResource> roots = new List<SharePointResource>();

                foreach (SharePointSite siteData in Sites)
                {
                    roots.Add(siteData.Root);
                }

                return roots;
            }
        }

        /// <summary>
        /// Each site appends its own resources to one shared list, so the result is every site's
        /// resources in site order.
        /// </summary>
        public List<SharePointResource> Resources
        {
            get
            {
                List<SharePointResource> resources = new List<SharePointResource>();

                // get the resources for the server
                foreach (SharePointSite siteData in Sites)
                {
                    siteData.GetResources(resources);
                }

                return resources;
            }
        }

        /// <summary>
        /// Set by CancelUpdateResources and reset at the start of each UpdateResources call.
        /// </summary>
        bool cancelUpdateResources = false;
        /// <summary>
        /// The site that UpdateResources is working on; it stays set after the loop ends, so a
        /// later cancel still reaches the last site updated.
        /// </summary>
        SharePointSite currentUpdateResourcesSite = null;

        /// <summary>
        /// Assigning any value, true or false, requests cancellation: the flag becomes true and the
        /// site being updated, if any, is told to stop too.
        /// </summary>
        public bool CancelUpdateResources
        {
            set
            {
                this.cancelUpdateResources = true;

                if (this.currentUpdateResourcesSite != null)
                {
                    this.currentUpdateResourcesSite.CancelUpdateResources = true;
                }
            }
        }

        /// <summary>
        /// Returns a success status unless a site fails. A failing site's status replaces R, so the
        /// last failing site wins, and an exception sets Result false and records it on R. Example:
        /// with three sites, where the second returns false and the third throws, R ends with
        /// Result false, the second site's other fields and the third site's exception.
        /// </summary>
        public SharePointReturnStatus UpdateResources()
        {
            SharePointReturnStatus R = new SharePointReturnStatus();

            R.Result = true;

            this.cancelUpdateResources = false;
            this.currentUpdateResourcesSite = null;

            // get the resources for the server
            foreach (SharePointSite siteData in Sites)
            {
                try
                {
                    SharePointReturnStatus result;

                    // Checked before each site, so a site that has already started is stopped only
                    // through its own flag, and later sites are skipped.
                    if (this.cancelUpdateResources == true)
                    {
                        break;
                    }

                    this.currentUpdateResourcesSite = siteData;

                    result = siteData.UpdateResources();

                    if (result.Result == false)
                    {
                        R = result;
                    }
                }
                catch (Exception e)
                {
                    // The loop goes on after an exception, so one failing site does not stop the
                    // others from updating.
                    R.Result = false;

                    R.Exception = e;
                }
            }

            return R;
        }

        /*
         * Manage sites displays dialog displaying currently configured sites
         */
        public SharePointSite ManageSites()
        {
            // The dialog works on this copy. The sites list is then rebuilt from it, so changes
            // made there take effect, and any element that is not a SharePointSite makes the cast
            // throw.
            ArrayList siteList = new ArrayList(Sites);

            SharePointSite newSite = SharePointSite.ShowSharePointSites(siteList);

            // return list of sites to organizer
            sites = new List<SharePointSite>();

            for (int i = 0; i < siteList.Count; i++)
            {
                sites.Add((SharePointSite)siteList[i]);
            }

            return newSite;
        }

        public static void Serialize(string fileName, SharePointOrganizer source)
        {
            // OpenOrCreate creates the file when it is missing; the finally block disposes the
            // stream whether serializing succeeds or not.
            FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate);

            BinaryFormatter bf = new BinaryFormatter();

            try
            {
                bf.Serialize(fs, source);
            }
            catch (System.Runtime.Serialization.SerializationException se)
            {
                SPLogging.Log("Failed to serialize. Reason: " + se.Message);
                // Only SerializationException is logged here; it and every other exception still
                // reach the caller.
                throw;
            }
            finally 
            {
                fs.Dispose();
            }
        }

        /// <summary>
        /// destination is replaced only when the file has content. A missing file is created empty,
        /// and an empty file leaves destination as it was passed in; a deserialization error
        /// propagates and also leaves it unchanged.
        /// </summary>
        public static void Deserialize(string fileName, ref SharePointOrganizer destination)
        {
            FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate);

            try
            {
                if (fs != null && fs.Length > 0)
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    // Every type named in the stream goes through SitesBinder, which throws for
                    // any type outside its allowed set and so aborts the whole load.
                    bf.Binder = new SitesBinder();

                    destination = (SharePointOrganizer)bf.Deserialize(fs);

                    // Credentials are registered for each site's Url right after loading; a
                    // failure for one site is swallowed, so the remaining sites still register.
                    foreach (SharePointSite site in destination.Sites)
                    {
                        try
                        {
                            DownloadSecurity.AddCredentials(site.Url, site.Credentials);
                        }
                        catch
                        {
                            // it is important to catch this exception to make sure that the app doesn't go on
                            // empty handed. Instead, individual sites might fail to log on and generate exceptions
                            // that should be handled at that point.
                        }
                    }
                }
            }
            finally
            {
                fs.Dispose();
            }
        }

        /// <summary>
        /// Builds only what a saved site list holds: this library's types, their lists and the exceptions that a LastResult keeps
        /// </summary>
        private class SitesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the name together with its assembly; a name that cannot be resolved
                // gives null and is rejected below.
                Type type = Type.GetType(typeName + ", " + assemblyName);

                // Allowed: any type from this library's assembly, the two list types, any
                // Exception subclass, and ListDictionaryInternal from the core library, the type
                // behind an exception's Data dictionary.
                if (type == null || !(type.Assembly == typeof(SharePointOrganizer).Assembly || type == typeof(List<SharePointSite>) || type == typeof(List<SharePointResource>)
                    || typeof(Exception).IsAssignableFrom(type) || (type.Assembly == typeof(object).Assembly && typeName.StartsWith("System.Collections.ListDictionaryInternal"))))
                {
                    throw new SerializationException("A site list holds no " + typeName);
                }

                return type;
            }
        }
    }
}
