using System;
using System.IO;

namespace BelvivikServiceLibrary
{
    public class CommonFunctions
    {
        /// <summary>
        /// Deletes the file when a name is given and the file exists; never throws
        /// </summary>
        public static void DeleteFileSafe(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
