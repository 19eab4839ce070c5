/*
 * Runs SharePointOrganizer and SharePointResource against the local server that StubSite starts,
 * covering three things: reading the resource tree, creating and deleting folders, and saving and
 * loading organizers. Each test first calls UpdateResources to fill Organizer.Resources, because
 * Find searches only that list. The tree read has five resources: the site root, the Shared
 * Documents library, its Plans folder, readme.txt in the library, and report.txt inside Plans.
 * Every test runs inside a using block, so the server and its folder are removed afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using DownloaderLibrary;
using Xunit;

namespace SharePointLibrary.Tests
{
    public class SiteTests
    {
        [Fact]
        public void UpdateResourcesReadsTheTreeAndKeepsItOnAWrongPassword()
        {
            using (StubSite stub = new StubSite())
            {
                Assert.True(stub.Organizer.UpdateResources().Result);
                SharePointResource library = stub.Find("Shared Documents");
                SharePointResource plans = stub.Find("Plans");
                SharePointResource report = stub.Find("report.txt");

                // The site's Root is the only root the organizer keeps.
                Assert.Same(stub.Site.Root, Assert.Single(stub.Organizer.Roots));
                Assert.Equal(5, stub.Organizer.Resources.Count);
                Assert.Equal(SharePointResource.ResourceType.DOCUMENT_LIBRARY, library.TypeOfResource);
                Assert.Same(stub.Site.Root, library.Parent);
                Assert.Equal(SharePointResource.ResourceType.FOLDER, plans.TypeOfResource);
                Assert.Same(library, plans.Parent);
                Assert.Same(library, stub.Find("readme.txt").Parent);
                Assert.Equal(SharePointResource.ResourceType.FILE, report.TypeOfResource);
                Assert.Same(plans, report.Parent);
                // The URL is the site URL plus the escaped path, so the space in the library name
                // becomes %20.
                Assert.Equal(stub.Site.Url + "Shared%20Documents/Plans/report.txt", report.Url);
                Assert.Equal("alice", report.Author);
                Assert.Equal(5, report.Size);
                // The times are compared in the "s" format, which drops fractions of a second.
                Assert.Equal(File.GetLastWriteTime(stub.ServerPath("Shared Documents/Plans/report.txt")).ToString("s"), report.LastModified.ToString("s"));
                Assert.NotEqual(string.Empty, report.ID);
                Assert.StartsWith("{", report.UniqueID);

                foreach (SharePointResource resource in stub.Organizer.Resources)
                {
                    // After the tree is built, no resource may be its own ancestor.
                    Assert.False(resource.IsCircular());
                }

                Assert.True(stub.Site.Root.LastResult.Result);

                // Changing the password on the site object makes the next request fail with a 401.
                stub.Site.Password = "wrong";
                SharePointReturnStatus R = stub.Organizer.UpdateResources();
                Assert.False(R.Result);
                Assert.Contains("(401)", R.GetErrorMessage());
                // The failed status is stored on the root as its LastResult, and the five
                // resources read earlier stay in the list.
                Assert.Same(R, stub.Site.Root.LastResult);
                Assert.Equal(5, stub.Organizer.Resources.Count);
            }
        }

        [Fact]
        public void CreateFolderMakesItOnTheServerAndRefusesItTwice()
        {
            using (StubSite stub = new StubSite())
            {
                Assert.True(stub.Organizer.UpdateResources().Result);
                SharePointResource library = stub.Find("Shared Documents");
                SharePointResource folder = new SharePointResource(stub.Site);
                folder.TypeOfResource = SharePointResource.ResourceType.FOLDER;
                folder.Parent = library;
                folder.Name = "Minutes";
                // The folder is set up by hand, with its parent and URL, without another
                // UpdateResources pass.
                folder.Url = library.Url + "/Minutes";

                Assert.True(folder.CreateFolder().Result);
                Assert.True(Directory.Exists(stub.ServerPath("Shared Documents/Minutes")));
                // A successful create also adds the new folder to the library's children.
                Assert.Contains(folder, library.ChildResources);

                SharePointReturnStatus R = folder.CreateFolder();
                Assert.False(R.Result);
                // The second create fails with a 405 and adds no duplicate, so the library still
                // has three children: Plans, readme.txt and Minutes.
                Assert.Contains("(405)", R.GetErrorMessage());
                Assert.Equal(3, library.ChildResources.Count);
            }
        }

        [Fact]
        public void DeleteRemovesTheFolderFromTheServerAndTheTree()
        {
            using (StubSite stub = new StubSite())
            {
                Assert.True(stub.Organizer.UpdateResources().Result);
                SharePointResource plans = stub.Find("Plans");

                Assert.True(plans.Delete().Result);
                Assert.False(Directory.Exists(stub.ServerPath("Shared Documents/Plans")));
                // Delete removes the folder on disk and also unlinks it from its parent's
                // children.
                Assert.DoesNotContain(plans, plans.Parent.ChildResources);
            }
        }

        [Fact]
        public void SaveAndLoadKeepTheSitesAndRegisterTheirCredentials()
        {
            using (StubSite stub = new StubSite())
            {
                Assert.True(stub.Organizer.UpdateResources().Result);
                // The file is written inside the test folder, so Dispose deletes it.
                string fileName = stub.ServerPath("sites.dat");
                SharePointOrganizer loaded = null;

                SharePointOrganizer.Serialize(fileName, stub.Organizer);
                SharePointOrganizer.Deserialize(fileName, ref loaded);

                SharePointSite site = loaded.Sites[0];
                // The URL, user name and password all survive the round trip.
                Assert.Equal(new string[] { stub.Site.Url, "alice", "secret" }, new string[] { site.Url, site.UserName, site.Password });
                Assert.Equal(5, loaded.Resources.Count);
                // Loading also registers each site's credentials with DownloadSecurity under the
                // site's URI.
                Assert.Equal("secret", ((NetworkCredential)DownloadSecurity.GetCredentials(new Uri(site.Url))).Password);

                // Swapping in the loaded organizer makes Find return the loaded resources, so the
                // download below checks that they still work against the server.
                stub.Organizer = loaded;
                SharePointResource.DownloadArgs args = new SharePointResource.DownloadArgs();
                args.Resource = stub.Find("report.txt");
                args.DestinationFileName = stub.ServerPath("copy.txt");
                Assert.True(args.Resource.Download(args).Result);
                Assert.Equal("plans", File.ReadAllText(args.DestinationFileName));

                // a file holding another kind of object is refused before that object is built
                using (FileStream other = File.Create(fileName))
                {
                    // An ArrayList written with the same formatter overwrites the saved organizer.
                    new BinaryFormatter().Serialize(other, new ArrayList());
                }
                Assert.Throws<SerializationException>(delegate() { SharePointOrganizer.Deserialize(fileName, ref loaded); });
            }
        }
    }
}
