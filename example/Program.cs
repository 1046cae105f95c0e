using System;
using System.IO;

namespace Example
{
    /// <summary>Starts the game with the mod and reads player actions, one a line, from standard input or a file.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = new Host();
            host.Start();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                if (!host.Do(line)) break;
            }
            host.Stop();
            if (Directory.Exists(BepInEx.Paths.BepInExRootPath)) Directory.Delete(BepInEx.Paths.BepInExRootPath, true);
            return 0;
        }
    }
}
