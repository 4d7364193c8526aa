/*
 * Keeps an in-memory, time-stamped list of log messages, with optional exceptions, and echoes each
 * to the console. Registration shares one instance across all its logging and returns the full
 * history through getRegistrationLog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;

namespace Daldebex.Common
{
    internal struct LogObject
    {
        public DateTime time;
        public string msg;
        public Exception ex;
        public LogObject(string msg, Exception ex)
        {
            this.msg = msg;
            this.ex = ex;
            this.time = DateTime.Now;
        }
    }
    public class VLog
    {
        List<LogObject> logs = new List<LogObject>();
        public void log(String msg)
        {
            logs.Add(new LogObject(msg, null));
            Console.WriteLine(msg);
        }

        public void log(String msg, Exception ex)
        {
            logs.Add(new LogObject(msg, ex));
            Console.WriteLine(msg + " Exception: " + ex.ToString());
        }

        /// <summary>
        /// Each entry becomes "time: message", followed by the exception on an indented line when
        /// one was logged.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (LogObject lo in logs)
            {
                sb.Append(lo.time).Append(": ").Append(lo.msg);
                if (lo.ex != null)
                {
                    sb.Append("\n\t").Append(lo.ex);
                }
                sb.Append("\n");
            }
            return sb.ToString();
        }
    }
}
