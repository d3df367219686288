// Starts the host and reads a person's commands from standard input, one a line.
using System;
using System.IO;
using System.Linq;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int with = Array.IndexOf(args, "--with");
            // --with takes a comma-separated list, so --with StorageFilters,Extra gives two names.
            string[] plugins = with >= 0 && with + 1 < args.Length ? args[with + 1].Split(',') : new string[0];
            int config = Array.IndexOf(args, "--config");
            // Without --config, a new folder in the temp directory with an eight-character random
            // suffix, so each run starts from fresh config files.
            string configPath = config >= 0 && config + 1 < args.Length ? args[config + 1]
                : Path.Combine(Path.GetTempPath(), "vip-example-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            System.Console.WriteLine("config folder " + configPath);
            using var session = new HostSession(configPath, plugins.Select(PluginAssembly));
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                // Echoes each line that isn't blank or a remark before running it, so output
                // follows the command it belongs to.
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) System.Console.WriteLine("> " + line.Trim());
                session.Run(line);
            }
            return 0;
        }

        /// <summary>The assembly file of each stand-in plug-in `--with` names.</summary>
        private static string PluginAssembly(string name) => name == "StorageFilters" ? "VanillaChestItemCategory" : name;
    }
}
