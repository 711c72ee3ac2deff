/*
 * Shows a modal operator prompt for flow nodes and returns which button closed it.
 * FlowOperatorPromptService puts the title, message, tone, buttons and a cancellation token into
 * Prism dialog parameters. It then opens the dialog registered under DialogName on the UI thread
 * and maps the ButtonResult back to FlowPromptResult. FlowOperatorPromptDialogViewModel reads the
 * same keys in OnDialogOpened, sets its texts and button visibility, and closes itself with
 * ButtonResult.None when the token fires. A timeout or a cancelled caller therefore comes back as
 * FlowPromptResult.None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Dialogs;
using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Flow.HMI;

public enum FlowPromptTone
{
    Information,
    Warning,
    Error,
    Question
}

public enum FlowPromptButtons
{
    OK,
    OKCancel,
    YesNo,
    YesNoCancel
}

public enum FlowPromptResult
{
    None,
    OK,
    Yes,
    No,
    Cancel
}

public interface IFlowOperatorPrompt
{
    Task<FlowPromptResult> ShowAsync(
        string title,
        string message,
        FlowPromptTone tone,
        FlowPromptButtons buttons,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}

internal sealed class FlowOperatorPromptService : IFlowOperatorPrompt
{
    /// <summary>
    /// The dialog registration in HmiModule and the ShowDialogAsync call share this name, and the
    /// view model reads parameters back with these key constants, so both sides must use the same
    /// strings.
    /// </summary>
    internal const string DialogName = "Flow.HMI.OperatorPrompt";
    internal const string ToneKey = "tone";
    internal const string ButtonsKey = "buttons";
    internal const string CancellationTokenKey = "cancellationToken";

    private readonly IDialogService _dialogService;

    public FlowOperatorPromptService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    public async Task<FlowPromptResult> ShowAsync(
        string title,
        string message,
        FlowPromptTone tone,
        FlowPromptButtons buttons,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // The timeout source starts counting when it is constructed, so a 30 s timeout runs from
        // entry into ShowAsync. Both sources are disposed when the method returns, which happens
        // after the dialog has closed.
        using var timeoutCancellation = timeout is null
            ? null
            : new CancellationTokenSource(timeout.Value);
        // The linked token fires when either the caller's token or the timeout fires. This one
        // token is what the view model watches to close the dialog.
        using var dialogCancellation = timeoutCancellation is null
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellation.Token);

        var parameters = new DialogParameters
        {
            { "title", title },
            { "message", message },
            { ToneKey, tone },
            { ButtonsKey, buttons },
            { CancellationTokenKey, dialogCancellation.Token }
        };

        // The dialog is opened through the WPF dispatcher because callers such as flow nodes may
        // be running on worker threads.
        var result = await RunOnUiAsync(() =>
            _dialogService.ShowDialogAsync(DialogName, parameters));

        // Every result other than the four mapped buttons becomes FlowPromptResult.None, including
        // the ButtonResult.None sent by a timeout or cancellation close.
        return result.Result switch
        {
            ButtonResult.OK => FlowPromptResult.OK,
            ButtonResult.Yes => FlowPromptResult.Yes,
            ButtonResult.No => FlowPromptResult.No,
            ButtonResult.Cancel => FlowPromptResult.Cancel,
            _ => FlowPromptResult.None
        };
    }

    /// <summary>
    /// The action runs directly when there is no WPF application or the caller is already on the UI
    /// thread. Otherwise InvokeAsync returns an operation that wraps the action's Task&lt;T&gt;, so
    /// the double await waits first for the dispatch and then for the dialog itself.
    /// </summary>
    private static async Task<T> RunOnUiAsync<T>(Func<Task<T>> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return await action();
        }

        return await await dispatcher.InvokeAsync(action);
    }
}

internal sealed class FlowOperatorPromptDialogViewModel
    : ObservableObject, IDialogAware
{
    private Visibility _showOk;
    private Visibility _showCancel;
    private Visibility _showYes;
    private Visibility _showNo;
    private CancellationTokenRegistration _cancellationRegistration;
    private string _title = string.Empty;
    private string _message = string.Empty;
    private string _tone = "Info";
    private string _glyph = "i";

    public FlowOperatorPromptDialogViewModel()
    {
        CloseCommand = new RelayCommand<ButtonResult>(result => RequestClose.Invoke(result));
    }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public string Tone
    {
        get => _tone;
        private set => SetProperty(ref _tone, value);
    }

    public string Glyph
    {
        get => _glyph;
        private set => SetProperty(ref _glyph, value);
    }

    public Visibility ShowOk
    {
        get => _showOk;
        private set => SetProperty(ref _showOk, value);
    }

    public Visibility ShowCancel
    {
        get => _showCancel;
        private set => SetProperty(ref _showCancel, value);
    }

    public Visibility ShowYes
    {
        get => _showYes;
        private set => SetProperty(ref _showYes, value);
    }

    public Visibility ShowNo
    {
        get => _showNo;
        private set => SetProperty(ref _showNo, value);
    }

    public string OkText => Loc.T("Dialog.Ok", "确定");
    public string CancelText => Loc.T("Dialog.Cancel", "取消");
    public string YesText => Loc.T("Dialog.Yes", "是");
    public string NoText => Loc.T("Dialog.No", "否");
    public System.Windows.Input.ICommand CloseCommand { get; }

    public DialogCloseListener RequestClose { get; }

    public bool CanCloseDialog() => true;

    /// <summary>
    /// A missing parameter falls back to a default. Null texts become empty strings, and a missing
    /// tone or buttons value reads as the enum's first member, Information or OK.
    /// </summary>
    public void OnDialogOpened(IDialogParameters parameters)
    {
        parameters.TryGetValue("title", out string? title);
        parameters.TryGetValue("message", out string? message);
        parameters.TryGetValue(FlowOperatorPromptService.ToneKey, out FlowPromptTone tone);
        parameters.TryGetValue(FlowOperatorPromptService.ButtonsKey, out FlowPromptButtons buttons);
        parameters.TryGetValue(FlowOperatorPromptService.CancellationTokenKey, out CancellationToken cancellationToken);

        Title = title ?? string.Empty;
        Message = message ?? string.Empty;
        (Tone, Glyph) = tone switch
        {
            FlowPromptTone.Warning => ("Warning", "!"),
            FlowPromptTone.Error => ("Error", "×"),
            FlowPromptTone.Question => ("Confirm", "?"),
            _ => ("Info", "i")
        };

        // For example, YesNoCancel shows Yes, No and Cancel and collapses OK, while OK shows only
        // the OK button.
        ShowOk = buttons is FlowPromptButtons.OK or FlowPromptButtons.OKCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowCancel = buttons is FlowPromptButtons.OKCancel or FlowPromptButtons.YesNoCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowYes = buttons is FlowPromptButtons.YesNo or FlowPromptButtons.YesNoCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowNo = buttons is FlowPromptButtons.YesNo or FlowPromptButtons.YesNoCancel
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (cancellationToken.CanBeCanceled)
        {
            _cancellationRegistration = cancellationToken.Register(CloseForCancellation);
        }
    }

    public void OnDialogClosed() => _cancellationRegistration.Dispose();

    /// <summary>
    /// The token callback runs on whichever thread cancels the token, such as the timeout timer's
    /// thread, so the close is posted to the dispatcher unless the code is already on it. The
    /// ButtonResult.None it sends is what ShowAsync turns into FlowPromptResult.None.
    /// </summary>
    private void CloseForCancellation()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RequestClose.Invoke(ButtonResult.None);
            return;
        }

        _ = dispatcher.BeginInvoke(new Action(() => RequestClose.Invoke(ButtonResult.None)));
    }
}
