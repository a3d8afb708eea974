// Stand-in for the cloud calendar services. Usage: CalendarServer DATA_FILE [PORT]; runs until standard input ends.
using CalendarServer;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: CalendarServer DATA_FILE [PORT]");
    return 2;
}

using var server = new CalendarStandInServer(args[0], args.Length == 2 ? int.Parse(args[1]) : 5080);
Console.WriteLine($"GRAPH_BASE_URL={server.GraphBaseAddress}");
Console.WriteLine($"GOOGLE_CALENDAR_BASE_URI={server.GoogleBaseUri}");
while (Console.ReadLine() != null)
{
}
return 0;
