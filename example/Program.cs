using System;
using System.IO;
using SharePointLibrary;

namespace SharePointExample
{
    /// <summary>
    /// Loads the site list, reads every site's tree, prints it, downloads its files and saves the site list
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            SharePointOrganizer organizer = new SharePointOrganizer();

            SharePointOrganizer.Deserialize("sites.dat", ref organizer);

            if (args.Length == 3)
            {
                organizer.Sites.Add(new SharePointSite(args[0], args[1], args[2]));
            }

            if (organizer.Sites.Count == 0)
            {
                organizer.ManageSites();
            }

            SharePointReturnStatus status = organizer.UpdateResources();

            if (!status.Result)
            {
                Console.WriteLine(status.GetErrorMessage());
                status.Log();
            }

            foreach (SharePointResource resource in organizer.Resources)
            {
                Console.WriteLine(resource.DescriptorString());
            }

            Directory.CreateDirectory("downloads");

            foreach (SharePointResource resource in organizer.Resources)
            {
                if (resource.TypeOfResource == SharePointResource.ResourceType.FILE)
                {
                    SharePointResource.DownloadArgs downloadArgs = new SharePointResource.DownloadArgs();
                    downloadArgs.Resource = resource;
                    downloadArgs.DestinationFileName = Path.Combine("downloads", resource.Name);
                    downloadArgs.SilentMode = true;

                    Console.WriteLine("Download " + resource.Name + ": " + (resource.Download(downloadArgs).Result ? "done" : "failed"));
                }
            }

            SharePointOrganizer.Serialize("sites.dat", organizer);
        }
    }
}
