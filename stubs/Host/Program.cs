// Stand-in for the Windows host: starts the real app through AppHost and reads commands, one a line.
using System.Text;
using Mortar.Host;

Console.OutputEncoding = Encoding.UTF8;
var prefs = JsonPreferences.DefaultPath;
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--prefs") prefs = args[i + 1];

var output = TextWriter.Synchronized(Console.Out);
using var host = new AppHost(prefs, output);
var commands = new CommandInterpreter(host);
output.WriteLine("Mortar is running. Commands: click, set, tap, key, wait, show, shot, quit.");
while (Console.ReadLine() is { } line && commands.Execute(line))
{
}
