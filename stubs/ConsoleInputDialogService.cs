// Stand-in for the host's input dialog, on the console: prints the title, prompt and default and
// reads one line; an empty line keeps the default, and the end of input means the operator cancelled.
using System;

namespace BRAVANIA.Core.Abstractions;

public sealed class ConsoleInputDialogService : IInputDialogService
{
    public string? ShowInput(string prompt, string title, string defaultValue)
    {
        Console.Write($"[{title}] {prompt} (default: {defaultValue}) ");
        var line = Console.ReadLine();
        Console.WriteLine();
        return line is null ? null : line.Length == 0 ? defaultValue : line;
    }
}
