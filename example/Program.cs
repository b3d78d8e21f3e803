using System;
using System.IO;

namespace Example;

/// <summary>Runs the world and reads the player's actions from standard input, one command a line.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        World.Start(folder, Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            Console.WriteLine("$ " + line.Trim());
            if (!World.Run(line)) break;
        }
        return 0;
    }
}
