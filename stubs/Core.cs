// Stand-in for the flow platform's core abstractions (BRAVANIA.Core.Abstractions): the host's
// logger and input dialog, which the host hands to the nodes.
namespace BRAVANIA.Core.Abstractions;

public interface ILogService
{
    void Info(string message);

    void Warn(string message);

    void Debug(string message);
}

public interface IInputDialogService
{
    /// <summary>Asks the operator for a value; null means the operator cancelled.</summary>
    string? ShowInput(string prompt, string title, string defaultValue);
}
