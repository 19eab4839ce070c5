/*
 * Checks downloads and uploads through SharePointResource against the local server from StubSite.
 * The download test hooks the static started, progress and completed events as well as the
 * per-call ProgressUpdate callback, and records the order they fire in. It unhooks the events in
 * finally, because they are shared by every test. The upload test writes a local file over
 * report.txt, uploads through a folder resource, and then repeats with a wrong password.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SharePointLibrary.Tests
{
    public class TransferTests
    {
        [Fact]
        public void DownloadWritesTheServersBytesWithItsEventsAndNothingForAMissingFile()
        {
            using (StubSite stub = new StubSite())
            {
                Assert.True(stub.Organizer.UpdateResources().Result);
                SharePointResource report = stub.Find("report.txt");
                List<string> events = new List<string>();
                SharePointResource.DownloadArgs args = new SharePointResource.DownloadArgs();
                args.Resource = report;
                args.DestinationFileName = stub.ServerPath("copy.txt");
                // The callback gets the file name, the percent, and the bytes sent and total; for
                // the five-byte file, a single update reports 100 and 5/5.
                args.ProgressUpdate = delegate(string fileName, int percent, long sent, long total) { events.Add("update " + fileName + " " + percent + " " + sent + "/" + total); };
                SharePointResource.DownloadStartedDeleg started = delegate(SharePointResource.DownloadArgs a) { events.Add("started"); };
                SharePointResource.DownloadProgressDeleg progress = delegate(SharePointResource.DownloadArgs a, int percent, long sent, long total) { events.Add("progress " + percent); };
                SharePointResource.DownloadCompletedDeleg completed = delegate(SharePointResource.DownloadArgs a, SharePointReturnStatus R) { events.Add("completed " + R.Result); };
                SharePointResource.DownloadStartedEvent += started;
                SharePointResource.DownloadProgressEvent += progress;
                SharePointResource.DownloadCompletedEvent += completed;

                try
                {
                    Assert.True(report.Download(args).Result);
                    Assert.Equal("plans", File.ReadAllText(args.DestinationFileName));
                    // The static started and progress events fire before the per-call update, and
                    // completed comes last with the result.
                    Assert.Equal(new string[] { "started", "progress 100", "update report.txt 100 5/5", "completed True" }, events.ToArray());

                    // Deleting both the server's file and the earlier local copy lets the test
                    // check that a failed download leaves no destination file.
                    File.Delete(stub.ServerPath("Shared Documents/Plans/report.txt"));
                    File.Delete(args.DestinationFileName);
                    Assert.False(report.Download(args).Result);
                    Assert.False(File.Exists(args.DestinationFileName));
                }
                finally
                {
                    SharePointResource.DownloadStartedEvent -= started;
                    SharePointResource.DownloadProgressEvent -= progress;
                    SharePointResource.DownloadCompletedEvent -= completed;
                }
            }
        }

        [Fact]
        public void UploadPutsAFileCreatesAFolderAndReportsAWrongPassword()
        {
            using (StubSite stub = new StubSite())
            {
                Assert.True(stub.Organizer.UpdateResources().Result);
                SharePointResource report = stub.Find("report.txt");
                SharePointResource.UploadArgs args = new SharePointResource.UploadArgs();
                args.Resource = report;
                args.SourceFileName = stub.ServerPath("new.txt");
                args.SilentMode = true;
                File.WriteAllText(args.SourceFileName, "new plans");
                // Counting tmp*.tmp files in the temp folder before and after checks that the
                // upload leaves no temporary file behind.
                int tempFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length;

                Assert.True(report.Upload(args).Result);
                Assert.Equal("new plans", File.ReadAllText(stub.ServerPath("Shared Documents/Plans/report.txt")));
                Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length);

                SharePointResource folder = new SharePointResource(stub.Site);
                folder.TypeOfResource = SharePointResource.ResourceType.FOLDER;
                folder.Url = stub.Find("Plans").Url + "/Minutes";
                // Uploading through a FOLDER resource makes the Minutes folder under Plans on the
                // server.
                Assert.True(folder.Upload(args).Result);
                Assert.True(Directory.Exists(stub.ServerPath("Shared Documents/Plans/Minutes")));

                stub.Site.Password = "wrong";
                SharePointReturnStatus R = report.Upload(args);
                Assert.False(R.Result);
                // Here the 401 text is in ErrorMessage itself, not only in the exception part that
                // GetErrorMessage adds.
                Assert.Contains("(401)", R.ErrorMessage);
            }
        }
    }
}
