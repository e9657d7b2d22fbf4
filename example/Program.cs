/*
 * Command-line entry: a game folder, then optional addon= arguments, then steps that run one by
 * one on the started host.
 */
using System;

namespace Seamless.Example
{
    public static class Program
    {
        // dotnet run --project example -- GAMEDIR STEP...
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Example GAMEDIR [scene=NAME] [wait=SECONDS] [key=KEYCODE] ...");
                // Exits with 2 when no game folder is given.
                return 2;
            }
            using (var host = new Host(args[0]))
            {
                // addon=<name> installs an add-on before the game starts.
                int i = 1;
                // addon= is recognized only before the first other argument; a later one reaches
                // Run, which throws on an unknown step.
                for (; i < args.Length && args[i].StartsWith("addon=", StringComparison.Ordinal); i++)
                    host.Install(args[i].Substring(6));
                host.Start();
                for (; i < args.Length; i++) host.Run(args[i]);
            }
            return 0;
        }
    }
}
