using System;
using System.IO;
using System.Reflection;

namespace SharePointLibrary
{
    /// <summary>
    /// Used for logging exceptions and how SharePointLibrary is calling SharePoint
    /// </summary>
    public class SPLogging
    {
        /// <summary>
        /// Name of current log file
        /// </summary>
        public static String LogFileName = ".\\SPLog.log";

        /// <summary>
        /// Logs the specified parameter
        /// </summary>
        /// <param name="obj"></param>
        public static void Log(object obj)
        {
            // Null items leave no entry at all.
            if (obj == null)
                return;

            // Any write failure drops the entry without notice.
            try
            {
                // Appends, creating the file if absent; the relative path resolves against the
                // process working directory.
                using (StreamWriter writer = new System.IO.StreamWriter(LogFileName, true))
                {
                    writer.WriteLine(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    writer.WriteLine(DateTime.Now);
                    writer.WriteLine(obj);
                    // A blank line separates entries.
                    writer.WriteLine();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets the name of the current log file
        /// </summary>
        /// <returns></returns>
        public static String GetLogFilename()
        {
            return SPLogging.LogFileName;
        }
    }
}
