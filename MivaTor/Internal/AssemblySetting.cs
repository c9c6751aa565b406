/*
 * Holds one calling assembly's log settings and turns them into file names. The current log path
 * is the directory, then the name start, then a date part chosen by the grouping, then an
 * extension chosen by the format. The cleanup methods use the same name scheme: they compare or
 * rebuild names to delete files older than the retention period and to move aside a current file
 * that is over the size limit. The fields start with defaults that the configuration reader
 * overwrites, and that reader adds the trailing backslash and underscore these names rely on.
 */
using System;
using System.IO;

namespace MivaTor.Internal
{
    internal class AssemblySetting
    {
        private string _assemblyName = string.Empty;
        private Constants.Severity _logLevel = Constants.Severity.Information;
        private Constants.LogFormat _logFileFormat = Constants.LogFormat.Xml;
        private Constants.FileGrouping _fileGrouping = Constants.FileGrouping.Day;
        /// <summary>
        /// Counted in units of FileGrouping, so 7 with Day grouping keeps a week of files and 7
        /// with Month grouping keeps seven months.
        /// </summary>
        private int _saveLogPeriod = 7;
        private string _logFileDirectory = "";
        private string _logFileNameStart = "SYSTEMLOG";
        private int _maxLogSizeMB = 3;

        public AssemblySetting(string assemblyName)
        {
            _assemblyName = assemblyName;
        }

        public string AssemblyName { get => _assemblyName; }

        public Constants.Severity LogLevel { get => _logLevel; set => _logLevel = value; }

        public Constants.LogFormat LogFileFormat { get => _logFileFormat; set => _logFileFormat = value; }

        public Constants.FileGrouping FileGrouping { get => _fileGrouping; set => _fileGrouping = value; }

        public int SaveLogPeriod { get => _saveLogPeriod; set => _saveLogPeriod = value; }

        public string LogFileDirectory { get => _logFileDirectory; set => _logFileDirectory = value; }

        public string LogFileNameStart { get => _logFileNameStart; set => _logFileNameStart = value; }

        public int MaxLogSizeMB { get => _maxLogSizeMB; set => _maxLogSizeMB = value; }

        /// <summary>
        /// Get current log file per time and assembly setting for file grouping (eg, one file each day)
        /// </summary>
        /// <returns></returns>
        public string GetLogFilePath()
        {
            //_logFileDirectory end with backslash, this is checked in config setting read
            return _logFileDirectory + _logFileNameStart + GetDatePart(DateTime.Now) + GetExtension();
        }

        /// <summary>
        /// Delete log files that are older log filenames with period set in config (2 months, 1 week and so on).
        /// Do not call for each log entry (peformance overhead), but daily or so.
        /// </summary>
        /// <returns></returns>
        public string DeleteOldLogfiles()
        {
            string deletedFiles = "";
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(_logFileDirectory);
                // The wildcard selects every file with this name start and extension, including
                // size-limit copies that carry an extra _(timestamp) suffix.
                FileInfo[] logFiles = dirInfo.GetFiles(_logFileNameStart + "*" + GetExtension());

                // The cutoff is the name the log file had at the start of the retention period.
                // Because the date part is zero-padded and runs from year down, names sort in time
                // order.
                string lastSaveFileName = _logFileNameStart + GetDatePart(GetLastSaveDateTime()) + GetExtension();

                foreach (FileInfo file in logFiles)
                {
                    // Files whose names sort before the cutoff, ignoring case, are deleted. For
                    // example, with Month grouping and SaveLogPeriod 2 the cutoff carries the
                    // yyyyMM of two months back. A file from three months back sorts lower and is
                    // deleted, while the file named for the cutoff month stays.
                    if (string.Compare(file.Name, lastSaveFileName, true) < 0)
                    {
                        File.Delete(file.FullName);
                        deletedFiles = deletedFiles + " " + file.Name;
                    }
                }
            }
            catch (Exception) { throw; }

            return deletedFiles;
        }

        /// <summary>
        /// Check configured maximum file size. Checked when settings are loaded.
        /// If exceed, rename current file and return addtional info to help check what has happened.
        /// </summary>
        /// <returns></returns>
        public string CheckMaxSizeLimit()
        {
            string message = "";
            string currentFile = GetLogFilePath();
            try
            {
                if (File.Exists(currentFile))
                {
                    // Both sides are in kilobytes, and the file size is truncated by integer
                    // division. With the default 3 MB the limit is 3072 KB: a file of 3,146,752
                    // bytes gives 3073 and is moved aside, while a file of 3,145,728 bytes gives
                    // exactly 3072 and stays.
                    if ((new FileInfo(currentFile).Length / 1024) > (_maxLogSizeMB * 1024))
                    {
                        // The copy keeps the normal name and inserts the time to the second, and
                        // the original is then deleted, so the next write starts a fresh file
                        // under the normal name.
                        string renameFile = _logFileDirectory + _logFileNameStart + GetDatePart(DateTime.Now) + "_(" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ")" + GetExtension();
                        File.Copy(currentFile, renameFile, true);
                        File.Delete(currentFile);
                        message = "Current logfile " + currentFile + " size limit exceeded, file moved to " + renameFile;
                    }
                }
            }
            catch (Exception) { throw; }

            return message;
        }

        /// <summary>
        /// Used for filename 
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        private string GetDatePart(DateTime datetime)
        {
            // The date part grows more specific with finer grouping: yyyy, yyyyMM, yyyy_vWW or
            // yyyyMMdd. Any value other than the first three falls through to the daily form.
            switch (_fileGrouping)
            {
                case Constants.FileGrouping.Year:
                    return datetime.ToString("yyyy");

                case Constants.FileGrouping.Month:
                    return datetime.ToString("yyyyMM");

                case Constants.FileGrouping.Week:
                    return datetime.ToString("yyyy") + "_v" + GetWeekNumber(datetime);

                case Constants.FileGrouping.Day:
                default:
                    return datetime.ToString("yyyyMMdd");

            }
        }

        public static string GetCurrentWeekNumber()
        {
            return GetWeekNumber(DateTime.Now);
        }

        private static string GetWeekNumber(DateTime datetime)
        {
            int weekNr = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(datetime, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            string week = weekNr.ToString();
            // Single-digit week numbers are padded so that week names sort correctly as text: week
            // 7 becomes 07 and sorts before 12.
            if (week.Length == 1)
            {
                week = "0" + week;
            }
            return week;
        }

        private string GetExtension()
        {
            if (_logFileFormat == Constants.LogFormat.Xml)
            {
                return ".log.xml";
            }
            else
            {
                return ".log";
            }
        }

        private DateTime GetLastSaveDateTime()
        {
            // Steps back SaveLogPeriod units of the grouping from now. Weeks are converted to
            // days, so a period of 2 with Week grouping goes 14 days back.
            switch (_fileGrouping)
            {
                case Constants.FileGrouping.Year:
                    return DateTime.Now.AddYears(-_saveLogPeriod);

                case Constants.FileGrouping.Month:
                    return DateTime.Now.AddMonths(-_saveLogPeriod);

                case Constants.FileGrouping.Week:
                    return DateTime.Now.AddDays(-_saveLogPeriod * 7);

                case Constants.FileGrouping.Day:
                default:
                    return DateTime.Now.AddDays(-_saveLogPeriod);

            }
        }
    }
}
