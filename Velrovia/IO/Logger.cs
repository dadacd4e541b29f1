/*
 * Writes timestamped, tab-separated log lines to a per-run text file and/or the console, filtered
 * by a minimum category. Init must run first: it prunes old log files, picks a fresh file name for
 * today, and stores that file's path in folderPath, which the private writer then appends to. The
 * public Log overloads check initialization and the threshold, format the line, and pass it to the
 * private writer.
 */
namespace Velrovia.IO {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public static class Logger {
        const string LogFolderName = "Logs";

        /// <summary>
        /// Minimum category that gets written; the enum's numeric order defines the threshold.
        /// </summary>
        public static LogCategory LogCategory;
        public static LogOptions LogOptions;

        static readonly Encoding Encoding = Encoding.UTF8;
        static readonly string DateFormat = "yyyy-MM-dd hh:mm:ss";

        const int MaxNumberOfLogs = 10;

        /// <summary>
        /// One shared buffer handed out by AcquireStringBuilder, so every caller gets the same
        /// instance.
        /// </summary>
        static readonly StringBuilder stringBuilder = new StringBuilder(1024);

        static bool isInitialized;
        /// <summary>
        /// Holds the log directory until the end of Init, then the full path of this run's log
        /// file.
        /// </summary>
        static string folderPath;

        static void CheckIsInitialzed() {
            if (!isInitialized)
                throw new InvalidOperationException("Not initialized, call Init() before using");
        }

        /// <summary>
        /// Opens the file in append mode for each line and closes it straight away. A failed write
        /// is ignored, and console output still happens.
        /// </summary>
        static void Log(LogCategory category, string line) {
            if ((LogOptions & LogOptions.File) == LogOptions.File) {
                try {
                    using (StreamWriter writer = new StreamWriter(folderPath, true, Encoding)) {
                        writer.WriteLine(line);
                    }
                } catch (Exception ) {
                    // Nothing to do if logging fails
                }
            }
            if ((LogOptions & LogOptions.Console) == LogOptions.Console) {
                Console.WriteLine(line);
            }
        }

        public static void Init(LogCategory categoryLevel, LogOptions options = LogOptions.File) {

            LogCategory = categoryLevel;
            LogOptions = options;

            folderPath = ApplicationData.GetFullPath(LogFolderName);

            if (!Directory.Exists(folderPath)) {
                // Create directory for logs
                Directory.CreateDirectory(folderPath);
            } else {
                string[] existingFiles = Directory.GetFiles(folderPath);
                // Keeps at most ten files. With 13 files, the three with the oldest write times
                // are deleted.
                if (existingFiles.Length > MaxNumberOfLogs) {
                    SortedList<DateTime, string> sortedList = new SortedList<DateTime, string>(existingFiles.Length - MaxNumberOfLogs);
                    foreach (string file in existingFiles) {
                        sortedList[Directory.GetLastWriteTime(file)] = file;
                    }

                    // SortedList orders keys ascending, so the lowest indexes are the oldest
                    // files.
                    for (int index = 0; index < sortedList.Count - MaxNumberOfLogs; index++) {
                        try {
                            File.Delete(sortedList.Values[index]);
                        } catch (Exception ex) {
                            Logger.Log(LogCategory.Error, string.Format("Exception deleting old log: {0}, {1}: {2}",
                                sortedList.Values[index], ex.GetType().Name, ex.Message));
                        }
                    }
                }
            }

            // Month and day are not zero-padded.
            string fileNameStart = string.Format("{0}_{1}_{2}", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);
            string[] filesToday = Directory.GetFiles(folderPath, fileNameStart + "*");
            int cnt = filesToday.Length;
            string path = "";
            // Starts numbering after the count of today's files and steps up until the name is
            // unused. With two files for today, it tries suffix 3 first.
            do {
                cnt++;
                string fileName = string.Format("{0}_{1}", fileNameStart, cnt);
                path = Path.Combine(folderPath, fileName + ".txt");
            } while (File.Exists(path));

            folderPath = path;
            isInitialized = true;
        }

        /// <summary>
        /// Joins the messages of the exception and each inner exception, each on a new tab-indented
        /// line, and logs them as Error.
        /// </summary>
        public static void Log(string type, Exception ex) {
            string stackTrace = "";
            while (ex != null) {
                stackTrace += Environment.NewLine + "\t" + ex.Message;
                ex = ex.InnerException;
            }
            Log(LogCategory.Error, type, stackTrace);
        }

        public static void Log(LogCategory category, string type, StringBuilder sb) {
            CheckIsInitialzed();
            if (category < LogCategory) {
                return;
            }

            // Inserting at index 0 in reverse order yields time, category, type, then the original
            // text. This changes the caller's builder.
            sb.Insert(0, '\t').Insert(0, type.ToString()).Insert(0, '\t').Insert(0, category.ToString()).Insert(0, '\t').Insert(0, DateTime.Now.ToString(DateFormat));

            string msg = sb.ToString();
            Log(category, msg);
        }

        public static void Log(LogCategory category, string type, string msg) {
            CheckIsInitialzed();
            if (category < LogCategory) {
                return;
            }

            string line = string.Format("{0}\t{1}\t{2}\t{3}", DateTime.Now.ToString(DateFormat), category, type, msg);
            Log(category, line);
        }

        /// <summary>
        /// Clearing here wipes any text a previous caller still holds in the shared builder.
        /// </summary>
        public static StringBuilder AcquireStringBuilder() {
            stringBuilder.Clear();
            return stringBuilder;
        }
    }

    public enum LogCategory {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }

    [Flags]
    public enum LogOptions {
        None = 0,
        File = 1,
        Console = 2,
        /// <summary>
        /// Equal to File combined with Console, so both flag checks pass.
        /// </summary>
        FileAndConsole = 3
    }
}
