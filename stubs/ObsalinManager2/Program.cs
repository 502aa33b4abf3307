// Stand-in for the manager program (Bin/ObsalinManager2.exe) that AlveRa launches and hosts; the real
// one is another program that is not part of this project. It only records its process id and runs
// until it is ended.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ObsalinManager2
{
    static class Program
    {
        static void Main()
        {
            File.WriteAllText("ObsalinManager2.pid", Process.GetCurrentProcess().Id.ToString());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
