// Stand-in for RustDesk's rustdesk.exe, not RustDesk itself: "--config host=H,key=K,relay=R," keeps
// those values in config.txt beside the exe; "--get-id" prints a 9-digit ID made on first use and
// kept in id.txt beside the exe.
using System;
using System.IO;
using System.Linq;

static class RustDesk
{
    static int Main(string[] args)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        if (args.Length == 2 && args[0] == "--config")
        {
            var pairs = args[1].Split(',').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
            if (!pairs.ContainsKey("host") || !pairs.ContainsKey("key")) return 1;
            File.WriteAllLines(Path.Combine(folder, "config.txt"), new[] { "host", "key", "relay" }.Where(pairs.ContainsKey).Select(name => name + "=" + pairs[name]));
            return 0;
        }
        if (args.Length == 1 && args[0] == "--get-id")
        {
            var file = Path.Combine(folder, "id.txt");
            if (!File.Exists(file)) File.WriteAllText(file, new Random().Next(100000000, 1000000000).ToString());
            Console.WriteLine(File.ReadAllText(file));
            return 0;
        }
        return 1;
    }
}
