/*
 * Runs each of the four nodes once through its normal path on a FlowContext, with test doubles
 * standing in for the host's operator prompt, input dialog and logger. Each double records the
 * arguments of its latest call and returns a preset answer, so a test can assert both what the
 * node asked and what it returned. Context builds the flow context with preset variables, and
 * NodeRuleTests imports it too. TimerNode needs no double: its Start and Stop runs use the same
 * context and the same timer name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using Plugin.Flow.HMI.Nodes;
using Xunit;

namespace Plugin.Flow.HMI.Tests;

/// <summary>
/// Answers every ShowAsync with Answer, which is OK unless a test sets it, and keeps only the
/// latest call's arguments in Call, which stays null until a node shows the prompt.
/// </summary>
internal sealed class PromptDouble : IFlowOperatorPrompt
{
    public FlowPromptResult Answer { get; set; } = FlowPromptResult.OK;

    public Action? WhileOpen { get; set; }

    public (string Title, string Message, FlowPromptTone Tone, FlowPromptButtons Buttons, TimeSpan? Timeout)? Call { get; private set; }

    public Task<FlowPromptResult> ShowAsync(string title, string message, FlowPromptTone tone,
        FlowPromptButtons buttons, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        Call = (title, message, tone, buttons, timeout);
        // Runs while the prompt counts as open, before the answer returns, so a test can cancel
        // the node's token in the middle of the dialog, as
        // WaitConfirm_TokenCancelledWhileOpen_Throws does.
        WhileOpen?.Invoke();
        // Completes at once, so no test waits on a real dialog or a real timeout.
        return Task.FromResult(Answer);
    }
}

/// <summary>
/// Answer starts as null, which the input node treats as a cancelled input (see
/// InputBox_NullAnswer_FailsWithoutWritingTheVariable).
/// </summary>
internal sealed class InputDouble : IInputDialogService
{
    public string? Answer { get; set; }

    public (string Prompt, string Title, string DefaultValue)? Call { get; private set; }

    public string? ShowInput(string prompt, string title, string defaultValue)
    {
        Call = (prompt, title, defaultValue);
        return Answer;
    }
}

/// <summary>
/// Keeps warnings in the order they arrive and drops info and debug messages, so a test can compare
/// the exact warning list.
/// </summary>
internal sealed class LogDouble : ILogService
{
    public List<string> Warnings { get; } = new();

    public void Info(string message) { }

    public void Warn(string message) => Warnings.Add(message);

    public void Debug(string message) { }
}

/// <summary>One test for each node job, run on a FlowContext as the host runs a flow.</summary>
public class NodeJobTests
{
    /// <summary>
    /// Preloads the named variables; a null value is stored as a present variable holding null, and
    /// a repeated name keeps its last value because SetVariable assigns by key.
    /// </summary>
    internal static FlowContext Context(params (string Name, object? Value)[] variables)
    {
        var context = new FlowContext();
        foreach (var (name, value) in variables)
        {
            context.SetVariable(new ResourceValue(name), value);
        }

        return context;
    }

    /// <summary>
    /// Start and Stop run as separate node instances, and the elapsed time still carries from one
    /// to the other when both use the same context and the timer name JobTimer.
    /// </summary>
    [Fact]
    public async Task Timer_StartThenStop_WritesElapsedMilliseconds()
    {
        var context = Context();
        await new TimerNode { Operation = "Start", TimerName = "JobTimer" }.ExecuteAsync(context);
        // Sleeps 20 ms, so the Stop reading must be at least 20.
        Thread.Sleep(20);

        var result = await new TimerNode
        {
            Operation = "Stop", TimerName = "JobTimer", ResultVariable = new ResourceValue("CycleMs")
        }.ExecuteAsync(context);

        Assert.True(result.IsSuccess);
        Assert.Equal("Out", result.Port);
        // The value must be a boxed double holding milliseconds; any other type fails the cast,
        // not just the comparison.
        Assert.True((double)result.Value! >= 20);
        // Stop both returns the elapsed time and writes that same value to ResultVariable.
        Assert.Equal(result.Value, context.Variables["CycleMs"]);
    }

    /// <summary>
    /// Placeholders of the form ${Name} are filled from the context in the prompt, the title and
    /// the default alike before the dialog sees them: SN-${Station} becomes SN-ST-01.
    /// </summary>
    [Fact]
    public async Task InputBox_AsksWithFilledPlaceholders_AndWritesTheAnswer()
    {
        var dialog = new InputDouble { Answer = "SN-42" };
        var context = Context(("Station", "ST-01"));
        var node = new InputBoxNode(dialog)
        {
            Prompt = "Scan at ${Station}", Title = "${Station} input", DefaultValue = "SN-${Station}",
            ResultVariable = new ResourceValue("Serial")
        };

        var result = await node.ExecuteAsync(context);

        // The dialog is called with prompt, title and default in that order, and the tuples
        // compare by value.
        Assert.Equal(("Scan at ST-01", "ST-01 input", "SN-ST-01"), dialog.Call);
        Assert.Equal("SN-42", context.Variables["Serial"]);
        // On success the answer is both the written variable and the result's Value, on port Out.
        Assert.Equal(new FlowNodeResult(true, "SN-42", "Out", null), result);
    }

    /// <summary>
    /// MessageType Question maps to the Question tone and Buttons YesNo maps to the YesNo button
    /// set; a Yes answer counts as success with Value true.
    /// </summary>
    [Fact]
    public async Task MessageBox_ShowsTheMessage_AndYesOnYesNoSucceeds()
    {
        var prompt = new PromptDouble { Answer = FlowPromptResult.Yes };
        var node = new MessageBoxNode(prompt)
        {
            Message = "Serial ${Serial}", Title = "${Station}", MessageType = "Question", Buttons = "YesNo"
        };

        var result = await node.ExecuteAsync(Context(("Station", "ST-01"), ("Serial", "SN-42")));

        // The title comes before the message in the prompt call, and the message box passes no
        // timeout.
        Assert.Equal(("ST-01", "Serial SN-42", FlowPromptTone.Question, FlowPromptButtons.YesNo, (TimeSpan?)null),
            prompt.Call);
        Assert.Equal(new FlowNodeResult(true, true, "Out", null), result);
    }

    /// <summary>
    /// The test sets no tone or buttons, yet the prompt is asked with Question and OKCancel;
    /// TimeoutSeconds 5 arrives as TimeSpan.FromSeconds(5), and an OK answer succeeds with Value
    /// true.
    /// </summary>
    [Fact]
    public async Task WaitConfirm_AsksWithTheTimeout_AndOkSucceeds()
    {
        var prompt = new PromptDouble { Answer = FlowPromptResult.OK };
        var node = new WaitConfirmNode(prompt) { Message = "Go", Title = "Wait", TimeoutSeconds = 5 };

        var result = await node.ExecuteAsync(Context());

        Assert.Equal(("Wait", "Go", FlowPromptTone.Question, FlowPromptButtons.OKCancel, (TimeSpan?)TimeSpan.FromSeconds(5)),
            prompt.Call);
        Assert.Equal(new FlowNodeResult(true, true, "Out", null), result);
    }
}
