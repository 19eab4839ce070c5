using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using BasicListManagementLibrary;
using DownloaderLibrary.Dialogs;

namespace SharePointLibrary
{
    /// <summary>
    /// A SharePoint site, its credentials and the tree of its document libraries, folders and files
    /// </summary>
    [Serializable]
    public class SharePointSite
    {
        private const string SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        public string Url;
        public string UserName;
        public string Password;
        public SharePointResource Root;

        [NonSerialized]
        private bool cancelUpdateResources;

        public SharePointSite(string url, string userName, string password)
        {
            this.Url = url;
            this.UserName = userName;
            this.Password = password;
            this.Root = new SharePointResource(this);
            this.Root.TypeOfResource = SharePointResource.ResourceType.SITE;
            this.Root.Name = url;
            this.Root.Url = url;
        }

        public NetworkCredential Credentials
        {
            get
            {
                return new NetworkCredential(this.UserName, this.Password);
            }
        }

        public bool CancelUpdateResources
        {
            set
            {
                this.cancelUpdateResources = value;
            }
        }

        public void GetResources(List<SharePointResource> resources)
        {
            this.Root.GetResources(resources);
        }

        /// <summary>
        /// Reads the document libraries, folders and files of the site from its Lists web service
        /// </summary>
        public SharePointReturnStatus UpdateResources()
        {
            SharePointReturnStatus R = new SharePointReturnStatus();
            List<SharePointResource> libraries = new List<SharePointResource>();

            this.cancelUpdateResources = false;

            try
            {
                XmlDocument answer = this.CallListsService("GetListCollection", "<GetListCollection xmlns=\"" + SoapNamespace + "\"/>");

                foreach (XmlElement list in answer.GetElementsByTagName("List", SoapNamespace))
                {
                    if (list.GetAttribute("ServerTemplate") != "101")
                    {
                        continue;
                    }

                    if (this.cancelUpdateResources)
                    {
                        R.ErrorMessage = "Updating the resources of " + this.Url + " was cancelled.";
                        break;
                    }

                    SharePointResource library = this.NewResource(this.Root, SharePointResource.ResourceType.DOCUMENT_LIBRARY, list.GetAttribute("Title"), list.GetAttribute("RootFolder"));
                    library.ID = list.GetAttribute("ID");
                    library.UniqueID = library.ID;
                    library.Author = list.GetAttribute("Author");
                    library.LastModified = DateTime.ParseExact(list.GetAttribute("Modified"), "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
                    libraries.Add(library);

                    this.ReadItems(library, list.GetAttribute("RootFolder").Trim('/'));
                }

                // a cancelled update keeps the tree read before
                if (string.IsNullOrEmpty(R.ErrorMessage))
                {
                    this.Root.ChildResources = libraries;
                    R.Result = true;
                }
            }
            catch (Exception e)
            {
                R.Exception = e;
                SPLogging.Log(e);
            }

            this.Root.LastResult = R;

            return R;
        }

        private void ReadItems(SharePointResource library, string libraryPath)
        {
            XmlDocument answer = this.CallListsService("GetListItems", "<GetListItems xmlns=\"" + SoapNamespace + "\"><listName>" + SecurityElement.Escape(library.ID)
                + "</listName><queryOptions><QueryOptions><ViewAttributes Scope=\"RecursiveAll\"/></QueryOptions></queryOptions></GetListItems>");
            Dictionary<string, SharePointResource> resourcesByPath = new Dictionary<string, SharePointResource>();
            List<string> paths = new List<string>();

            resourcesByPath[libraryPath] = library;

            foreach (XmlElement row in answer.GetElementsByTagName("row", "#RowsetSchema"))
            {
                bool folder = LookupValue(row.GetAttribute("ows_FSObjType")) == "1";
                string path = LookupValue(row.GetAttribute("ows_FileRef"));
                SharePointResource resource = this.NewResource(null, folder ? SharePointResource.ResourceType.FOLDER : SharePointResource.ResourceType.FILE, LookupValue(row.GetAttribute("ows_FileLeafRef")), path);

                resource.ID = row.GetAttribute("ows_ID");
                resource.UniqueID = LookupValue(row.GetAttribute("ows_UniqueId"));
                resource.Author = LookupValue(row.GetAttribute("ows_Author"));
                resource.LastModified = DateTime.ParseExact(row.GetAttribute("ows_Modified"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                if (!folder)
                {
                    resource.Size = long.Parse(LookupValue(row.GetAttribute("ows_File_x0020_Size")), CultureInfo.InvariantCulture);
                }

                resourcesByPath[path] = resource;
                paths.Add(path);
            }

            // the rows come in any order, so each joins its folder once all are read
            foreach (string path in paths)
            {
                SharePointResource parent;
                int slash = path.LastIndexOf('/');

                if (slash < 0 || !resourcesByPath.TryGetValue(path.Substring(0, slash), out parent))
                {
                    parent = library;
                }

                resourcesByPath[path].Parent = parent;
                parent.ChildResources.Add(resourcesByPath[path]);
            }
        }

        /// <summary>
        /// The value of a lookup field "ID;#value"
        /// </summary>
        private static string LookupValue(string field)
        {
            int separator = field.IndexOf(";#");

            return separator < 0 ? field : field.Substring(separator + 2);
        }

        private SharePointResource NewResource(SharePointResource parent, SharePointResource.ResourceType type, string name, string serverRelativePath)
        {
            SharePointResource resource = new SharePointResource(this);
            resource.Parent = parent;
            resource.TypeOfResource = type;
            resource.Name = name;
            resource.Url = new Uri(new Uri(this.Url), "/" + serverRelativePath.TrimStart('/')).AbsoluteUri;

            return resource;
        }

        private HttpWebRequest CreateRequest(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Credentials = this.Credentials;
            request.PreAuthenticate = true;

            return request;
        }

        private XmlDocument CallListsService(string operation, string body)
        {
            HttpWebRequest request = this.CreateRequest(this.Url.TrimEnd('/') + "/_vti_bin/Lists.asmx", "POST");
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            XmlDocument answer = new XmlDocument();

            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + SoapNamespace + operation + "\"");
            request.ContentLength = data.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }

            using (WebResponse response = request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            {
                answer.Load(responseStream);
            }

            return answer;
        }

        /// <summary>
        /// Sends a request without a body for the resource; the status tells whether the server took it
        /// </summary>
        private SharePointReturnStatus SendRequest(SharePointResource resource, string method)
        {
            SharePointReturnStatus R = new SharePointReturnStatus();

            try
            {
                this.CreateRequest(resource.Url, method).GetResponse().Close();
                R.Result = true;
            }
            catch (Exception e)
            {
                R.Exception = e;
            }

            return R;
        }

        public SharePointReturnStatus CreateFolder(SharePointResource folder)
        {
            SharePointReturnStatus R = this.SendRequest(folder, "MKCOL");

            if (R.Result && folder.Parent != null)
            {
                folder.Parent.ChildResources.Add(folder);
            }

            return R;
        }

        public SharePointReturnStatus DeleteResource(SharePointResource resource)
        {
            SharePointReturnStatus R = this.SendRequest(resource, "DELETE");

            if (R.Result && resource.Parent != null)
            {
                resource.Parent.ChildResources.Remove(resource);
            }

            return R;
        }

        /// <summary>
        /// Shows the sites dialog over sites, which it edits in place; returns the site added last, or null
        /// </summary>
        public static SharePointSite ShowSharePointSites(ArrayList sites)
        {
            SharePointSite addedSite = null;

            using (ListManagementForm form = new ListManagementForm("SharePoint sites", sites))
            {
                if (ConfigurationSettings.Icon != null)
                {
                    form.Icon = ConfigurationSettings.Icon;
                }

                form.AddItem = delegate()
                {
                    using (CredentialsDialog dialog = new CredentialsDialog())
                    {
                        if (ConfigurationSettings.Icon != null)
                        {
                            dialog.Icon = ConfigurationSettings.Icon;
                        }

                        if (dialog.ShowDialog(form) != DialogResult.OK)
                        {
                            return null;
                        }

                        addedSite = new SharePointSite(dialog.Address, dialog.UserName, dialog.Password);

                        return addedSite;
                    }
                };

                form.ShowDialog();
            }

            return addedSite;
        }

        public override string ToString()
        {
            return this.Url;
        }
    }
}
