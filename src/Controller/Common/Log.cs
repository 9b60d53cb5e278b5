/*
 * Writes timestamped text lines to per-type, per-day log files under the application's base
 * directory, through one shared instance whose lock serializes writes from different threads. A
 * file lands at Log/<type>/<yyyy-MM-dd>/<name>.log, and WriteErrorLog writes an exception's full
 * text to Error.log in its type folder.
 */
using System;
using System.Collections;
using System.IO;

namespace Common
{
    public class Log
    {
        public enum LogType { LogAll, LogMachine, WEIGHING, ERROR }

        private static readonly Log mLog = new Log();
        private readonly object lockWrite = new object();

        public static Log GetIns()
        {
            return mLog;
        }

        public void WriteReadmeLog(ArrayList lines, LogType type, string name)
        {
            lock (lockWrite)
            {
                // The date folder is fixed once per call, but each line gets its own timestamp.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", type.ToString(), DateTime.Now.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(path);
                foreach (object line in lines)
                    File.AppendAllText(Path.Combine(path, name + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }

        public void WriteErrorLog(Exception ex, LogType type)
        {
            WriteReadmeLog(new ArrayList() { ex.ToString() }, type, "Error");
        }
    }
}
