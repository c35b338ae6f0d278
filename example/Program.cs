/*
 * The start: plays the host's part for the plug-in. Loads it under the BepInEx root given as the
 * first argument (default ./BepInEx), then reads one command a line from standard input (or the
 * file given as the second argument) and answers each on standard output; the plug-in's log lines
 * come out as they are written.
 */
using System;
using System.IO;

namespace TechCrosshairExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = new Host(args.Length > 0 ? args[0] : "BepInEx");
            TextReader input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                Console.WriteLine("> " + line);
                Console.WriteLine(host.Run(line));
            }
            return 0;
        }
    }
}
