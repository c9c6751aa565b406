/*
 * Drives the MivaTor logger end to end through its settings file. Each test rewrites MivaTor.xml
 * with MivaTorSettings.Write, which also empties the test log folder, and then calls
 * Logger.ForceConfigReload. It then writes entries and reads the resulting file back, finding it
 * by formatting a file name with the current time. XML logs are checked through their Entry
 * elements (Lvl, Mtd, Asm, Msg), and FileFormat 0 logs as tab-separated text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MivaTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ServiceTests carries the same collection name, so it also waits for these tests instead of
    /// rewriting the same settings file alongside them.
    /// </summary>
    [CollectionDefinition("MivaTor")]
    public class MivaTorCollection
    {
        // The logger's settings are one per process: its tests run one at a time
    }

    [Collection("MivaTor")]
    public class LoggerTests
    {
        /// <summary>
        /// Parses the whole file, so a missing or half-written log fails the test here rather than
        /// at an assertion.
        /// </summary>
        private static XElement[] Entries(string fileFormat)
        {
            return XDocument.Parse(MivaTorSettings.Read(fileFormat)).Root.Elements("Entry").ToArray();
        }

        /// <summary>
        /// Writes one entry per severity, in a fixed order. The tests expect Mtd to be "WriteAll",
        /// so the logger records this helper as the caller, not the test method.
        /// </summary>
        private static void WriteAll(string msg)
        {
            Logger.WriteCritical(msg);
            Logger.WriteException(new Exception("cause"), msg);
            Logger.WriteWarning(msg);
            Logger.WriteInfo(msg);
            Logger.WriteVerbose(msg);
        }

        [Fact]
        public void EntriesPassingLogSeverityLandInXmlLog()
        {
            MivaTorSettings.Write("<LogSeverity>Verbose</LogSeverity><FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            WriteAll("all");

            XElement[] entries = Entries("Test_{0:yyyyMMdd}.log.xml");
            // Lvl doubles with each severity in write order: critical 1, exception 2, warning 4,
            // info 8, verbose 16. With LogSeverity Verbose all five are kept.
            Assert.Equal(new[] { "1", "2", "4", "8", "16" }, entries.Select(e => (string)e.Element("Lvl")));
            Assert.All(entries, e => Assert.Equal("WriteAll", (string)e.Element("Mtd")));
            Assert.All(entries, e => Assert.Equal("AzureMonitor.Tests.dll", (string)e.Element("Asm")));
            // The exception entry's Msg is the message, a space, then the exception's message:
            // "all" and "cause" give "all cause".
            Assert.Equal("all cause", (string)entries[1].Element("Msg"));

            // Write empties the log folder, so the next read sees only the "some" entries. Warning
            // keeps just the three most severe levels, 1, 2 and 4.
            MivaTorSettings.Write("<LogSeverity>Warning</LogSeverity><FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            WriteAll("some");

            Assert.Equal(new[] { "1", "2", "4" }, Entries("Test_{0:yyyyMMdd}.log.xml").Select(e => (string)e.Element("Lvl")));
        }

        [Fact]
        public void EntriesFromConcurrentThreadsAllLand()
        {
            MivaTorSettings.Write("<FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            // Fifty info writes on up to four threads at once must all end up in one XML file. No
            // file may be set aside under a _loadError_ name, which is where a damaged log goes
            // (see the damaged-file test).
            Parallel.For(0, 50, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => Logger.WriteInfo("xml " + i));

            Assert.Equal(50, Entries("Test_{0:yyyyMMdd}.log.xml").Length);
            Assert.Empty(Directory.GetFiles(MivaTorSettings.LogDir, "*_loadError_*"));

            MivaTorSettings.Write("<FileFormat>0</FileFormat><FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            Parallel.For(0, 50, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => Logger.WriteInfo("text " + i));

            // The text file is split on line breaks, and the count covers only lines carrying this
            // round's "text " messages.
            Assert.Equal(50, MivaTorSettings.Read("Test_{0:yyyyMMdd}.log").Split('\n').Count(l => l.Contains("text ")));
        }

        [Fact]
        public void TextFormatWritesTabSeparatedLines()
        {
            MivaTorSettings.Write("<FileFormat>0</FileFormat><FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            Logger.WriteInfo("plain text");

            // TrimEnd drops the trailing line break. The first field is trimmed because it may be
            // padded, and the second field is left unchecked.
            string[] fields = MivaTorSettings.Read("Test_{0:yyyyMMdd}.log").TrimEnd().Split('\t');
            Assert.Equal(new[] { "Information", "AzureMonitor.Tests.dll", "TextFormatWritesTabSeparatedLines", "plain text" },
                new[] { fields[0].Trim(), fields[2], fields[3], fields[4] });
        }

        [Fact]
        public void MissingSettingsFileIsCreatedAndReloadPicksUpChanges()
        {
            // With no settings file, the logger must create one holding a DefaultIfNotDefined
            // node. It must also log to Logs beside the test folder, named after the assembly
            // without its extension and grouped by month.
            File.Delete(MivaTorSettings.ConfigFile);
            Logger.ForceConfigReload();
            Logger.WriteInfo("with defaults");

            Assert.NotNull(XDocument.Load(MivaTorSettings.ConfigFile).Root.Element("DefaultIfNotDefined"));
            string defaultLog = Path.Combine(Path.GetDirectoryName(typeof(LoggerTests).Assembly.Location), "..", "Logs",
                string.Format("AzureMonitor.Tests_{0:yyyyMM}.log.xml", DateTime.Now));
            Assert.Contains("with defaults", File.ReadAllText(defaultLog));

            // Write recreates MivaTor.xml, so the reload must switch this assembly to Test with
            // month grouping.
            MivaTorSettings.Write("<FileGrouping>m</FileGrouping>");
            Logger.ForceConfigReload();
            Logger.WriteInfo("after reload");

            Assert.Contains("after reload", MivaTorSettings.Read("Test_{0:yyyyMM}.log.xml"));
        }

        [Fact]
        public void LoadingSettingsDeletesOldAndRenamesOversizedLogs()
        {
            // SaveLogPeriod 2 means a log dated three days back is deleted while one from
            // yesterday stays. The files are made after ForceConfigReload and checked only after
            // the next write, so this housekeeping is expected to run when that write loads the
            // settings.
            MivaTorSettings.Write("<FileGrouping>d</FileGrouping><SaveLogPeriod>2</SaveLogPeriod><MaxLogSizeMB>1</MaxLogSizeMB>");
            Logger.ForceConfigReload();
            string old = MivaTorSettings.DailyLog(-3);
            string kept = MivaTorSettings.DailyLog(-1);
            File.WriteAllText(old, "");
            File.WriteAllText(kept, "");
            // 1025 KiB is 1,049,600 bytes, just over the 1 MiB (1,048,576 bytes) that MaxLogSizeMB
            // 1 allows.
            File.WriteAllText(MivaTorSettings.DailyLog(), new string('x', 1025 * 1024));

            Logger.WriteInfo("after housekeeping");

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
            // The oversized file is renamed to a name with a parenthesised part after the date.
            // The new entry then starts a fresh file that holds only it.
            Assert.Single(Directory.GetFiles(MivaTorSettings.LogDir, string.Format("Test_{0:yyyyMMdd}_(*).log.xml", DateTime.Now)));
            Assert.Single(Entries("Test_{0:yyyyMMdd}.log.xml"));
        }

        [Fact]
        public void FileNamesFollowFileGrouping()
        {
            // Week grouping yields the year, then "_v" and two characters, which the pattern
            // matches with wildcards. Write empties the folder each round, so Single sees only
            // that round's file.
            string[] groupings = { "y", "m", "w", "d" };
            string[] names = { "Test_{0:yyyy}.log.xml", "Test_{0:yyyyMM}.log.xml", "Test_{0:yyyy}_v??.log.xml", "Test_{0:yyyyMMdd}.log.xml" };
            for (int i = 0; i < groupings.Length; i++)
            {
                MivaTorSettings.Write("<FileGrouping>" + groupings[i] + "</FileGrouping>");
                Logger.ForceConfigReload();
                Logger.WriteInfo(groupings[i]);

                Assert.Single(Directory.GetFiles(MivaTorSettings.LogDir, string.Format(names[i], DateTime.Now)));
            }
        }

        [Fact]
        public void DamagedFilesAreSetAsideAndFailedWritesGoToMivaTorTxt()
        {
            MivaTorSettings.Write("<FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            // Text that is not XML: the logger keeps it under a _loadError_ name with its content
            // unchanged, and starts a new file holding only the new entry.
            File.WriteAllText(MivaTorSettings.DailyLog(), "damaged");
            Logger.WriteInfo("new log");

            Assert.Equal("damaged", File.ReadAllText(Directory.GetFiles(MivaTorSettings.LogDir, "*_loadError_*").Single()));
            Assert.Equal("new log", (string)Entries("Test_{0:yyyyMMdd}.log.xml").Single().Element("Msg"));

            // Removes an earlier copy so the assertion below sees only this round's set-aside
            // settings.
            File.Delete(MivaTorSettings.ConfigFile + ".readerror");
            File.WriteAllText(MivaTorSettings.ConfigFile, "<Settings>damaged");
            Logger.ForceConfigReload();
            Logger.WriteInfo("default settings");

            // Unreadable settings are copied to MivaTor.xml.readerror and replaced with a new
            // Settings file. The entry then lands in SYSTEMLOG with a daily name in the base
            // directory.
            Assert.Equal("<Settings>damaged", File.ReadAllText(MivaTorSettings.ConfigFile + ".readerror"));
            Assert.Equal("Settings", XDocument.Load(MivaTorSettings.ConfigFile).Root.Name);
            Assert.Contains("default settings", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                string.Format("SYSTEMLOG_{0:yyyyMMdd}.log.xml", DateTime.Now))));

            // A folder where the log file should be: the entry goes to MivaTor.txt instead
            MivaTorSettings.Write("<FileGrouping>d</FileGrouping>");
            Logger.ForceConfigReload();
            // A directory with the log file's name makes the write fail. The entry then goes to
            // MivaTor.txt in the current directory, prefixed with "Original exception:".
            Directory.CreateDirectory(MivaTorSettings.DailyLog());
            File.Delete("MivaTor.txt");
            Logger.WriteWarning("unwritable");

            Assert.Contains("Original exception: unwritable", File.ReadAllText("MivaTor.txt"));
        }
    }

    /// <summary>
    /// MivaTor.xml in the test's base directory, logging into a folder of its own
    /// </summary>
    internal static class MivaTorSettings
    {
        /// <summary>
        /// The logger is expected to read MivaTor.xml from this base directory.
        /// </summary>
        public static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MivaTor.xml");
        public static readonly string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testlogs");

        /// <summary>
        /// Empties the log folder and writes a default node and a node for the test assembly with the given settings
        /// </summary>
        public static void Write(string settings)
        {
            // Every Write starts with an empty folder, which the Single and Length assertions
            // depend on.
            if (Directory.Exists(LogDir))
            {
                Directory.Delete(LogDir, true);
            }
            Directory.CreateDirectory(LogDir);
            // Each LogFile is a folder plus a base name that the logger extends with the grouping
            // date and extension; for example, LogDir/Test with grouping d becomes
            // Test_yyyyMMdd.log.xml. Settings sit in a node named by the test assembly's file
            // name, and other assemblies fall back to Default.
            File.WriteAllText(ConfigFile, "<Settings><DefaultIfNotDefined><LogFile>" + LogDir + "/Default</LogFile></DefaultIfNotDefined>"
                + "<AzureMonitor.Tests.dll><LogFile>" + LogDir + "/Test</LogFile>" + settings + "</AzureMonitor.Tests.dll></Settings>");
        }

        /// <summary>
        /// The test assembly's log file with day grouping, days from today
        /// </summary>
        public static string DailyLog(int days = 0)
        {
            // Negative days give earlier files: -3 is the log name for three days ago.
            return Path.Combine(LogDir, string.Format("Test_{0:yyyyMMdd}.log.xml", DateTime.Now.AddDays(days)));
        }

        /// <summary>
        /// A log file's text, its name a format of the current time
        /// </summary>
        public static string Read(string fileFormat)
        {
            return File.ReadAllText(Path.Combine(LogDir, string.Format(fileFormat, DateTime.Now)));
        }
    }
}
