// Stand-in for Prism (Prism.Core and Prism.Wpf are not served here): the module, container and
// dialog types that the plug-in calls. The host's container and dialog service implement them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
    }

    public interface IContainerRegistry
    {
        /// <summary>Registers a dialog view and its view model under the name the dialog service opens.</summary>
        void RegisterDialog<TView, TViewModel>(string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        /// <summary>Copies the collection's registrations into the container.</summary>
        void Populate(IServiceCollection services);
    }
}

namespace Prism.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    public interface IDialogService
    {
        Task<IDialogResult> ShowDialogAsync(string name, IDialogParameters parameters);
    }

    public interface IDialogParameters
    {
        bool TryGetValue<T>(string key, [MaybeNullWhen(false)] out T value);
    }

    public class DialogParameters : IDialogParameters, IEnumerable
    {
        private readonly Dictionary<string, object> _values = new();

        public void Add(string key, object value) => _values.Add(key, value);

        /// <summary>Gives the stored value when it is a T; otherwise false and the default.</summary>
        public bool TryGetValue<T>(string key, [MaybeNullWhen(false)] out T value)
        {
            if (_values.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public interface IDialogAware
    {
        bool CanCloseDialog();

        void OnDialogOpened(IDialogParameters parameters);

        void OnDialogClosed();

        DialogCloseListener RequestClose { get; }
    }

    /// <summary>
    /// Closes a dialog with a result through the callback the dialog service gave it; without one
    /// it does nothing.
    /// </summary>
    public readonly struct DialogCloseListener
    {
        private readonly Action<ButtonResult>? _close;

        public DialogCloseListener(Action<ButtonResult> close)
        {
            _close = close;
        }

        public void Invoke(ButtonResult result) => _close?.Invoke(result);
    }
}
