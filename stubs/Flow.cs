// Stand-in for the flow platform's flow SDK (BRAVANIA.Flow.*): the node base class, node and
// parameter metadata, variable names, node results, and FlowContext in place of the host's flow
// context, on which tests and the example run nodes.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions
{
    public interface IFlowContext
    {
        /// <summary>The flow's variables by name.</summary>
        IReadOnlyDictionary<string, object?> Variables { get; }

        void SetVariable(ResourceValue variable, object? value);
    }

    public abstract class FlowNodeBase
    {
        protected FlowNodeBase(ILogService? logger)
        {
            Logger = logger;
        }

        public string Name { get; set; } = string.Empty;

        protected ILogService? Logger { get; }

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? value, string port) => new(true, value, port, null);

        protected FlowNodeResult Failure(string message) => new(false, null, null, message);
    }
}

namespace BRAVANIA.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup
    {
        System
    }

    public enum ParamKind
    {
        Enum,
        Variable
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute : Attribute
    {
        public FlowNodeAttribute(string id, FlowNodeGroup group, string displayName)
        {
            Id = id;
            Group = group;
            DisplayName = displayName;
        }

        public string Id { get; }

        public FlowNodeGroup Group { get; }

        public string DisplayName { get; }

        public string? Icon { get; set; }

        public string? IconAsset { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string? Label { get; set; }

        public string? Group { get; set; }

        public int Order { get; set; }

        public bool Required { get; set; }

        public string? Description { get; set; }

        public ParamKind Kind { get; set; }

        public string? Resource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParamOptionAttribute : Attribute
    {
        public ParamOptionAttribute(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; }

        public string Label { get; }

        public string? Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamRangeAttribute : Attribute
    {
        public ParamRangeAttribute(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }

        public double Max { get; }

        public double Step { get; set; }

        public string? Unit { get; set; }
    }
}

namespace BRAVANIA.Flow.Abstractions.Values
{
    /// <summary>Names a flow variable; Empty names none.</summary>
    public sealed record ResourceValue(string Name)
    {
        public static readonly ResourceValue Empty = new(string.Empty);

        public bool IsEmpty => string.IsNullOrEmpty(Name);
    }
}

namespace BRAVANIA.Flow.Models
{
    using BRAVANIA.Flow.Abstractions;

    /// <summary>A node's outcome: on success a value and the output port, else a failure message.</summary>
    public sealed record FlowNodeResult(bool IsSuccess, object? Value, string? Port, string? ErrorMessage);

    public class FlowContext : IFlowContext
    {
        private readonly Dictionary<string, object?> _variables = new();

        public IReadOnlyDictionary<string, object?> Variables => _variables;

        public void SetVariable(ResourceValue variable, object? value) => _variables[variable.Name] = value;
    }
}
