/*
 * Reads the XML settings file and hands out one AssemblySetting per calling assembly through a
 * single shared instance. GetAssemblySetting keeps the last used setting plus a list of every
 * setting loaded since the last clear. On a miss it reads the assembly-named node or the
 * DefaultIfNotDefined node, creating the file or node when absent, and converts that node's text
 * into a setting. It then resolves and creates the log directory and runs log cleanup. Every 90
 * minutes the list is dropped so that edits to the file take effect. Diagnostic lines go to
 * MivaTor.log beside the application, but only while the current level is Debug.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;

namespace MivaTor.Internal
{
    #region Internal Classes
    /// <summary>
    /// Handle configuration setting (one xml file - so only one MivaTor logger instance per process)
    /// </summary>
    internal class Config
    {
        #region Local Variables
        /// <summary>
        /// Holds only the file name until the constructor prefixes a directory.
        /// </summary>
        private static string _configFile = "MivaTor.xml";
        #endregion

        #region Singleton Pattern Members
        /// <summary>
        /// Static initializers run in textual order, so _configFile already holds its plain name
        /// when this constructor runs and prefixes it.
        /// </summary>
        private static readonly Config _configInstance = new Config();
        #endregion

        private AssemblySetting _currentAsmSetting;
        /// <summary>
        /// Starts at MinValue, so the first call finds the refresh interval expired. It is updated
        /// only when a setting is read from file.
        /// </summary>
        private DateTime _lastConfigLoadTime = DateTime.MinValue;
        /// <summary>
        /// Cache of the settings loaded since the last clear, searched by assembly file name
        /// without regard to case.
        /// </summary>
        private List<AssemblySetting> _assemblySettings = new List<AssemblySetting>();
        
        //The level for the Debug writing messages.
        private Constants.Severity _currentSeverity = Constants.Severity.Information;
        /// <summary>
        /// The logger sets this after it shows its failure message box, so later failures in the
        /// same process do not show the box again.
        /// </summary>
        private bool _logFailedMsgBoxDisplayed;

        #region Constructors
        /// <summary>
        /// Instance created for first call
        /// Locate the settings file
        /// </summary>
        private Config()
        {
            //First attempt places the config file in the shared HtDisplay directory, so that a single file serves every logged DLL and can be updated once.
            string dir = GetBaseDir();
            // Resolves the HtDisplay folder that sits beside the application base directory;
            // GetFullPath collapses the .. step.
            string primaryConfigDirectory = System.IO.Path.GetFullPath(dir + @"..\HtDisplay\");
            if (System.IO.Directory.Exists(primaryConfigDirectory))
            {
                _configFile = System.IO.Path.Combine(primaryConfigDirectory, _configFile);
            }
            else
            {//If the first attempt directory doesn't exist, fall back to the original behavior of locating the config file in the same directory as the dll.
                _configFile = dir + _configFile;
            }
        }
        #endregion

        public static Config GetInstance()
        {
            return _configInstance;
        }

        public AssemblySetting GetAssemblySetting(string callingAssemblyFullPath)
        {
            string assName = Path.GetFileName(callingAssemblyFullPath);

            // Once more than 90 minutes have passed since the last file load, the cache and the
            // current setting are cleared. The next lines then read the file again and restart the
            // interval.
            if (DateTime.Now.Ticks > _lastConfigLoadTime.AddMinutes(90).Ticks)
            {
                // This line is written under the severity of the previously selected setting,
                // because the new one is not known yet.
                DebugLog("Calling assembly name = " + assName + ", refresh settings from config file, more than 90 minutes since last reload.");
                ClearAssemblySettings();
            }
            
            // When the same assembly logs again, the remembered setting is returned directly. A
            // different assembly name, compared case-insensitively, is looked up in the cache and
            // then in the file.
            if (_currentAsmSetting == null || _currentAsmSetting.AssemblyName.ToLower() != assName.ToLower())
            {
                _currentAsmSetting = GetInMemorySetting(assName);
                if (_currentAsmSetting == null)
                {
                    // The interval restarts at this read. The returned setting is cached below
                    // even when it came from defaults after a read error, so the file is not read
                    // again for this assembly until the next clear.
                    _lastConfigLoadTime = DateTime.Now;
                    _currentAsmSetting = GetSettingFromFile(assName, Path.GetDirectoryName(callingAssemblyFullPath));
                    // Taking the assembly's level here lets a Debug level in its node turn on the
                    // MivaTor.log lines for the load that follows.
                    _currentSeverity = _currentAsmSetting.LogLevel; //Set this severity level as the current severity level for this instance of Config.
                    DebugLog("Calling assembly name = " + assName + ". Settings loaded from config file.");
                    // Old-file deletion and the size check run only on a file load, that is on the
                    // first use of an assembly and after each clear, not on every log call.
                    CheckAssemblyLogFiles(_currentAsmSetting);
                    _assemblySettings.Add(_currentAsmSetting);
                }
                else
                {
                    _currentSeverity = _currentAsmSetting.LogLevel; //Set this severity level as the current severity level for this instance of Config.
                    DebugLog("Calling assembly name = " + assName + ". Settings existed in memory instance.");
                }
            }
            return _currentAsmSetting;
        }

        /// <summary>
        /// The logger's ForceConfigReload and the 90-minute refresh both call this. It does not
        /// reset the load time; the next GetAssemblySetting simply misses and reads the file.
        /// </summary>
        public void ClearAssemblySettings()
        {
            _assemblySettings.Clear();
            _currentAsmSetting = null;
        }

        public bool LogFailedMsgBoxDisplayed { get => _logFailedMsgBoxDisplayed; set => _logFailedMsgBoxDisplayed = value; }

        #region Private methods - Read/Create Config File
        private AssemblySetting GetInMemorySetting(string assemblyName)
        {
            foreach (AssemblySetting asmSetting in _assemblySettings)
            {
                if (asmSetting.AssemblyName.ToLower() == assemblyName.ToLower())
                {
                    return asmSetting;
                }
            }

            return null;
        }
        #endregion

        #region Private methods - CONFIG FILE
        /// <summary>
        /// Load settings from xml file per assembly name 
        /// default settings from config file is used if no named node exists
        /// Create default settings file if not exists
        /// Create (xml) log file if <LogFile> is not configured
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <param name="assemblyDirectory"></param>
        /// <returns></returns>
        private AssemblySetting GetSettingFromFile(string assemblyName, string assemblyDirectory)
        {
            // Stays null when reading fails, and the finally block then builds a setting from the
            // class defaults.
            XmlNode settingsNode = null;
            AssemblySetting settings = null;
            try
            {
                if (File.Exists(_configFile))
                {
                    DebugLog("Read settings from " + _configFile);
                    settingsNode = GetSettingsNode(assemblyName);
                }
                else
                {
                    DebugLog("Create default settings file " + _configFile);
                    // The settings file must exist before the default node is added, because
                    // CreateDefaultNode reloads the file from disk when it is given no document.
                    CreateXmlSettingsFile();
                    settingsNode = CreateDefaultNode();
                }
            }
            catch (Exception ex)
            {
                ConfigReadError(ex);
            }
            finally
            {
                // Runs whether or not the read succeeded. With a null node, GetConfigValues keeps
                // every default and SetLogFilePath bases the path on the application directory.
                settings = GetConfigValues(assemblyName, settingsNode);
                settings = SetLogFilePath(settingsNode, settings, assemblyDirectory);
            }
            return settings;
        }
	
        private void ConfigReadError(Exception exc)
        {
            try
            {
                LogException("Unable to read " + _configFile + " in MivaTor config class, recreate file, exception was:", exc);
                // The unreadable file is kept beside the original with a .readerror suffix,
                // overwriting any earlier copy, before an empty settings file replaces it.
                File.Copy(_configFile, _configFile + ".readerror", true);
                CreateXmlSettingsFile();
            }
            catch (Exception ex2)
            {
                LogException("Recreate config failed:", ex2);
            }
        }

        /// <summary>
        /// Load xml settings file and return assembly named node
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <returns></returns>
        private XmlNode GetSettingsNode(string assemblyName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, any external DTD or entity the file references is not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(_configFile);
            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                // An assembly gets its own settings through an element named like its file, such
                // as App.dll, matched without regard to case. Only direct children of the root
                // element are searched.
                if (node.NodeType == XmlNodeType.Element && node.Name.ToLower() == assemblyName.ToLower())
                {
                    return node; //Assembly named node
                }
            }
            //No assembly match, use default node if exists
            XmlNode defaultNode = xmlDoc.SelectSingleNode("Settings/DefaultIfNotDefined");
            // The XPath finds the default only when the root element is named Settings. If no
            // default is found, one with default values is appended to the loaded document and
            // saved.
            if (defaultNode == null)
            {
                defaultNode = CreateDefaultNode(xmlDoc);
            }
            return defaultNode;
        }

        private AssemblySetting GetConfigValues(string assemblyName, XmlNode settingsNode)
        {
            AssemblySetting asmSetting = new AssemblySetting(assemblyName);
            if (settingsNode != null)
            {
                // Children are applied in document order: unknown element names are ignored, and a
                // repeated element overwrites the earlier value.
                foreach (XmlNode node in settingsNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        switch (node.Name.ToLower())
                        {
                            case "logfile":
                                // The single LogFile text feeds both the name start and the
                                // directory. For ..\Logs\ the name part is empty and the directory
                                // part is ..\Logs.
                                asmSetting.LogFileNameStart = GetLogFileName(node.InnerText.Trim());
                                asmSetting.LogFileDirectory = GetLogFileDirectory(node.InnerText.Trim());
                                break;
                            case "fileformat":
                                asmSetting.LogFileFormat = GetLogFileFormat(node.InnerText.Trim());
                                break;
                            case "logseverity":
                                asmSetting.LogLevel = GetLogSeverity(node.InnerText.Trim());
                                break;
                            case "filegrouping":
                                asmSetting.FileGrouping = GetFileGroup(node.InnerText.Trim());
                                break;
                            case "savelogperiod":
                                // Text below 1 or text that cannot be parsed becomes 1.
                                asmSetting.SaveLogPeriod = GetInteger(node.InnerText.Trim(), 1);
                                break;
                            case "maxlogsizemb":
                                asmSetting.MaxLogSizeMB = GetInteger(node.InnerText.Trim(), 1);
                                break;
                        }
                    }
                }
            }
            return asmSetting;
        }

        /// <summary>
        /// Full path is combined if LogFileDirectory is relative to the calling assembly or configl file (if default setting is used)
        /// </summary>
        /// <param name="settingsNode"></param>
        /// <param name="asmSetting"></param>
        /// <param name="asmDirectory"></param>
        /// <returns></returns>
        private AssemblySetting SetLogFilePath(XmlNode settingsNode, AssemblySetting asmSetting, string asmDirectory)
        {
            string basePath = asmDirectory;
            // For the default node, or when no node was read, a configured file name makes the
            // path relative to the application directory. With only a directory configured,
            // basePath stays the calling assembly's folder. For example, the created default
            // ..\Logs\ gives an empty name, so logs go to a Logs folder in the parent of the
            // assembly's folder.
            if (settingsNode == null || settingsNode.Name == "DefaultIfNotDefined")
            {
                if (asmSetting.LogFileNameStart != "")
                {
                    basePath = GetBaseDir();
                }
            }

            try
            {
                //Full path is combined if LogFileDirectory is relative (not LogFileDirectory can be empty foo example if only file name is configured "logfilename.log" )
                if (asmSetting.LogFileDirectory.StartsWith("."))
                {
                    // A separator is added so that basePath and the relative part form one path
                    // before GetFullPath resolves the dots.
                    if (!basePath.EndsWith("\\"))
                    {
                        basePath = basePath + "\\";
                    }
                    asmSetting.LogFileDirectory = Path.GetFullPath(basePath + asmSetting.LogFileDirectory);
                }
                else
                {
                    // Path.Combine returns the configured directory unchanged when it is rooted,
                    // and basePath when it is empty.
                    asmSetting.LogFileDirectory = Path.Combine(basePath, asmSetting.LogFileDirectory);
                }

                //Create directory if it do not exist
                if (!Directory.Exists(asmSetting.LogFileDirectory))
                {
                    Directory.CreateDirectory(asmSetting.LogFileDirectory);
                }
            }
            catch (Exception ex) {
                LogException(asmSetting.AssemblyName + ", combine/create log file directory " 
                    + asmSetting.LogFileDirectory + " failed, directory changed to " + basePath, ex);
                // If the directory cannot be resolved or created, logging falls back to basePath
                // instead of failing the setting.
                asmSetting.LogFileDirectory = basePath;
            }

            if (asmSetting.LogFileNameStart == "")
            {
                // Without a configured name, the assembly's file name minus its extension is used,
                // so App.dll logs to files starting App_.
                asmSetting.LogFileNameStart = Path.GetFileNameWithoutExtension(asmSetting.AssemblyName);
            }

            asmSetting.LogFileNameStart += "_"; //Underscore always to prepend date/version/month string and ending .log

            // AssemblySetting builds paths by plain concatenation, so the directory must end in a
            // separator.
            if (!asmSetting.LogFileDirectory.EndsWith("\\"))
            {//Ending backslash always
                asmSetting.LogFileDirectory = asmSetting.LogFileDirectory + "\\";
            }

            return asmSetting;
        }
        #endregion Private methods Config File

        #region Private methods - CONFIG SETTINGS
        /// <summary>
        /// Create settings file with header and descriptive comments
        /// </summary>
        private void CreateXmlSettingsFile()
        {
            XmlTextWriter writer = null;
            try
            {
                // Overwrites any file at this path with a Settings root that holds only
                // explanatory comments; CreateDefaultNode adds the settings node afterwards.
                writer = new XmlTextWriter(_configFile, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;

                writer.WriteStartDocument();
                writer.WriteComment("MivaTor.dll settings.");
                writer.WriteStartElement("Settings");

                writer.WriteComment("<LogFile>, If empty or directoryPath with ending backslash only: Logfile with the same name as calling assembly will be used. Full path or relative to calling assembly location. Extension is changed to .log or .log.xml depending on LogFormat setting.");
                writer.WriteComment("Named DefaultIfNotDefined node: All calling assemblies without explicit assembly node setting will write log to this file. Full path or relative to MivaTor.dll. Extension .log or .log.xml will be added.");
                writer.WriteComment("<FileFormat>: 0=Text; 1=Xml");
                writer.WriteComment("<LogSeverity> Options = Critical (1), Error (2), Warning (4), Information (8), Verbose (16)");
                writer.WriteComment("<FileGrouping> Options = y (year), m (month), w (week), d (day)");
                writer.WriteComment("<SaveLogPeriod> Options = Delete logFiles older than x FileGrouping, for example if FileGrouping is month and SaveLogPeriod is 3, logFiles older than 3 month will continuously be deleted.");
                writer.WriteComment("<MaxLogSizeMB> Max file size in MegaByte, if size exceeds the limit file will be copied to LogFileName + _(dateTime) + extension. Min = 1 MB.");
                writer.WriteComment("Copy DefaultIfNotDefined node structure and change the main node name to assemblyName.dll/program.exe if you want explicit log setting for a certain assembly/program");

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
        /// Create default node (with content) and append to setting file.
        /// A configured default node can be preserved if the file is deleted and settings file is recreated.
        /// </summary>
        /// <returns></returns>
        private XmlNode CreateDefaultNode(XmlDocument openXmlDoc = null)
        {
            // Reuses the document GetSettingsNode already opened, otherwise loads the file from
            // disk. In both cases the file is saved with the new node appended.
            XmlDocument xmlDoc = openXmlDoc;
            if (xmlDoc == null)
            {
                xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(_configFile);
            }

            XmlElement root = xmlDoc.DocumentElement;
            XmlNode node = xmlDoc.CreateElement("DefaultIfNotDefined");
            // These defaults differ from AssemblySetting's own: monthly files, kept two months, in
            // a Logs folder one level up.
            node.AppendChild(CreateSubNode(xmlDoc, "LogFile", "..\\Logs\\"));
            node.AppendChild(CreateSubNode(xmlDoc, "FileFormat", "1"));
            node.AppendChild(CreateSubNode(xmlDoc, "LogSeverity", "Information"));
            node.AppendChild(CreateSubNode(xmlDoc, "FileGrouping", "month"));
            node.AppendChild(CreateSubNode(xmlDoc, "SaveLogPeriod", "2"));
            node.AppendChild(CreateSubNode(xmlDoc, "MaxLogSizeMB", "3"));
            root.AppendChild(node); //Append to root
            xmlDoc.Save(_configFile);
            return node;
        }

        private static XmlNode CreateSubNode(XmlDocument xmlDoc, string newNodeName, string innerText)
        {
            XmlElement newNode = xmlDoc.CreateElement(newNodeName);
            newNode.InnerText = innerText;
            return newNode;
        }

        private string GetLogFileName(string xmlFilepath)
        {
            string logParam = "";
            try
            {
                // Returns the part after the last separator. The result is empty for empty text or
                // a path ending in a backslash, and SYSTEMLOG if GetFileName throws.
                if (xmlFilepath != "")
                {
                    logParam = Path.GetFileName(xmlFilepath);
                }
            }
            catch (Exception ex)
            {
                LogException("Config setting <LogFile>, Path.GetFileName(" + xmlFilepath + ") failed, default SYSTEMLOG is used.", ex);
                logParam = "SYSTEMLOG";
            }

            return logParam;
        }

        private string GetLogFileDirectory(string xmlFilepath)
        {
            string directory = "";
            try
            {
                if (xmlFilepath != "")
                {
                    // Returns the part before the last separator, which is empty when the text
                    // holds only a file name. On an exception the empty result leaves the base
                    // directory in use.
                    directory = Path.GetDirectoryName(xmlFilepath);
                }
            }
            catch (Exception ex)
            {
                LogException("Config setting <LogFile>, Path.GetDirectoryName(" + xmlFilepath + ") failed, current directory is used.", ex);
            }

            return directory;
        }

        /// <summary>
        /// 0 = Text
        /// 1 = Xml
        /// </summary>
        /// <param name="logFileFormat"></param>
        /// <returns></returns>
        private Constants.LogFormat GetLogFileFormat(string logFileFormat)
        {
            // Only the exact text 0 selects Text; 1 and every other value give Xml.
            if (logFileFormat == "0")
            {
                return Constants.LogFormat.Text;
            }
            else
            {
                return Constants.LogFormat.Xml;
            }
        }

        /// <summary>
        /// Severities are integer powers of two, this allow flexible log level handling.
        /// </summary>
        /// <param name="severityText"></param>
        /// <returns></returns>
        private Constants.Severity GetLogSeverity(string severityText)
        {
            Constants.Severity severity = Constants.Severity.Information;

            foreach (Constants.Severity testSeverity in Enum.GetValues(typeof(Constants.Severity)))
            {
                // A value matches by enum name ignoring case or by its number, so Warning, warning
                // and 4 all give Warning. No match leaves Information. Debug or 32 turns on
                // MivaTor.log output.
                if (testSeverity.ToString().ToLower() == severityText.ToLower() || ((int)testSeverity).ToString() == severityText)
                {
                    severity = testSeverity;
                    break;
                }
            }

            return severity;
        }

        /// <summary>
        /// Determine how to filename should be built to save a maximum number of logs during a period
        /// </summary>
        /// <param name="xmlFileGroup"></param>
        /// <returns></returns>
        private Constants.FileGrouping GetFileGroup(string xmlFileGroup)
        {
            // Unrecognised text gives Month here, while a missing FileGrouping element leaves
            // AssemblySetting's Day default.
            Constants.FileGrouping fg = Constants.FileGrouping.Month;
            switch (xmlFileGroup.ToLower())
            {
                case "year":
                case "y":
                    fg = Constants.FileGrouping.Year;
                    break;
                case "month":
                case "m":
                    fg = Constants.FileGrouping.Month;
                    break;
                case "week":
                case "w":
                    fg = Constants.FileGrouping.Week;
                    break;
                case "day":
                case "d":
                    fg = Constants.FileGrouping.Day;
                    break;
                default:
                    DebugLog(_configFile + " <FileGrouping> value " + xmlFileGroup + " not recognized. Default setting month is used.");
                    break;
            }

            return fg;
        }

        private int GetInteger(string xmlValue, int minValue = 1)
        {
            int intValue = 0;
            try
            {
                // Empty, non-numeric or out-of-range text throws here and is treated as 0.
                intValue = Convert.ToInt32(xmlValue);
            }
            catch
            {
                intValue = 0;
            }
            // Clamps to the minimum, so 0, -5 or abc all become 1 while 10 stays 10.
            if (intValue < minValue)
            {
                intValue = minValue;
            }

            return intValue;
        }
        #endregion Private methods Config Settings

        #region Private methods - Help methods
        private string GetBaseDir()
        {
            // The trailing backslash is added because callers append file names directly to this
            // value.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!baseDirectory.EndsWith("\\"))
            {
                baseDirectory = baseDirectory + "\\";
            }
            return baseDirectory;
        }

        /// <summary>
        /// Delete old log files and check max size limit
        /// </summary>
        /// <param name="asm"></param>
        private void CheckAssemblyLogFiles(AssemblySetting asm)
        {
            try
            {
                // Deletion runs before the size check. An exception from either is logged and not
                // rethrown, so the setting is still cached and returned.
                string deletedFiles = asm.DeleteOldLogfiles();
                if (deletedFiles != "")
                {
                    DebugLog("Old logfiles deleted:" + deletedFiles);
                }

                deletedFiles = asm.CheckMaxSizeLimit();
                if (deletedFiles != "")
                {
                    DebugLog("Logfile exceeding size limit renamed:" + deletedFiles);
                }
            }
            catch (Exception ex)
            {
                LogException("Error check/delete old or size limit logfiles:", ex);
            }
        }

        private void LogException(string info, Exception ex)
        {
            // Temporarily forces the Debug level so that DebugLog writes the exception whatever
            // the configured level is, then restores the previous level.
            Constants.Severity logSeverity = _currentSeverity;
            _currentSeverity = Constants.Severity.Debug;
            DebugLog(info, ex);
            _currentSeverity = logSeverity;
        }

        /// <summary>
        /// Write a debgu log file if config setting debug is active (level 32)
        /// This file is typically enabled during installation (local installation of a program should create file)
        /// </summary>
        /// <param name="line"></param>
        /// <param name="ex"></param>
        private void DebugLog(string line, Exception ex = null)
        {
            try
            {
                // Only the exact Debug level writes. The level comes from the setting most
                // recently loaded or selected, so output follows whichever assembly logged last.
                if (_currentSeverity == Constants.Severity.Debug)
                {
                    using (StreamWriter sw = new StreamWriter(GetBaseDir() + "MivaTor.log", true, Encoding.Default))
                    {
                        if (ex != null)
                        {
                            line = line + Environment.NewLine + ex.ToString();
                        }
                        // Each line holds the local time and the text separated by a tab. Errors
                        // while writing are caught here and do not reach the caller.
                        sw.WriteLine(string.Format("{0}\t{1}\r", DateTime.Now.ToString(), line));
                    }
                }
            }
            catch {}
        }

        #endregion
    }
    #endregion

    #region Constants
    internal static class Constants
    {
        /// <summary>
        /// Lower numbers are more severe. The logger writes an entry when its value is at most the
        /// configured level, so Warning (4) admits Critical, Error and Warning but not Information
        /// (8).
        /// </summary>
        public enum Severity
        {
            Critical = 1,
            Error = 2,
            Warning = 4,
            Information = 8,
            Verbose = 16,
            Debug = 32
        }

        /// <summary>
        /// Text is 0 and Xml is 1, matching the numbers that FileFormat accepts.
        /// </summary>
        public enum LogFormat
        {
            Text,
            Xml
        }

        public enum FileGrouping
        {
            Year,
            Month,
            Week,
            Day
        }
    }
    #endregion
}
