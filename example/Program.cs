using KillFeed.Example;

// Usage: dotnet run --project example -- [script] [work folder]
// Loads the plugin as the host would, then plays the script (example/sample.txt by default).
string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample.txt");
string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "killfeed-example");
if (Directory.Exists(root)) Directory.Delete(root, true);
var host = new Host(root);
host.Load();
host.Frame();
new Script(host, Console.Out).Run(File.ReadLines(script));
host.Unload();
