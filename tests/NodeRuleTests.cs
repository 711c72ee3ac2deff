/*
 * Pins the edge cases behind the node jobs: what each node does with no dialog or prompt, with a
 * missing or cancelled answer, with unknown option strings, with a cancelled token, and with
 * timers that were never started or operations that do not exist. The Context helper comes from
 * NodeJobTests through using static, and the doubles from that file record each call. Failures are
 * checked as whole FlowNodeResult records, so a failed run must carry a null value, a null port
 * and the exact message. Several tests also assert that the context stays empty, to show that
 * those runs write no variable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using Plugin.Flow.HMI.Nodes;
using Xunit;
using static Plugin.Flow.HMI.Tests.NodeJobTests;

namespace Plugin.Flow.HMI.Tests;

/// <summary>The rules, branches and error paths that the node jobs rest on.</summary>
public class NodeRuleTests
{
    /// <summary>
    /// With no dialog the expanded default becomes the answer. Expansion replaces a known name with
    /// its value, leaves an unknown name as literal text and turns a null value into nothing:
    /// ${Station}/${Missing}/${Nothing}, with Station set to ST-01 and Nothing set to null, gives
    /// ST-01/${Missing}/.
    /// </summary>
    [Fact]
    public async Task InputBox_WithoutDialog_WritesTheDefault_LeavingUnknownPlaceholders_AndNullsEmpty()
    {
        // Nothing is present with a null value, unlike Missing, which is absent, and the two
        // expand differently.
        var context = Context(("Station", "ST-01"), ("Nothing", null));
        var node = new InputBoxNode
        {
            DefaultValue = "${Station}/${Missing}/${Nothing}", ResultVariable = new ResourceValue("Serial")
        };

        var result = await node.ExecuteAsync(context);

        Assert.Equal("ST-01/${Missing}/", context.Variables["Serial"]);
        Assert.Equal(new FlowNodeResult(true, "ST-01/${Missing}/", "Out", null), result);
    }

    /// <summary>
    /// A fresh InputDouble answers null, which is read as the operator cancelling: the node fails
    /// with its cancel message and the Serial variable is never written.
    /// </summary>
    [Fact]
    public async Task InputBox_NullAnswer_FailsWithoutWritingTheVariable()
    {
        var context = Context();
        var node = new InputBoxNode(new InputDouble()) { ResultVariable = new ResourceValue("Serial") };

        var result = await node.ExecuteAsync(context);

        Assert.Equal(new FlowNodeResult(false, null, null, "用户取消输入"), result);
        Assert.Empty(context.Variables);
    }

    /// <summary>
    /// With ResultVariable left unset, the answer is still returned on Out but nothing is written
    /// to the context.
    /// </summary>
    [Fact]
    public async Task InputBox_WithoutResultVariable_StillReturnsTheAnswer()
    {
        var context = Context();

        var result = await new InputBoxNode(new InputDouble { Answer = "X" }).ExecuteAsync(context);

        Assert.Equal(new FlowNodeResult(true, "X", "Out", null), result);
        Assert.Empty(context.Variables);
    }

    /// <summary>
    /// With no prompt to show, both nodes succeed with Value true whatever buttons or timeout are
    /// set.
    /// </summary>
    [Fact]
    public async Task MessageBoxAndWaitConfirm_WithoutPrompt_Succeed()
    {
        var expected = new FlowNodeResult(true, true, "Out", null);

        Assert.Equal(expected, await new MessageBoxNode { Buttons = "YesNo" }.ExecuteAsync(Context()));
        Assert.Equal(expected, await new WaitConfirmNode { TimeoutSeconds = 5 }.ExecuteAsync(Context()));
    }

    /// <summary>
    /// The rows trace the answer mapping: OK on OKCancel succeeds; No and Cancel on YesNoCancel
    /// fail with different messages; None, a dialog closed without a button, fails on YesNo; and
    /// with only OK offered, even a Cancel answer succeeds.
    /// </summary>
    [Theory]
    [InlineData("OKCancel", FlowPromptResult.OK, null)]
    [InlineData("YesNoCancel", FlowPromptResult.No, "用户选择否")]
    [InlineData("YesNoCancel", FlowPromptResult.Cancel, "用户取消")]
    [InlineData("YesNo", FlowPromptResult.None, "用户关闭对话框")]
    [InlineData("OK", FlowPromptResult.Cancel, null)]
    public async Task MessageBox_MapsTheAnswer(string buttons, FlowPromptResult answer, string? failure)
    {
        var node = new MessageBoxNode(new PromptDouble { Answer = answer }) { Buttons = buttons };

        var result = await node.ExecuteAsync(Context());

        // A row with a null failure expects success with Value true on Out; any other row expects
        // a failure with exactly that message.
        Assert.Equal(failure is null ? new FlowNodeResult(true, true, "Out", null) : new(false, null, null, failure),
            result);
    }

    /// <summary>
    /// Unknown MessageType and Buttons strings do not fail the node: it falls back to the
    /// Information tone and the OK button set and logs one warning for each.
    /// </summary>
    [Fact]
    public async Task MessageBox_UnknownTypeAndButtons_ShowInformationWithOk_AndWarn()
    {
        var prompt = new PromptDouble();
        var log = new LogDouble();
        var node = new MessageBoxNode(prompt, log) { MessageType = "Bogus", Buttons = "Bogus" };

        await node.ExecuteAsync(Context());

        Assert.Equal(FlowPromptTone.Information, prompt.Call!.Value.Tone);
        Assert.Equal(FlowPromptButtons.OK, prompt.Call!.Value.Buttons);
        // Comparing the exact list fixes the order, with the buttons warning logged before the
        // type warning.
        Assert.Equal(new[] { "未知消息框按钮: Bogus，已按确定按钮处理", "未知消息框类型: Bogus，已按信息框处理" },
            log.Warnings);
    }

    /// <summary>
    /// A token cancelled before the run throws OperationCanceledException or a subclass, and Call
    /// staying null shows that the prompt was never shown.
    /// </summary>
    [Fact]
    public async Task MessageBox_CancelledToken_Throws()
    {
        var prompt = new PromptDouble();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new MessageBoxNode(prompt).ExecuteAsync(Context(), new CancellationToken(true)));
        Assert.Null(prompt.Call);
    }

    /// <summary>
    /// The rows show that a TimeoutSeconds of 0 passes no timeout and a None answer then counts as
    /// a cancel. A TimeoutSeconds of 5 passes TimeSpan.FromSeconds(5), and None then counts as a
    /// timeout. Cancel stays a cancel even with a timeout set.
    /// </summary>
    [Theory]
    [InlineData(0, FlowPromptResult.None, null, "用户取消")]
    [InlineData(5, FlowPromptResult.None, 5, "等待超时")]
    [InlineData(5, FlowPromptResult.Cancel, 5, "用户取消")]
    public async Task WaitConfirm_FailsByAnswerAndTimeout(int timeoutSeconds, FlowPromptResult answer,
        int? shownTimeoutSeconds, string failure)
    {
        var prompt = new PromptDouble { Answer = answer };
        var node = new WaitConfirmNode(prompt) { TimeoutSeconds = timeoutSeconds };

        var result = await node.ExecuteAsync(Context());

        // A null shownTimeoutSeconds expects the prompt to have received a null timeout.
        Assert.Equal(shownTimeoutSeconds is null ? null : TimeSpan.FromSeconds(shownTimeoutSeconds.Value),
            prompt.Call!.Value.Timeout);
        Assert.Equal(new FlowNodeResult(false, null, null, failure), result);
    }

    /// <summary>
    /// WhileOpen cancels the token during the prompt, and the prompt then answers None; the node
    /// throws rather than reporting a timeout, so the token check wins over mapping None to a
    /// timeout.
    /// </summary>
    [Fact]
    public async Task WaitConfirm_TokenCancelledWhileOpen_Throws()
    {
        using var cancellation = new CancellationTokenSource();
        var prompt = new PromptDouble { Answer = FlowPromptResult.None, WhileOpen = cancellation.Cancel };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new WaitConfirmNode(prompt) { TimeoutSeconds = 5 }.ExecuteAsync(Context(), cancellation.Token));
    }

    /// <summary>
    /// GetElapsed reads the timer without stopping it: after a 5 ms sleep it gives at least 5 and
    /// writes that value to Elapsed, and a later Stop on the same timer gives no less.
    /// </summary>
    [Fact]
    public async Task Timer_GetElapsed_LeavesTheTimerRunning()
    {
        var context = Context();
        var variable = new ResourceValue("Elapsed");
        await new TimerNode { Operation = "Start", TimerName = "RunningTimer" }.ExecuteAsync(context);
        Thread.Sleep(5);

        var read = await new TimerNode
        {
            Operation = "GetElapsed", TimerName = "RunningTimer", ResultVariable = variable
        }.ExecuteAsync(context);
        var stopped = await new TimerNode { Operation = "Stop", TimerName = "RunningTimer" }.ExecuteAsync(context);

        Assert.Equal(read.Value, context.Variables["Elapsed"]);
        Assert.True((double)read.Value! >= 5);
        Assert.True((double)stopped.Value! >= (double)read.Value!);
    }

    /// <summary>
    /// Stop and GetElapsed on a timer that was never started succeed with 0.0 yet write nothing,
    /// and an unknown operation fails with its message; each row uses its own timer name, so no row
    /// reuses another row's timer.
    /// </summary>
    [Theory]
    [InlineData("Stop", 0.0, null)]
    [InlineData("GetElapsed", 0.0, null)]
    [InlineData("Bogus", null, "未知操作: Bogus")]
    public async Task Timer_NeverStartedOrUnknownOperation_WritesNothing(string operation, double? value, string? failure)
    {
        var context = Context();
        var node = new TimerNode
        {
            Operation = operation, TimerName = "NeverStarted-" + operation, ResultVariable = new ResourceValue("Elapsed")
        };

        var result = await node.ExecuteAsync(context);

        Assert.Equal(failure is null ? new FlowNodeResult(true, value, "Out", null) : new(false, null, null, failure),
            result);
        // The context stays empty even though ResultVariable is set, because none of these runs
        // writes Elapsed.
        Assert.Empty(context.Variables);
    }
}
