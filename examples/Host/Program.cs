// The start: `dotnet run --project examples/Host [-- --game-dir DIR]`, then commands on standard input.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string gameDir = Path.Combine(Environment.CurrentDirectory, "game");
            // If "--game-dir" appears more than once, the last one wins. A trailing flag with no
            // value is ignored, and the default is the "game" folder under the current directory.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--game-dir") gameDir = args[i + 1];
            var session = new HostSession(gameDir, Console.WriteLine);
            try
            {
                string line;
                while (!session.Quit && (line = Console.ReadLine()) != null) session.Execute(line);
            }
            finally { session.Dispose(); }
        }
    }
}
