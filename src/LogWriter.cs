/*
 * The program's log: each call appends one line, date and time, level and message, to
 * ClientCertChk.log beside the exe.
 */
using System;
using System.IO;


namespace Logger
{
    public class LogWriter
    {
        private string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientCertChk.log");

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
        }
    }
}
