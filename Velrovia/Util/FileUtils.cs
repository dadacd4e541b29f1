using System;
using System.IO;

namespace Velrovia.Util
{
    public static class FileUtils
    {
        /// <summary>
        /// Content paths are written with '\' in the code and data; this gives the path with this
        /// platform's directory separator.
        /// </summary>
        public static string GetCurrentPlatformPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
