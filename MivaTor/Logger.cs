using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using System.Reflection;
using MivaTor.Internal;

namespace MivaTor
{
    /// <summary>
    /// Every public Write method resolves the calling assembly's setting and writes one entry to
    /// that assembly's XML or text log. Errors while writing are caught in WriteMessage and passed
    /// to WriteToLogFailed.
    /// </summary>
    public class Logger
    {
        //Log files are loaded, changed and saved whole: one entry is written at a time
        private static readonly object _writeLock = new object();

        #region Public Methods
        /// <summary>
        /// Use this function when a serious situation occurs that don't need stopping the scheduled tasks and which indicates the application will not be able to recover from this exception.
        /// Eg.: hardware failure, database cannot be connected, transaction log full etc
        /// </summary>
        /// <param name="line">Line to log. Please with as much info as possible</param>
        /// <param name="exc">Exception associated with the log. Message and stack tracel appended to the line</param>
        public static void WriteCritical(string line, Exception exc = null)
        {
            string mtd = "";
            string msg = line;
            if (exc != null)
            {
                // Trim drops the space when the line is empty. For example, "all" with "cause"
                // gives "all cause", and "" with "cause" gives "cause".
                msg = (msg + " " + exc.Message).Trim();
            }
            try
            {
                // Frame 1 is the method that called WriteCritical, so it becomes Mtd. If the frame
                // is not available, GetMethod throws, the catch swallows it and mtd stays "".
                StackFrame frame = new StackTrace().GetFrame(1);
                mtd = frame.GetMethod().Name;
            }
            catch
            {
            }
            // GetCallingAssembly must be called here, in the public method. Inside WriteMessage it
            // would return this logger's own assembly and pick the wrong setting and Asm.
            WriteMessage(msg, MivaTor.Internal.Constants.Severity.Critical, Assembly.GetCallingAssembly(), mtd, exc);
        }

        /// <summary>
        /// Use this function if exception occur and you want to log it as an error. 
        /// Altough Write Critical is different from Error, you can use them both in the same catch block 
        /// or in cases where the error does not provide reasons to consider it as critical.
        /// If you are unsure you should probably use this instead of critical.
        /// </summary>
        /// <param name="exc">Exception object</param>
        /// <param name="extraInfo">Text logged together with the message in the exception object</param>
        public static void WriteException(Exception exc, string extraInfo = "")
        {
            string mtd = "";
            string msg = extraInfo;
            if (exc != null)
            {
                msg = (msg + " " + exc.Message).Trim();
            }
            try
            {
                StackFrame frame = new StackTrace().GetFrame(1);
                mtd = frame.GetMethod().Name;
            }
            catch
            {
            }
            WriteMessage(msg, MivaTor.Internal.Constants.Severity.Error, Assembly.GetCallingAssembly(), mtd, exc);
        }

        /// <summary>
        /// Used when warning is going to be logged. Eg, if a validation fails and program can handle handle the file. 
        /// The app still runs but requires corrective action  before an error occurs.
        /// </summary>
        /// <param name="line">Line to log. Please with as much info as possible</param>
        /// <param name="exc">Exception associated with the log. Message and stack tracel appended to the line</param>
        public static void WriteWarning(string line, Exception exc = null)
        {
            String mtd = "";
            String msg = line;
            if (exc != null)
            {
                msg = (msg + " " + exc.Message).Trim();
            }

            try
            {
                StackFrame frame = new StackTrace().GetFrame(1);
                mtd = frame.GetMethod().Name;
            }
            catch
            {
            }
            WriteMessage(msg, MivaTor.Internal.Constants.Severity.Warning, Assembly.GetCallingAssembly(), mtd, exc);
        }

        /// <summary>
        /// This is used for informal messages, for example if a long running task is started. 
        /// Data is typically useful information that you want to see during normal processing and is always rendered.
        /// But out of the normal, instead of writing a Critical, Error or Warning-log, sometimes it can be useful to explain 
        /// what's actually happening, when things go wrong to ease the troubleshooting process. 
        /// </summary>
        /// <param name="line">Line to log</param>
        public static void WriteInfo(string line)
        {
            string mtd = "";
            try
            {
                StackFrame frame = new StackTrace().GetFrame(1);
                mtd = frame.GetMethod().Name;
            }
            catch
            {
            }
            // No exception is passed, so the entry never carries a stack trace.
            WriteMessage(line, MivaTor.Internal.Constants.Severity.Information, Assembly.GetCallingAssembly(), mtd, null);
        }

        /// <summary>
        /// It’s a debug-statement. 
        /// It is there during development and should be left out during production since the data is a bit too noisy for normal processing.
        /// Verbose is useful when you want to dig into more intricate details of whats going on when processing a task, 
        /// eg if validation fails on something and you want to know exactly which user input that triggered the validation rule. 
        /// </summary>
        /// <param name="line">Line to log</param>
        public static void WriteVerbose(string line)
        {
            string mtd = "";
            try
            {
                System.Diagnostics.StackFrame frame = new System.Diagnostics.StackTrace().GetFrame(1);
                mtd = frame.GetMethod().Name;
            }
            catch { }
            WriteMessage(line, Internal.Constants.Severity.Verbose, Assembly.GetCallingAssembly(), mtd, null);
        }
        
        /// <summary>
        /// Tests call this after rewriting MivaTor.xml and expect the next write to follow the new
        /// settings.
        /// </summary>
        public static void ForceConfigReload()
        {
            Config.GetInstance().ClearAssemblySettings();
        }
        #endregion Public Methods

        #region Private Methods - Write Log
        /// <summary>
        /// Main function for writing log file.
        /// Los level is checked based on settings in Config class. 
        /// Write methods with exception input parameter should be used when exception is available.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="logSeverity"></param>
        /// <param name="callingAssembly"></param>
        /// <param name="logSourceMethod"></param>
        /// <param name="exc"></param>
	    private static void WriteMessage(string msg, Constants.Severity logSeverity, Assembly callingAssembly, string logSourceMethod, Exception exc = null)
	    {
		    try{
			    // The lock covers the whole load, append and save of a file. Without it, two
			    // threads could load the same file and the later save would drop the other's
			    // entry. It only guards threads in this process.
			    lock (_writeLock)
			    {
				    // The setting is looked up again for every entry, keyed by the calling
				    // assembly's file location.
				    MivaTor.Internal.AssemblySetting asmSetting =  MivaTor.Internal.Config.GetInstance().GetAssemblySetting(callingAssembly.Location);

				    // Smaller values are more severe: Lvl runs from 1 (Critical) to 16 (Verbose).
				    // With level Warning (4), entries of 1, 2 and 4 are written and 8 and 16 are
				    // dropped.
				    if (logSeverity <= asmSetting.LogLevel)
				    {
					    if (asmSetting.LogFileFormat == Constants.LogFormat.Xml)
					    {
						    WriteToXmlFile (CreateLogEntry (msg, logSeverity, callingAssembly.ManifestModule.Name, logSourceMethod, exc), asmSetting.GetLogFilePath ());
					    } 
					    else
					    {
						    // WriteToTextFile swallows its own errors, so a failing text log never
						    // reaches WriteToLogFailed.
						    WriteToTextFile (asmSetting.GetLogFilePath (), msg, logSeverity, callingAssembly, logSourceMethod, exc);	
					    }
				    }
			    }
		    } 
		    catch(Exception logEx){
			    // This runs after the lock is released. The fallback writes to MivaTor.txt without
			    // holding the lock.
			    WriteToLogFailed (logEx, msg, logSeverity, callingAssembly, logSourceMethod, exc);
		    }
	    }

	    private static void WriteToLogFailed(Exception logEx, string msg, Constants.Severity logSeverity, Assembly callingAssembly, string logSourceMethod, Exception originalEx = null)
	    {
		    try {
			    try{
				    // The relative path resolves against the current directory. A Critical entry
				    // about the failure, attributed to this logger's assembly, comes first. The
				    // original entry follows with its own severity.
				    WriteToTextFile ("MivaTor.txt", "Write to log failed with exception " + logEx.Message + ". Original log entry is written below this exception.", 
					    Constants.Severity.Critical, Assembly.GetExecutingAssembly ()
				    , logSourceMethod, logEx);
			    
				    WriteToTextFile ("MivaTor.txt", "Original exception: " + msg, logSeverity, callingAssembly, logSourceMethod, originalEx);
			    }
			    catch (Exception logLoggerEx)
			    {
				    Config cfg =  Config.GetInstance ();

				    if (!cfg.LogFailedMsgBoxDisplayed) {
					    cfg.LogFailedMsgBoxDisplayed = true;
					    MessageBox.Show("Failed to create logfile, " + logLoggerEx.Message + Environment.NewLine + Environment.NewLine + "Original log exception: " + logEx.ToString());
				    }
			    }
		    }
		    catch(Exception logLoggerEx2){
			    MessageBox.Show("Failed to create logfile, " + logLoggerEx2.Message + Environment.NewLine + Environment.NewLine + "Original log exception: " + logEx.ToString());	
		    }
	    }
        #endregion Private Methods - Write Log

        #region Private Methods - Log File Handling
        /// <summary>
        /// Called for text log entries
        /// </summary>
        /// <param name="logFilePath"></param>
        /// <param name="msg"></param>
        /// <param name="logSeverity"></param>
        /// <param name="callingAssembly"></param>
        /// <param name="logSourceMethod"></param>
        /// <param name="ex"></param>
        private static void WriteToTextFile(string logFilePath, string msg, Constants.Severity logSeverity, System.Reflection.Assembly callingAssembly, string logSourceMethod, Exception ex = null)
        {
            StreamWriter sw = null;
            try
            {
                // true appends. The file is opened and closed for each entry.
                using (sw = new StreamWriter(logFilePath, true, System.Text.Encoding.Default))
                {
                    if (ex != null)
                    {
                        msg = msg + Environment.NewLine + ex.StackTrace;
                    }
                    // The explicit \r plus WriteLine's newline ends each line with \r followed by
                    // Environment.NewLine. A stack trace joined to msg spans further lines that
                    // have no tab fields. The time uses the current culture's format.
                    sw.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\r", GetSeverityText(logSeverity), DateTime.Now.ToString(), callingAssembly.ManifestModule.Name, logSourceMethod, msg));
                }
            }
            catch {}
        }

        private static LogEntry CreateLogEntry(string message, Constants.Severity logSeverity, string assemblyName, string logSourceMethod, Exception exc = null)
        {
            DateTime dt = DateTime.Now;
            LogEntry entry = new LogEntry();
            entry.Lvl = (int)logSeverity;
            // Year-month-day order with milliseconds, so entries sort by text.
            entry.Date = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", dt);

            entry.Asm = assemblyName;
            entry.Mtd = logSourceMethod;
            entry.Host = GetHostName();
            entry.Msg = message;
            // An exception that was created but never thrown has a null StackTrace, so no Trc is
            // set.
            if (exc != null && exc.StackTrace != null)
            {
                entry.Trc = exc.StackTrace.TrimStart(new char[] { }); //Trim starting whitespace
            }

            return entry;
        }

        /// <summary>
        /// Writes a file holding only an empty Log root, replacing any file already at that path.
        /// </summary>
        private static void CreateXmlLogFile(string logfilePath)
        {
            XmlTextWriter writer = null;
            try
            {
                writer = new XmlTextWriter(logfilePath, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;

                writer.WriteStartDocument();
                writer.WriteStartElement("Log");
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            catch (Exception ex) { throw ex; }
            finally
            {
                if (writer != null)
                {
                    writer.Flush();
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Called for xml file entries
        /// Assembly setting for the calling process is loaded for each log entry,
        /// this because the setting should change instantly when changed in config file (without restarting the process)
        /// </summary>
        /// <param name="entry"></param>
        private static void WriteToXmlFile(LogEntry entry, string xmlLogPath)
        {
            string xmlText;

            // Above 100 * 1024 * 1024 = 104,857,600 bytes the log is rolled over. "Test.log.xml"
            // becomes "Test.logOLD.xml", and any earlier OLD file is replaced.
            if (File.Exists(xmlLogPath) && new FileInfo(xmlLogPath).Length > 100 * 1024 * 1024)
            {
                string newFilepath = Path.GetDirectoryName(xmlLogPath) + "\\" + Path.GetFileNameWithoutExtension(xmlLogPath) + "OLD" + Path.GetExtension(xmlLogPath);
                if (File.Exists(newFilepath))
                {
                    File.Delete(newFilepath);
                }
                File.Copy(xmlLogPath, newFilepath, true);
                File.Delete(xmlLogPath);
            }

            // AppendLogEntryToFile loads the file, so the file must exist and have a root before
            // appending.
            if (!File.Exists(xmlLogPath))
            {
                CreateXmlLogFile(xmlLogPath);
            }

            // Serializing runs outside the try, so a serialization error reaches WriteMessage
            // without setting the log file aside.
            xmlText = XmlSerialize(entry);

            try
            {
                AppendLogEntryToFile(xmlText, xmlLogPath);
            }
            catch (Exception)
            {
                // Any append failure, such as a file that is not XML, moves the file to
                // "<path>_loadError_<yyyyMMdd_HHmmss_ffff>.log.xml". The code then starts a fresh
                // file and retries once. A second failure goes on to WriteToLogFailed.
                if (File.Exists(xmlLogPath))
                {
                    File.Copy(xmlLogPath, xmlLogPath + "_loadError_" + string.Format("{0:yyyyMMdd_HHmmss_ffff}", DateTime.Now) + ".log.xml", true);
                    File.Delete(xmlLogPath);
                }
                CreateXmlLogFile(xmlLogPath);
                AppendLogEntryToFile(xmlText, xmlLogPath);
            }
        }

        private static string XmlSerialize(LogEntry entry)
        {
            string xmlText = string.Empty;
            try
            {
                XmlSerializer xser = new XmlSerializer(typeof(LogEntry));

                StringBuilder sb = new StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(sb, settings))
                {
                    xser.Serialize(writer, entry);
                    xmlText = sb.ToString();
                }
            }
            catch (Exception)
            {
                throw;
            }
            return xmlText;
        }

        /// <summary>
        /// The whole file is loaded and saved again for each entry, so the cost grows with file
        /// size up to the rollover limit.
        /// </summary>
        private static void AppendLogEntryToFile(string newXmlText, string xmlLogPath)
        {
            XmlDocument xmlDocLogFile = new XmlDocument();
            XmlDocument xDocNewEntry = new XmlDocument();
            // Stops Load from fetching external DTDs or entities named in the log file.
            xmlDocLogFile.XmlResolver = null;

            xmlDocLogFile.Load(xmlLogPath);
            xDocNewEntry.LoadXml(newXmlText);

            XmlElement root = xmlDocLogFile.DocumentElement;

            XmlNode rootNewEntry = xDocNewEntry.DocumentElement;

            // The serialized root's children are wrapped in an Entry element under Log, giving
            // Log/Entry/Lvl and so on.
            XmlNode node = xmlDocLogFile.CreateElement("Entry");

            node.InnerXml = rootNewEntry.InnerXml;

            root.AppendChild(node);

            xmlDocLogFile.Save(xmlLogPath);
        }
        #endregion

        #region Private help methods
        /// <summary>
        /// A DNS failure yields an empty Host rather than losing the entry.
        /// </summary>
        private static string GetHostName()
        {
            string hostname = "";
            try
            {
                hostname = System.Net.Dns.GetHostName();
            }
            catch (Exception)
            {
                hostname = "";
            }
            return hostname;
        }

        /// <summary>
        /// Convert log severity to text and make text levels
        /// the same length
        /// </summary>
        /// <param name="severity"></param>
        /// <returns></returns>
        private static string GetSeverityText(MivaTor.Internal.Constants.Severity severity)
        {
            // Pads names to 10 characters for aligned text columns. "Warning" (7) gets 3 spaces,
            // while "Information" (11) is left as it is.
            if (severity.ToString().Length < 10)
            {
                return severity.ToString() + new string(' ', (10 - severity.ToString().Length));
            }
            else
            {
                return severity.ToString();
            }
        }
        #endregion
    }
}
