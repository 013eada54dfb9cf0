using System;
using Example;

// Reads one game action a line from standard input; `quit` or the end of input unloads the plugin.
using var host = new ExampleHost();
string? line;
while ((line = Console.ReadLine()) != null && host.Run(line))
{
}

host.Unload();
