// Stand-in for the host's logger: writes each level and message to standard output.
using System;

namespace BRAVANIA.Core.Abstractions;

public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine("[INFO] " + message);

    public void Warn(string message) => Console.WriteLine("[WARN] " + message);

    public void Debug(string message) => Console.WriteLine("[DEBUG] " + message);
}
