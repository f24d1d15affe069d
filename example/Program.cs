using KillFeed.Example;

// Usage: dotnet run --project example -- [script] [work folder]
// Loads the plugin as the host would, then plays the script (example/sample.txt by default).
string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample.txt");
string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "killfeed-example");
// The default folder starts as a fresh install; a folder given is kept, .cfg and all, as BepInEx keeps it between starts.
if (args.Length < 2 && Directory.Exists(root)) Directory.Delete(root, true);
var host = new Host(root);
host.Load();
host.Frame();
new Script(host, Console.Out).Run(File.ReadLines(script));
host.Unload();
