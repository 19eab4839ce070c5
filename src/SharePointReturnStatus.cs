using System;
using System.Text;
using System.Windows.Forms;

namespace SharePointLibrary
{
    /// <summary>
    /// Contains boolean result of a method operation, plus exception if any exceptions occured during a method execution.
    /// </summary>
    [Serializable()]
    public class SharePointReturnStatus
    {
        /// <summary>
        /// Null when the operation failed without throwing; ErrorMessage then carries the reason on
        /// its own.
        /// </summary>
        public Exception Exception;
        /// <summary>
        /// Explains the reasons why the result is false. Some method can have false result but won't have any exceptions, because execution was complete. Evrything else is in "Exception" object.
        /// </summary>
        public string ErrorMessage = string.Empty;
        /// <summary>
        /// Contains boolean result of a method operation.
        /// </summary>
        public bool Result;
        /// <summary>
        /// Shows message box with error text
        /// </summary>
        /// <param name="force">Force showing even if Result is True</param>
        /// <param name="AskForRetry">Show RetryCancel message box</param>
        /// <returns>Returns true if user clicked "Retry"</returns>
        public bool ShowErrorMessage(bool force, bool AskForRetry)
        {
            // A successful status shows nothing and reports no retry unless the caller forces the
            // dialog.
            if ((Result) && (!force))
            {
                return false;
            }
            else
            {
                MessageBoxButtons mbb;
                if (AskForRetry)
                {
                    mbb = MessageBoxButtons.RetryCancel;
                }
                else
                {
                    mbb = MessageBoxButtons.OK;
                }

                MessageBoxIcon mbi;

                // A forced dialog for a successful result uses the Information icon, so the same
                // text reads as a notice rather than a warning.
                if (Result)
                {
                    mbi = MessageBoxIcon.Information;
                }
                else
                {
                    mbi = MessageBoxIcon.Exclamation;
                }

                // With an empty ErrorMessage and no Exception the dialog still opens, but with
                // empty text.
                DialogResult dlg = MessageBox.Show(GetErrorMessage(), "LiveProject", mbb, mbi);

                // Only Retry returns true; OK, Cancel or closing the box all return false.
                if (dlg == DialogResult.Retry)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Logs execution result into the log file
        /// </summary>
        public void Log()
        {
            // {0} is the newline and {1} the combined text, so the header is followed by a blank
            // line before "Error message:".
            string LogMessage = string.Format("SharePointReturnStatus log: {0}{0}Error message:{0}{1} ", System.Environment.NewLine, GetErrorMessage());
            SPLogging.Log(LogMessage);
        }
        
        /// <summary>
        /// Combines Error message and exception message (if exception is not null) into one string.
        /// </summary>
        public string GetErrorMessage()
        {
            if ((string.IsNullOrEmpty(this.ErrorMessage)) && (this.Exception == null))
            {
                return string.Empty;
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                if(!string.IsNullOrEmpty(this.ErrorMessage))
                {
                    sb.Append(this.ErrorMessage);
                }
                // An exception with an empty Message adds nothing, so the result can be empty even
                // when Exception is set.
                if ((this.Exception != null) && (!string.IsNullOrEmpty(this.Exception.Message)))
                {
                    // The blank line is added only when ErrorMessage came first, so the text never
                    // starts with a newline.
                    if (sb.Length > 0)
                    {
                        sb.Append(Environment.NewLine);
                        sb.Append(Environment.NewLine);
                    }
                    sb.Append("Error: ");
                    sb.Append(System.Environment.NewLine);
                    sb.Append(this.Exception.Message);
                }
                return sb.ToString();
            }
        }
    }
}
