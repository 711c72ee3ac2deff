/*
 * Defines four flow nodes for operator interaction and timing. MessageBoxNode and WaitConfirmNode
 * expand ${name} placeholders with HmiText, show a modal prompt through IFlowOperatorPrompt, and
 * turn the pressed button into success or failure. InputBoxNode asks for a string through
 * IInputDialogService and can store it in a variable. TimerNode keeps named stopwatches in a
 * static table that every instance shares. When no prompt or input service is injected, the
 * interactive nodes log and continue instead of blocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK;

namespace Plugin.Flow.HMI.Nodes;

internal static class HmiText
{
    /// <summary>
    /// Replaces every ${key} with the value's ToString(), or with an empty string for null, one
    /// variable at a time in the order Variables enumerates them. For example, with Count = 3,
    /// "Done ${Count} parts" becomes "Done 3 parts". A placeholder that names no variable is left
    /// as written, and a null text yields an empty string.
    /// </summary>
    public static string Interpolate(string? text, IFlowContext context)
    {
        return context.Variables
            .Aggregate(text ?? string.Empty,
                (current, item) => current.Replace("${" + item.Key + "}", item.Value?.ToString() ?? string.Empty));
    }
}

[FlowNode("MessageBox", FlowNodeGroup.System,
    "\u6d88\u606f\u6846",
    Icon = "Message", IconAsset = "ImgMessage.png")]
[Transient]
public class MessageBoxNode : FlowNodeBase
{
    private readonly IFlowOperatorPrompt? _operatorPrompt;

    [Param(Label = "\u6d88\u606f", Group = "\u6d88\u606f", Order = 0, Required = true,
        Description = "\u652f\u6301 ${\u53d8\u91cf\u540d} \u5360\u4f4d")]
    public string Message { get; set; } = string.Empty;

    [Param(Label = "\u6807\u9898", Group = "\u6d88\u606f", Order = 1)]
    public string Title { get; set; } = "\u63d0\u793a";

    [Param(Label = "\u6d88\u606f\u7c7b\u578b", Kind = ParamKind.Enum,
        Group = "\u6a21\u5f0f", Order = 2)]
    [ParamOption("Info", "\u4fe1\u606f")]
    [ParamOption("Warning", "\u8b66\u544a")]
    [ParamOption("Error", "\u9519\u8bef")]
    [ParamOption("Question", "\u8be2\u95ee")]
    public string MessageType { get; set; } = "Info";

    [Param(Label = "\u6309\u94ae", Kind = ParamKind.Enum,
        Group = "\u6a21\u5f0f", Order = 3)]
    [ParamOption("OK", "\u786e\u5b9a")]
    [ParamOption("OKCancel", "\u786e\u5b9a/\u53d6\u6d88")]
    [ParamOption("YesNo", "\u662f/\u5426")]
    [ParamOption("YesNoCancel", "\u662f/\u5426/\u53d6\u6d88")]
    public string Buttons { get; set; } = "OK";

    public MessageBoxNode(IFlowOperatorPrompt? operatorPrompt = null,
        ILogService? logger = null) : base(logger)
    {
        _operatorPrompt = operatorPrompt;
        Name = "\u6d88\u606f\u6846";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(
        IFlowContext context, CancellationToken ct = default)
    {
        // The texts are interpolated at execution time, so each run sees the current variable
        // values. An unknown MessageType or Buttons string is logged and falls back to Information
        // or OK.
        ct.ThrowIfCancellationRequested();
        var msg = HmiText.Interpolate(Message, context);
        var title = HmiText.Interpolate(Title, context);
        var buttons = ResolveButtons(Buttons);
        var tone = ResolveTone(MessageType);

        // Without a prompt service the node logs the message and succeeds as if OK had been
        // pressed.
        if (_operatorPrompt is null)
        {
            Logger?.Info($"消息框降级为日志: [{title}] 类型={MessageType}, 按钮={Buttons}, 内容={msg}");
            return Success(true, "Out");
        }

        // No timeout is passed, so the dialog waits until a button is pressed or ct is cancelled,
        // and cancellation closes it with FlowPromptResult.None.
        var result = await _operatorPrompt.ShowAsync(
            title,
            msg,
            tone,
            buttons,
            cancellationToken: ct).ConfigureAwait(false);
        // The token is checked again after the dialog returns, so a cancelled flow throws instead
        // of reporting the None result as the user closing the dialog.
        ct.ThrowIfCancellationRequested();
        return ToFlowResult(buttons, result);
    }

    private FlowPromptTone ResolveTone(string messageType)
    {
        switch (messageType)
        {
            case "Warning":
                return FlowPromptTone.Warning;
            case "Error":
                return FlowPromptTone.Error;
            case "Question":
                return FlowPromptTone.Question;
            case "Info":
                return FlowPromptTone.Information;
            default:
                Logger?.Warn("未知消息框类型: " + messageType + "，已按信息框处理");
                return FlowPromptTone.Information;
        }
    }

    private FlowPromptButtons ResolveButtons(string buttons)
    {
        switch (buttons)
        {
            case "OKCancel":
                return FlowPromptButtons.OKCancel;
            case "YesNo":
                return FlowPromptButtons.YesNo;
            case "YesNoCancel":
                return FlowPromptButtons.YesNoCancel;
            case "OK":
                return FlowPromptButtons.OK;
            default:
                Logger?.Warn("未知消息框按钮: " + buttons + "，已按确定按钮处理");
                return FlowPromptButtons.OK;
        }
    }

    /// <summary>
    /// With OK-only buttons every outcome counts as success, even a close without pressing OK.
    /// Otherwise only OK or Yes succeed, and No, Cancel and None each fail with their own message.
    /// </summary>
    private FlowNodeResult ToFlowResult(FlowPromptButtons buttons, FlowPromptResult result)
    {
        if (buttons == FlowPromptButtons.OK)
        {
            return Success(true, "Out");
        }

        return result switch
        {
            FlowPromptResult.OK or FlowPromptResult.Yes => Success(true, "Out"),
            FlowPromptResult.No => Failure("用户选择否"),
            FlowPromptResult.Cancel => Failure("用户取消"),
            _ => Failure("用户关闭对话框")
        };
    }
}

[FlowNode("InputBox", FlowNodeGroup.System,
    "\u8f93\u5165\u6846",
    Icon = "Edit", IconAsset = "ImgInput.png")]
[Transient]
public class InputBoxNode : FlowNodeBase
{
    private readonly IInputDialogService? _inputDialog;

    [Param(Label = "\u63d0\u793a", Group = "\u6d88\u606f", Order = 0, Required = true)]
    public string Prompt { get; set; } = "\u8bf7\u8f93\u5165:";

    [Param(Label = "\u6807\u9898", Group = "\u6d88\u606f", Order = 1)]
    public string Title { get; set; } = "\u8f93\u5165";

    [Param(Label = "\u9ed8\u8ba4\u503c", Group = "\u6d88\u606f", Order = 2)]
    public string DefaultValue { get; set; } = string.Empty;

    [Param(Label = "\u7ed3\u679c\u53d8\u91cf", Kind = ParamKind.Variable,
        Resource = "Variable", Group = "\u8f93\u51fa", Order = 3,
        Description = "\u7528\u6237\u8f93\u5165\u503c\u5199\u5165\u8be5\u53d8\u91cf")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public InputBoxNode(IInputDialogService? inputDialog = null,
        ILogService? logger = null) : base(logger)
    {
        _inputDialog = inputDialog;
        Name = "\u8f93\u5165\u6846";
    }

    public override Task<FlowNodeResult> ExecuteAsync(
        IFlowContext context, CancellationToken ct = default)
    {
        // The token is checked only here, because ShowInput is synchronous and takes no token, so
        // cancellation cannot close an input dialog that is already open.
        ct.ThrowIfCancellationRequested();
        var prompt = HmiText.Interpolate(Prompt, context);
        var title = HmiText.Interpolate(Title, context);
        var defVal = HmiText.Interpolate(DefaultValue, context);

        string? inputValue;
        if (_inputDialog is not null)
        {
            // A null return is treated as cancellation and fails the node without writing the
            // variable, while an empty string counts as valid input.
            inputValue = _inputDialog.ShowInput(prompt, title, defVal);
            if (inputValue is null)
            {
                return Task.FromResult<FlowNodeResult>(Failure("用户取消输入"));
            }
        }
        else
        {
            // With no input service the interpolated default value is used as the answer, so the
            // flow continues unattended.
            Logger?.Info($"输入框降级为默认值: [{title}] {prompt}");
            inputValue = defVal;
        }

        // The variable is written only when one is configured, and the input is also returned as
        // the node's result value.
        if (!ResultVariable.IsEmpty)
        {
            context.SetVariable(ResultVariable, inputValue);
        }

        return Task.FromResult<FlowNodeResult>(
            Success(inputValue, "Out"));
    }
}

[FlowNode("Timer", FlowNodeGroup.System,
    "\u8ba1\u65f6\u5668",
    Icon = "Timer", IconAsset = "ImgTimer.png")]
[Transient]
public class TimerNode : FlowNodeBase
{
    /// <summary>
    /// The stopwatches are static and keyed by TimerName, so one TimerNode instance can Start a
    /// timer and a different instance can Stop or read it. The lock serializes every access to the
    /// dictionary.
    /// </summary>
    private static readonly object _timerLock = new();
    private static readonly Dictionary<string, System.Diagnostics.Stopwatch>
        _timers = new();

    [Param(Label = "\u64cd\u4f5c", Kind = ParamKind.Enum,
        Group = "\u6a21\u5f0f", Order = 0)]
    [ParamOption("Start", "\u5f00\u59cb")]
    [ParamOption("Stop", "\u505c\u6b62")]
    [ParamOption("Reset", "\u91cd\u7f6e")]
    [ParamOption("GetElapsed", "\u83b7\u53d6\u8017\u65f6")]
    public string Operation { get; set; } = "Start";

    [Param(Label = "\u8ba1\u65f6\u5668\u540d\u79f0", Kind = ParamKind.Enum,
        Group = "\u6d88\u606f", Order = 1)]
    [ParamOption("Timer1", "\u8ba1\u65f6\u5668" + "1", Description = "默认计时器，适合单个通用计时场景")]
    [ParamOption("Timer2", "\u8ba1\u65f6\u5668" + "2", Description = "备用计时器，适合与默认计时器并行使用")]
    [ParamOption("CycleTimer", "\u5faa\u73af\u8282\u62cd", Description = "记录单次循环或节拍耗时")]
    [ParamOption("ProcessTimer", "\u5de5\u827a\u8017\u65f6", Description = "记录工艺流程或关键步骤耗时")]
    public string TimerName { get; set; } = "Timer1";

    [Param(Label = "\u7ed3\u679c\u53d8\u91cf", Kind = ParamKind.Variable,
        Resource = "Variable", Group = "\u8f93\u51fa", Order = 2,
        Description = "\u8017\u65f6(ms)\u5199\u5165\u8be5\u53d8\u91cf")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public TimerNode(ILogService? logger = null) : base(logger)
    {
        Name = "\u8ba1\u65f6\u5668";
    }

    public override Task<FlowNodeResult> ExecuteAsync(
        IFlowContext context, CancellationToken ct = default)
    {
        lock (_timerLock)
        {
            switch (Operation)
            {
                case "Start":
                case "Reset":
                    // Start and Reset both replace any existing stopwatch with a fresh running
                    // one, so starting twice restarts the count.
                    _timers[TimerName] = System.Diagnostics.Stopwatch.StartNew();
                    Logger?.Debug($"计时器 {TimerName} 开始");
                    break;

                case "Stop":
                    // Stop reports the elapsed milliseconds, writes them to the variable if one is
                    // set, and removes the timer. For example, Start followed by Stop 1.5 s later
                    // yields about 1500.0. A timer that was never started or is already stopped
                    // yields 0.0 and leaves the variable untouched.
                    if (_timers.TryGetValue(TimerName, out var sw))
                    {
                        var elapsed = sw.Elapsed.TotalMilliseconds;
                        if (!ResultVariable.IsEmpty)
                        {
                            context.SetVariable(ResultVariable, elapsed);
                        }

                        Logger?.Debug($"计时器 {TimerName} 停止: {elapsed}ms");
                        _timers.Remove(TimerName);
                        return Task.FromResult<FlowNodeResult>(
                            Success(elapsed, "Out"));
                    }

                    return Task.FromResult<FlowNodeResult>(
                        Success(0.0, "Out"));

                case "GetElapsed":
                    // GetElapsed reads the running time without stopping or removing the
                    // stopwatch. An unknown timer again gives 0.0 without writing the variable.
                    if (_timers.TryGetValue(TimerName, out var running))
                    {
                        var runningElapsed = running.Elapsed.TotalMilliseconds;
                        if (!ResultVariable.IsEmpty)
                        {
                            context.SetVariable(ResultVariable, runningElapsed);
                        }

                        return Task.FromResult<FlowNodeResult>(
                            Success(runningElapsed, "Out"));
                    }

                    return Task.FromResult<FlowNodeResult>(
                        Success(0.0, "Out"));

                default:
                    // An Operation outside the handled cases fails the node instead of throwing.
                    return Task.FromResult<FlowNodeResult>(Failure("未知操作: " + Operation));
            }

            // This line is reached only after Start or Reset, both of which succeed with a null
            // value.
            return Task.FromResult<FlowNodeResult>(Success(null, "Out"));
        }
    }
}

[FlowNode("WaitConfirm", FlowNodeGroup.System,
    "\u7b49\u5f85\u786e\u8ba4",
    Icon = "Check", IconAsset = "ImgWait.png")]
[Transient]
public class WaitConfirmNode : FlowNodeBase
{
    private readonly IFlowOperatorPrompt? _operatorPrompt;

    [Param(Label = "\u63d0\u793a", Group = "\u6d88\u606f", Order = 0)]
    public string Message { get; set; } = "\u8bf7\u786e\u8ba4\u540e\u7ee7\u7eed...";

    [Param(Label = "\u6807\u9898", Group = "\u6d88\u606f", Order = 1)]
    public string Title { get; set; } = "\u7b49\u5f85\u786e\u8ba4";

    /// <summary>
    /// A value of 0 means no timeout, and the range caps it at 86400 s.
    /// </summary>
    [Param(Label = "\u8d85\u65f6(\u79d2)", Group = "\u65f6\u95f4", Order = 2,
        Description = "0 \u8868\u793a\u65e0\u9650\u7b49\u5f85")]
    [ParamRange(0, 86400, Step = 1, Unit = "s")]
    public int TimeoutSeconds { get; set; } = 0;

    public WaitConfirmNode(IFlowOperatorPrompt? operatorPrompt = null,
        ILogService? logger = null) : base(logger)
    {
        _operatorPrompt = operatorPrompt;
        Name = "\u7b49\u5f85\u786e\u8ba4";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(
        IFlowContext context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var msg = HmiText.Interpolate(Message, context);
        var title = HmiText.Interpolate(Title, context);
        Logger?.Info("等待确认: " + msg);

        // Without a prompt service the node passes immediately with a warning, so an unattended
        // flow does not stall here.
        if (_operatorPrompt is null)
        {
            Logger?.Warn("等待确认未弹出界面，已自动通过。");
            return Success(true, "Out");
        }

        // Zero or a negative value gives no timeout. For example, 30 becomes a 30 s TimeSpan,
        // which the prompt service turns into a cancellation timer.
        var timeout = TimeoutSeconds <= 0
            ? (TimeSpan?)null
            : TimeSpan.FromSeconds(TimeoutSeconds);
        var result = await _operatorPrompt.ShowAsync(
            title,
            msg,
            FlowPromptTone.Question,
            FlowPromptButtons.OKCancel,
            timeout,
            ct).ConfigureAwait(false);
        // If ct was cancelled, the dialog closed with None, and throwing here keeps that from
        // being reported as a timeout or a user cancel.
        ct.ThrowIfCancellationRequested();

        if (result == FlowPromptResult.OK)
        {
            return Success(true, "Out");
        }

        // A None result with a timeout set is reported as a timeout, because the timer closing the
        // dialog yields None. Any other result that is not OK, including None without a timeout,
        // is reported as cancellation.
        if (result == FlowPromptResult.None && timeout.HasValue)
        {
            return Failure("等待超时");
        }

        return Failure("用户取消");
    }
}
