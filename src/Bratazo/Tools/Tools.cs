/*
 * Small static helpers for the executable's folder, the temp folder, and MAC address formatting.
 */
using System;
using System.IO.Packaging;

namespace Bratazo.Tools
{
    class Tools
    {
        public static String GetExePath(object obj)
        {
            Int32 ix;
            String str = (new Uri(obj.GetType().Assembly.CodeBase)).LocalPath;
            ix = str.LastIndexOf('\\');
            // Keeps the trailing backslash, so a file name can be appended directly to the
            // returned folder.
            return str.Substring(0, ix + 1);
        }

        public static String GetTempPath()
        {
            return System.Environment.GetEnvironmentVariable("TEMP") + "\\";
        }

        /// <summary>
        /// Uses only the first six bytes, as lowercase hex pairs joined by '-'. For example, bytes
        /// 0A 1B 2C 3D 4E 5F give "0a-1b-2c-3d-4e-5f".
        /// </summary>
        public static String MacToString(Byte[] macAddress)
        {
            String macString;
            macString = macAddress[0].ToString("x2");
            for (Int32 i = 1; i < 6; i++)
                macString += '-' + macAddress[i].ToString("x2");
            return macString;
        }
    }
}
