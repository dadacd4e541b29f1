namespace Velrovia.IO {
    using System;
    using System.IO;

    /// <summary>
    /// The one folder the game writes its own files to (options, gamer cache, logs). By default a
    /// "SquareHeroes" folder under the user's local application data; tests set Root to a
    /// temporary folder before the first file path is taken. The local application data folder is
    /// made if missing (else it would be taken as empty, Root then relative to the working folder).
    /// </summary>
    public static class ApplicationData {
        public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SquareHeroes");

        /// <summary>
        /// Full path of a file or folder under Root; Root itself is created if missing.
        /// </summary>
        public static string GetFullPath(string relativePath) {
            Directory.CreateDirectory(Root);
            return Path.Combine(Root, relativePath);
        }
    }
}
