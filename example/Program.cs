// Does the host's part: creates the four nodes with the host's services (a console logger and a
// console input dialog; no operator prompt, which needs WPF), sets their parameters as the flow
// designer would, and runs them in order on one flow context.
using System;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using Plugin.Flow.HMI.Nodes;

var logger = new ConsoleLogService();
var context = new FlowContext();
context.SetVariable(new ResourceValue("Station"), "ST-01");

FlowNodeBase[] flow =
{
    new TimerNode(logger) { Operation = "Start", TimerName = "CycleTimer" },
    new InputBoxNode(new ConsoleInputDialogService(), logger)
    {
        Prompt = "Scan the serial at ${Station}:", Title = "Serial", DefaultValue = "SN-0000",
        ResultVariable = new ResourceValue("Serial")
    },
    new MessageBoxNode(logger: logger) { Message = "Serial ${Serial} tested at ${Station}", Title = "Result" },
    new WaitConfirmNode(logger: logger) { Message = "Remove the part from ${Station}", Title = "Unload" },
    new TimerNode(logger) { Operation = "Stop", TimerName = "CycleTimer", ResultVariable = new ResourceValue("CycleMs") }
};

foreach (var node in flow)
{
    var result = await node.ExecuteAsync(context);
    Console.WriteLine($"{node.GetType().Name}: {result}");
    if (!result.IsSuccess)
    {
        return 1;
    }
}

foreach (var (name, value) in context.Variables)
{
    Console.WriteLine($"{name} = {value}");
}

return 0;
