/*
 * Keeps one process-wide log file path in a static field and appends timestamped lines to it.
 * PrintProps writes each property of a WMI property collection to both the console and that log.
 */
using System;
using System.Management;
using System.IO;

namespace Hypvmng
{
    public static class Logger
    {
        private static string m_strLogFile;

        public static void SetLogFile(string strNewLogFile)
        {
            m_strLogFile = strNewLogFile;
        }

        public static string GetLogFile()
        {
            return m_strLogFile;
        }

        public static void WriteLogLine(string strNewLogLine)
        {
            try
            {
                // A null or empty path is replaced by a default path relative to the current
                // working directory, and that default stays in effect for later calls.
                if (m_strLogFile == "" || m_strLogFile == null)
                {
                    m_strLogFile = @".\logs\Hypvmng.dll.log";
                }
                // Each line gets a month-day-year 24-hour timestamp and five spaces, then the
                // text. Any failure, such as a missing logs folder, is swallowed, so the line is
                // lost.
                System.IO.File.AppendAllText(m_strLogFile, DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss     ") + strNewLogLine + System.Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        public static void PrintProps(ref PropertyDataCollection properties)
        {
            Console.WriteLine("-------------------");
            foreach (PropertyData p in properties)
            {
                try
                {
                    // A property named Caption with value X prints as <Caption>X</Caption>. A null
                    // value throws on ToString and is caught, so that property is skipped in both
                    // outputs.
                    Console.WriteLine(string.Format("<{0}>{1}</{0}>", p.Name, p.Value.ToString()));
                    Logger.WriteLogLine(string.Format("<{0}>{1}</{0}>", p.Name, p.Value.ToString()));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
