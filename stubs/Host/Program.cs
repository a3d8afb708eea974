// Stand-in for the host program: the start. Usage: Host DATA_FOLDER, then commands on standard input.
using Host;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host DATA_FOLDER");
    return 2;
}

using var host = new PluginHost(args[0]);
string line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    if (line.Length > 0)
        Console.WriteLine(host.Execute(line));
}
return 0;
