using System;
using System.IO;
using System.Linq;
using GameHost;

namespace AutoMiner.Tests
{
    /// <summary>Runs a scenario of tests/scenarios through GameHost and returns what it printed.</summary>
    static class Scenarios
    {
        public static string Run(string scenario, string configDir = null)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try { Host.Run(Path.Combine(AppContext.BaseDirectory, "scenarios", scenario), configDir ?? TempDir()); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }

        /// <summary>The printed world of each "print" step, in order.</summary>
        public static string[] Prints(string output) => output.Split("\n== frame").Skip(1).ToArray();

        public static string TempDir() => Directory.CreateTempSubdirectory("autominer-").FullName;
    }
}
