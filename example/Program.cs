/*
 * Runs one Host on the given data folder, printing its screen after each command read from input,
 * until end of input or "quit".
 */
using System;
using System.IO;
using EvreVan.REPO.SaveMaster.Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DATA_FOLDER");
    return 2;
}

Host host = new(args[0]);
Console.WriteLine(host.Screen);
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (line.Trim().Length == 0)
    {
        continue;
    }

    // Commands failing with these exception types are reported and reading goes on; any other
    // exception ends the program.
    try
    {
        Console.WriteLine(host.Do(line));
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException or IOException)
    {
        Console.WriteLine("bad command: " + ex.Message);
    }
}

host.Dispose();
Console.WriteLine(host.Screen.Split('\n')[^1]);
return 0;
