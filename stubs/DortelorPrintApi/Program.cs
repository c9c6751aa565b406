// Stand-in for the DORTELOR print API: mono DortelorPrintApi.exe [prefix], runs until it is killed.
using System;
using System.Threading;

namespace DortelorPrintApi
{
    static class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            new PrintApi(prefix).Start();
            Console.WriteLine("DORTELOR print API stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
