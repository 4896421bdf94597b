/*
 * Stand-in for the server-management panel: run from the instance folder with the folder of the
 * application to back up. Reads one command a line from standard input, and at the end of input
 * waits for every task still running.
 */
using Host;
using System;
using System.IO;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: Host <folder of the application to back up>");
    return 2;
}

var panel = new Panel(Directory.GetCurrentDirectory(), args[0]);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    var output = await panel.Run(line);
    if (output != null) Console.WriteLine(output);
}

await panel.Tasks.WaitForAll();
return 0;
