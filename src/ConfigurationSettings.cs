/*
 * Holds one static Icon that any code in the process can read or set; it stays null until
 * assigned.
 */
using System.Drawing;
using BasicListManagementLibrary;

namespace SharePointLibrary
{
    public class ConfigurationSettings
    {       
        public static Icon Icon;
    }
}
