/*
 * Gives shared file paths taken from the folder of the loaded assembly, reads single values from
 * an INI-style settings file and appends lines to a log file. ReadIni scans the file top to
 * bottom, keeps the name of the last section header it passed, and returns the trimmed value of
 * the first key that matches in the requested section. writeLog lets one caller at a time in
 * through a static mutex and drops any write failure without a trace.
 */
using System;
using System.IO;
using System.Threading;

namespace com.Eldeto.Log
{
    public class MyLog
    {
        //-- the folder of this assembly, where the program's files lie
        public static string InstallPath = Path.GetDirectoryName(typeof(MyLog).Assembly.Location);
        //-- the encrypted host list
        public static string CfgFile = Path.Combine(InstallPath, "EldetoRedfishConnector.cfg");
        public static string IniFile = Path.Combine(InstallPath, "EldetoRedfishConnector.ini");

        /// <summary>
        /// The mutex is unnamed, so it only orders writers inside this process.
        /// </summary>
        private static Mutex mut = new Mutex();

        //-- value of key in [section] of the settings file, "" when missing
        public static string ReadIni(string section, string key)
        {
            if (!File.Exists(IniFile))
                return "";

            string current = "";
            foreach (string raw in File.ReadAllLines(IniFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // eq > 0 skips lines with no '=' and lines that start with '='; for example "Port
                // = 443" under [Net] gives "443" for ReadIni("net", "PORT"), since section and key
                // match without regard to case.
                int eq = line.IndexOf('=');
                if (eq > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase)
                    && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }

        public static void writeLog(string where, string message)
        {
            mut.WaitOne();
            try
            {
                // The path points to a logs subfolder of InstallPath; if that folder is absent,
                // AppendText throws and the empty catch loses the entry.
                using (StreamWriter writer = File.AppendText(Path.Combine(InstallPath, "logs\\MyLog.log")))
                {
                    writer.WriteLine(DateTime.UtcNow.ToString() + " " + where + " " + message);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The release sits in finally so that a failed write cannot leave later callers
                // waiting on the mutex.
                mut.ReleaseMutex();
            }
        }
    }
}
