/*
 * Runs the app on the platform stand-in: one command a line on standard input, the screen printed
 * after each. The device data folder is BRIRARO_HOST_DATA (default: host-data in the working
 * folder).
 */
using BriraRo.Host;

var data = Environment.GetEnvironmentVariable("BRIRARO_HOST_DATA") ?? Path.Combine(Environment.CurrentDirectory, "host-data");
var host = new AppHost();
Console.WriteLine("Commands: " + AppHost.Commands);
Console.Write(host.Start(data));
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    Console.Write(host.Run(line));
}
