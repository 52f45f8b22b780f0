using System;
using MivaDor.Example;

// The game's part: a room of N players (first argument, default 2), then commands from standard input.
GameHost.Start(args.Length > 0 ? int.Parse(args[0]) : 2);
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    try
    {
        GameHost.Execute(line);
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
    {
        Console.WriteLine("That command needs a number: " + ex.Message);
    }
}
