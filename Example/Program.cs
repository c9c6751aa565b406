using System;
using System.Reflection;
using MivaTor;
using MivaTor.Internal;

namespace Example
{
    /// <summary>
    /// Writes one entry through each MivaTor Write* call: Example.exe [message]
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // All arguments are joined with single spaces into one message; with none, a fixed
            // text is used.
            string message = args.Length > 0 ? string.Join(" ", args) : "Hello from the MivaTor example";

            Logger.WriteCritical(message, new InvalidOperationException("critical cause"));
            try
            {
                // Thrown and caught rather than only constructed, so the exception carries a stack
                // trace when logged.
                throw new ApplicationException("exception cause");
            }
            catch (ApplicationException ex)
            {
                Logger.WriteException(ex, message);
            }
            Logger.WriteWarning(message);
            Logger.WriteInfo(message);
            Logger.WriteVerbose(message);

            // The log file that the settings in MivaTor.xml name for this program
            Console.WriteLine(Config.GetInstance().GetAssemblySetting(Assembly.GetExecutingAssembly().Location).GetLogFilePath());
        }
    }
}
