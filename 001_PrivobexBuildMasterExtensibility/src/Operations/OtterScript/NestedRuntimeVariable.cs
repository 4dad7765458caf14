/*
 * Holds one runtime variable's value for a nested script. It starts empty or with an initial
 * value, returns the default RuntimeValue while empty, and locks each write, which must keep the
 * value type the variable already holds.
 */
using System;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

#nullable enable

namespace Privobex.BuildMaster.Extensibility.Operations.OtterScript;

internal sealed class NestedRuntimeVariable : ISettableRuntimeVariable
{
    private readonly object syncLock = new();
    private RuntimeValue? value;

    public NestedRuntimeVariable(RuntimeVariableName name, RuntimeValue? initialValue = null)
    {
        this.Name = name;
        this.value = initialValue;
    }

    public RuntimeVariableName Name { get; }

    public RuntimeValue GetValue() => this.value.GetValueOrDefault();

    public void SetValue(RuntimeValue value)
    {
        lock (this.syncLock)
        {
            // A variable created without an initial value accepts any type on its first
            // assignment; once it holds, say, a scalar, assigning a list throws.
            if (this.value.HasValue && value.ValueType != this.value.GetValueOrDefault().ValueType)
                throw new ArgumentException($"Cannot assign a {value.ValueType} value to a {this.value.GetValueOrDefault().ValueType} variable.");

            this.value = value;
        }
    }
}
