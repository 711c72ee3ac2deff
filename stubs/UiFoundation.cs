// Stand-in for the flow platform's UI foundation (BRAVANIA.UI.Foundation.*): MVVM bases,
// localisation and the host's WPF message dialog view.
using System;
using System.Windows.Input;

namespace BRAVANIA.UI.Foundation.Mvvm
{
    /// <summary>Property change notification, handed on to CommunityToolkit.Mvvm.</summary>
    public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
    }

    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute((T)parameter!);
    }
}

namespace BRAVANIA.UI.Foundation.Localization
{
    /// <summary>The host's localisation; with no string table here every key gives its fallback.</summary>
    public static class Loc
    {
        public static string T(string key, string fallback) => fallback;
    }
}

namespace BRAVANIA.UI.Foundation.Dialogs
{
    /// <summary>Plain stand-in for the host's WPF message dialog view (WPF does not run here).</summary>
    public class BravaniaMessageDialogView
    {
    }
}
