/*
 * Checks SharePointReturnStatus in three ways: how GetErrorMessage joins ErrorMessage and the
 * exception text, that Log appends a block to the shared log file, and that ShowErrorMessage
 * returns false for a successful status.
 */
using System;
using System.IO;
using Xunit;

namespace SharePointLibrary.Tests
{
    public class ReturnStatusTests
    {
        [Fact]
        public void GetErrorMessageCombinesMessageAndException()
        {
            SharePointReturnStatus status = new SharePointReturnStatus();
            // A new status has neither a message nor an exception, so the combined text is empty.
            Assert.Equal(string.Empty, status.GetErrorMessage());

            status.ErrorMessage = "Cancelled.";
            Assert.Equal("Cancelled.", status.GetErrorMessage());

            status.Exception = new Exception("(401) Unauthorized.");
            string nl = Environment.NewLine;
            // With both set, the message comes first, then a blank line, then "Error: ", a line
            // break and the exception's message.
            Assert.Equal("Cancelled." + nl + nl + "Error: " + nl + "(401) Unauthorized.", status.GetErrorMessage());

            status.ErrorMessage = string.Empty;
            // An empty message drops the leading part and its blank line, which leaves only the
            // exception block.
            Assert.Equal("Error: " + nl + "(401) Unauthorized.", status.GetErrorMessage());
        }

        [Fact]
        public void LogAppendsTheStatusToTheLogFile()
        {
            SharePointReturnStatus status = new SharePointReturnStatus();
            // A new GUID makes the logged message unique, so it can be found in the tail of a log
            // file that other tests also write to.
            status.ErrorMessage = Guid.NewGuid().ToString();
            string before = File.Exists(SPLogging.GetLogFilename()) ? File.ReadAllText(SPLogging.GetLogFilename()) : string.Empty;

            status.Log();

            string after = File.ReadAllText(SPLogging.GetLogFilename());
            // The earlier contents must stay in place; only the part appended after before.Length
            // is searched.
            Assert.StartsWith(before, after);
            Assert.Contains("SharePointReturnStatus log: " + Environment.NewLine + Environment.NewLine + "Error message:" + Environment.NewLine + status.ErrorMessage, after.Substring(before.Length));
        }

        [Fact]
        public void ShowErrorMessageShowsNothingForASuccessUnlessForced()
        {
            SharePointReturnStatus status = new SharePointReturnStatus();
            status.Result = true;

            // With Result true, the call reports that nothing was shown.
            Assert.False(status.ShowErrorMessage(false, true));
        }
    }
}
