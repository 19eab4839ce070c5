using System.IO;

namespace BelvivikServiceLibrary
{
    public class IOServices
    {
        /// <summary>
        /// Creates a new empty temporary file and returns its path
        /// </summary>
        public static string GetTempFileName()
        {
            return Path.GetTempFileName();
        }
    }
}
