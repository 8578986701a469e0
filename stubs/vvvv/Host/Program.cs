// Stand-in host's start: runs one node over a frames file at vvvv's 60 frames a second.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VVVV.Hosting
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono bin/VVVVHost.exe <plug-in assembly> \"<Name (Category)>\" <frames file>");
                return 2;
            }
            var host = NodeHost.Load(args[0], args[1]);
            var clock = Stopwatch.StartNew();
            int frame = 0;
            foreach (var line in File.ReadAllLines(args[2]))
            {
                Console.WriteLine(host.Frame(line));
                int wait = (int)(++frame * 1000 / 60 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            // Unlike vvvv, which runs until closed, this run ends with the file's last line.
            host.Finish();
            return 0;
        }
    }
}
