/*
 * Base for operations that run a nested OtterScript in its own variable scope. A subclass supplies
 * the script through CreateNestedScript, and ExecuteAsync parses it to learn its declared
 * parameters, builds the starting variables, runs it and copies selected results back. Parameter
 * values come from Parameters, which is null here unless overridden, and fall back to each
 * parameter's declared default. InputVariables add or overwrite variables, and OutputVariables
 * names the variables to write back to the calling context after the run. The nested field links
 * ExecuteAsync to GetProgress.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.ScriptingProviders;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Web;

#nullable enable

namespace Privobex.BuildMaster.Extensibility.Operations.OtterScript;

[Note("Runtime variables you've defined before executing an Invoke operation will not be visible to the invoked script,"
    + " and variables that you set within the invoked script will not be available.")]
public abstract class InvokeOtterScriptOperationBase : ExecuteOperation
{
    /// <summary>
    /// Assigned at the start of ExecuteAsync and read by GetProgress; it stays null if the subclass
    /// returns no script.
    /// </summary>
    private INestedOtterScript? nested;

    protected InvokeOtterScriptOperationBase()
    {
    }

    /// <summary>
    /// Gets or sets the parameters to pass to the script.
    /// </summary>
    [ScriptAlias("Variables")]
    [DisplayName("Variables")]
    [FieldEditMode(FieldEditMode.Multiline)]
    [Description("Specify parameters to pass in to the script using a map. For example: %(param1: $SomeVariable, param2: @(list,of,items))")]
    public IReadOnlyDictionary<string, RuntimeValue>? InputVariables { get; set; }
    /// <summary>
    /// Gets or sets a list of runtime variables to capture from the nested script.
    /// </summary>
    [ScriptAlias("OutputVariables")]
    [DisplayName("Output variables")]
    [Description("Specify variables to capture and set in the calling scope using a list. For example: @(filePath,errorMessage)")]
    public IEnumerable<string>? OutputVariables { get; set; }

    /// <summary>
    /// In this base the getter is always null and assignments are discarded, so the parameter loop
    /// sees an empty map unless a subclass overrides it.
    /// </summary>
    public virtual IReadOnlyDictionary<string, RuntimeValue>? Parameters
    {
        get => null;
        set { }
    }

    /// <summary>
    /// No progress is reported until ExecuteAsync has created the nested script.
    /// </summary>
    public override OperationProgress? GetProgress() => this.nested?.GetProgress();

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        this.nested = this.CreateNestedScript(context);
        // A null script ends the operation without an error; any message is left to the subclass.
        if (this.nested == null)
            return;

        // The script is parsed here only to read its declared parameters.
        var parsedScript = OtterScriptLanguage.Parse(this.nested.CompiledScript);

        // make sure we have a value set for every required parameter
        var inputVars = new Dictionary<RuntimeVariableName, IRuntimeVariable>();
        // Substituting an empty map for null lets TryGetValue below run the same way whether or
        // not values were supplied.
        var actualParameters = this.Parameters ?? ImmutableDictionary<string, RuntimeValue>.Empty;
        foreach (var requiredParam in parsedScript.Parameters)
        {
            var paramVarName = new RuntimeVariableName(requiredParam.Name, RuntimeValueType.Value);

            // out parameters don't take an initial value
            if (requiredParam.Usage.HasFlag(ScriptParameterUsage.Out))
            {
                // Out parameters start with no value, so the script can assign any type. TryAdd
                // keeps the first entry if the same name is declared twice.
                inputVars.TryAdd(paramVarName, new NestedRuntimeVariable(paramVarName));
                continue;
            }

            // Values are taken in this order: a supplied value, then the declared default, then
            // nothing at all for an optional parameter.
            if (actualParameters.TryGetValue(requiredParam.Name, out var val))
            {
                inputVars[paramVarName] = new NestedRuntimeVariable(paramVarName, val);
            }
            else if (requiredParam.DefaultValue != null)
            {
                inputVars[paramVarName] = new NestedRuntimeVariable(paramVarName, (RuntimeValue)requiredParam.DefaultValue);
            }
            else if (!requiredParam.Optional)
            {
                // For example, a required parameter with no default and no supplied value logs
                // this error, and the script is never run.
                this.LogError($"Missing required parameter {requiredParam.Name}.");
                return;
            }
        }

        // The null-conditional comparison is false for a null map, so both null and empty skip
        // this block.
        if (this.InputVariables?.Count > 0)
        {
            // add additional variables
            foreach (var variable in this.InputVariables)
            {
                RuntimeVariableName varName;
                try
                {
                    varName = new RuntimeVariableName(variable.Key, RuntimeValueType.Value);
                }
                catch (Exception ex)
                {
                    this.LogError($"Invalid variable name \"{variable.Key}\" specified in AdditionalVariables argument: {ex.Message}");
                    return;
                }

                // Assignment by indexer lets an extra variable replace a parameter value of the
                // same name set above.
                inputVars[varName] = new NestedRuntimeVariable(varName, variable.Value);
            }
        }

        // The set ignores case, so "path" and "Path" count as one output name, and the match at
        // the end also ignores case.
        var outputVars = (this.OutputVariables ?? Enumerable.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (outputVars.Count > 0)
        {
            foreach (var outputVar in outputVars)
            {
                RuntimeVariableName varName;
                try
                {
                    varName = new RuntimeVariableName(outputVar, RuntimeValueType.Value);
                }
                catch (Exception ex)
                {
                    this.LogError($"Invalid variable name \"{outputVar}\" specified in CaptureOutputVariables argument: {ex.Message}");
                    return;
                }

                // TryAdd keeps an existing parameter or input variable. A captured name that was
                // also passed in therefore starts with its passed value, and only new names get an
                // empty placeholder.
                inputVars.TryAdd(varName, new NestedRuntimeVariable(varName));
            }
        }

        // The nested script receives these exact objects, so any values it assigns can be read
        // from inputVars after it finishes.
        this.nested.SetAdditionalVariables(inputVars);
        
        var result = await this.nested.ExecuteAsync(context.CancellationToken);
        // Warning and Error statuses are only logged, and outputs are still copied back. Faulted
        // throws, so no outputs are copied. Other statuses pass without a message.
        switch (result)
        {
            case ExecutionStatus.Warning:
                this.LogWarning("Nested execution returned with a warning status.");
                break;
            case ExecutionStatus.Error:
                this.LogError("Nested execution returned with a error status.");
                break;
            case ExecutionStatus.Faulted:
                throw new ExecutionFailureException("Nested execution returned with a Fault status.");
        }

        // Only variables named in OutputVariables are copied to the caller. One the script never
        // assigned comes back as the default RuntimeValue.
        foreach (var varValue in inputVars.Values.Where(v => outputVars.Contains(v.Name.Name)))
        {
            context.SetVariableValue(varValue.Name, varValue.GetValue());
        }
    }

    /// <summary>
    /// Returns the script to run, or null to end the operation without running anything.
    /// </summary>
    protected abstract INestedOtterScript? CreateNestedScript(IOperationExecutionContext context);

    /// <summary>
    /// Holds one variable for the nested run; reads are unlocked, and writes are locked and checked
    /// for type.
    /// </summary>
    private sealed class NestedRuntimeVariable : ISettableRuntimeVariable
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
                // The first value of any type is accepted. After that, a value of a different
                // ValueType, such as a list assigned to a scalar variable, throws
                // ArgumentException.
                if (this.value.HasValue && value.ValueType != this.value.GetValueOrDefault().ValueType)
                    throw new ArgumentException($"Cannot assign a {value.ValueType} value to a {this.value.GetValueOrDefault().ValueType} variable.");

                this.value = value;
            }
        }
    }
}
