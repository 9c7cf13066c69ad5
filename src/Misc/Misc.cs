using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Lanralin.Misc
{
    public class AceException : Exception
    {
        public AceException(string msg) : base(msg) { }

        public AceException(string format, params object[] args) : base(string.Format(format, args)) { }
    }

    /// <summary>
    /// Reads the Core's times: "yyyy-MM-dd HH:mm:ss", with a "T" between date and time or a
    /// fraction of a second also taken.
    /// </summary>
    public static class DateTimeParser
    {
        public const string Format = "yyyy-MM-dd HH:mm:ss";

        static readonly string[] Formats = { Format, "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" };

        public static bool TryParseExact(string s, out DateTime dt)
        {
            return DateTime.TryParseExact(s, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
        }
    }

    /// <summary>
    /// A user told of a Core file that is new or changed in the watched folder.
    /// </summary>
    public interface ICoreFileNotifyUser
    {
        void OnNotifyCoreFile(FileInfo fi);
    }

    /// <summary>
    /// File helpers of the client: its run folder, temp files, listings and moves.
    /// </summary>
    public class AceFile
    {
        public static readonly AceFile Instance = new AceFile();

        public string RunDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// A new file name in dir (the system's temp folder when empty) that ends with name.
        /// </summary>
        public string GetTempFileName(string dir, string name)
        {
            if (string.IsNullOrEmpty(dir))
                dir = Path.GetTempPath();
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + name);
        }

        public static List<FileInfo> GetFiles(string dir, string pattern, SearchOption option)
        {
            return new DirectoryInfo(dir).GetFiles(pattern, option).ToList();
        }

        /// <summary>
        /// Moves source over dest and gives it the write time given.
        /// </summary>
        public static bool MoveFileWithTime(string source, string dest, DateTime writeTime)
        {
            if (File.Exists(dest))
                File.Delete(dest);
            File.Move(source, dest);
            File.SetLastWriteTime(dest, writeTime);
            return true;
        }
    }

    public static class Misc
    {
        /// <summary>
        /// Reads s as a number, in the invariant culture, into obj.
        /// </summary>
        public static bool TryParseBlind(string s, ref object obj)
        {
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return false;
            obj = d;
            return true;
        }

        public static string GetUserMachineInfo()
        {
            return Environment.MachineName + "/" + Environment.UserName;
        }
    }
}
