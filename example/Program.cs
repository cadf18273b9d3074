using System;
using System.IO;
using System.Linq;

namespace QuickTeleport.Example
{
    /// <summary>
    /// dotnet run --project example [config folder] [GUID of another loaded plugin ...]
    /// Reads the host's commands from standard input, one a line, until quit or the end of input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var configPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            using var host = new ExampleHost(configPath, args.Skip(1).ToArray());
            Console.WriteLine(ExampleHost.Usage);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
        }
    }
}
