/*
 * Writes trace lines into one log file per calendar day, kept in Presenter\download_logs under the
 * local application data folder. Each WriteLine stamps the message with the current month/day and
 * time, then checks whether the day has changed since the last switch. On a new day it creates the
 * folders, and a UTF-8 file with a header line if none exists yet. It then closes the current
 * writer and points the base listener's private file name at the new file, so the next base write
 * opens it. LogDate is the only state that decides when this switch runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32;

namespace PresenterDownloadDriver.Model
{
    /// <summary>
    /// Define the log file name in code
    /// </summary>
    [HostProtection(SecurityAction.LinkDemand, Synchronization = true)]
    public class Logger : TextWriterTraceListener
    {
        private String LogPattern;
        private DateTime LogDate;

        #region Constructors

        public Logger()
        {
            this.LogPattern = ".\\{0:yyyyMMdd}.log";
            // DateTime.MinValue never matches today, so the first WriteLine always performs the
            // switch.
            LogDate = DateTime.MinValue;
        }

        #endregion

        private void SetDailyLogFile()
        {
            DateTime now = DateTime.Now;
            if (LogDate.Day != now.Day || LogDate.Month != now.Month || LogDate.Year != now.Year)
            {
                // appdata folder.
                var logfolder = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Presenter";
                if (!Directory.Exists(logfolder))
                {
                    Directory.CreateDirectory(logfolder);
                }
                logfolder += "\\download_logs\\";
                if (!Directory.Exists(logfolder))
                {
                    Directory.CreateDirectory(logfolder);
                }


                // Then calculate the log file name
                String logFileName = logfolder + string.Format(LogPattern, DateTime.Now);


                string logDir = Path.GetDirectoryName(logFileName);
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                if (!File.Exists(logFileName))
                {
                    StreamWriter sw = new StreamWriter(logFileName, false, Encoding.GetEncoding("UTF-8"));
                    String initialMessage = "[" + DateTime.Now.ToString("M/d H:mm:ss") + "] " + "Trace.WriteLine file created";
                    sw.WriteLine(initialMessage);
                    sw.Close();
                }

                Close();
                // TextWriterTraceListener has no public setter for its file name, so its private
                // fileName field is set by reflection; clearing Writer afterwards makes the base
                // class open that file on the next write.
                FieldInfo fieldInfo = typeof(TextWriterTraceListener).GetField("fileName", BindingFlags.NonPublic | BindingFlags.Instance);

                fieldInfo.SetValue(this, logFileName);

                this.Writer = null;
                LogDate = DateTime.Now;
            }
        }

        private String LogWrite(String message)
        {
            String finalMessage = "[" + DateTime.Now.ToString("M/d H:mm:ss") + "] " + message;
            SetDailyLogFile();
            return finalMessage;
        }

        public override void WriteLine(String message)
        {
            String finalMessage = LogWrite(message);
            if (!String.IsNullOrEmpty(finalMessage))
                base.WriteLine(finalMessage);
        }

    }
}
