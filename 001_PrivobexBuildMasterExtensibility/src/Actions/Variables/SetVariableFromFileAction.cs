/*
 * Implements a build action that reads a text file on the agent and stores part of it as an
 * execution-scoped variable. Execute resolves the file under the context's source directory. It
 * then either takes the first MaxLength characters, or runs RegularExpression over the whole file
 * and takes the full match or one group, chosen by index or by name. A non-empty result is cut to
 * MaxLength and written against the current execution. An empty result, a failed match or a
 * missing group writes nothing.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Variables
{
    /// <summary>
    /// Sets a variable to a value extraced from a file.
    /// </summary>
    [DisplayName("Set Variable Value from File")]
    [Description("Sets the value of a runtime variable to a value extracted from a file.")]
    [CustomEditor(typeof(SetVariableFromFileActionEditor))]
    [Tag("variables")]
    public sealed class SetVariableFromFileAction : AgentBasedActionBase
    {
        /// <summary>
        /// Gets or sets the name of the variable.
        /// </summary>
        [Persistent]
        public string VariableName { get; set; }
        /// <summary>
        /// Gets or sets the name of the file to extract the value from.
        /// </summary>
        [Persistent]
        public string FileName { get; set; }
        /// <summary>
        /// Gets or sets a regular expression used to extract the value from the file.
        /// </summary>
        [Persistent]
        public string RegularExpression { get; set; }
        /// <summary>
        /// Gets or sets the name or index of a named group into the <see cref="RegularExpression"/>.
        /// </summary>
        [Persistent]
        public string RegularExpressionGroup { get; set; }
        /// <summary>
        /// Gets or sets the maximum file length to allow read into memory.
        /// </summary>
        [Persistent]
        public int MaxLength { get; set; } = 1000;

        /// <summary>
        /// Returns a rich description of the operation.
        /// </summary>
        /// <returns>Rich description of the operation.</returns>
        public override ExtendedRichDescription GetActionDescription()
        {
            // The second line shows OverriddenSourceDirectory, which the editor fills from the
            // path the user chose.
            return new ExtendedRichDescription(
                new RichDescription("Set ", new Hilite(this.VariableName), " from ", new Hilite(this.FileName)),
                new RichDescription("in ", new DirectoryHilite(this.OverriddenSourceDirectory))
            );
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        protected override void Execute()
        {
            var fileOps = this.Context.Agent.GetService<IFileOperationsExecuter>();

            // FileName is joined to the source directory using the agent's own path rules.
            var fullPath = fileOps.CombinePath(this.Context.SourceDirectory, this.FileName);

            this.LogDebug("Opening \"{0}\" to read variable value...", fullPath);
            using (var strm = FileOperationsExecuter.OpenFile(fileOps, fullPath, FileMode.Open, FileAccess.Read))
            using (var file = new StreamReader(strm))
            {
                string extractedValue = null;

                if (string.IsNullOrEmpty(this.RegularExpression))
                {
                    this.LogDebug("Regular expression not specified; using entire file at path: " + fullPath);

                    // Without a regex, a single Read fills a buffer of MaxLength characters. With
                    // the default of 1000, a 5000-character file yields its first 1000 characters.
                    // A MaxLength of zero reads nothing, so the empty-value warning below is
                    // logged.
                    var buffer = new char[this.MaxLength];
                    var charsRead = file.Read(buffer, 0, buffer.Length);

                    extractedValue = new string(buffer, 0, charsRead);
                }
                else
                {
                    // In regex mode the whole file is read, so MaxLength limits only the stored
                    // value and not what is loaded into memory.
                    var match = Regex.Match(file.ReadToEnd(), this.RegularExpression);

                    if (match.Success)
                    {
                        if (string.IsNullOrEmpty(this.RegularExpressionGroup))
                        {
                            this.LogDebug("Regular expression group not specified; using entire match.");
                            extractedValue = match.Value;
                        }
                        else
                        {
                            // The group text is tried as a number first, so "1" selects the first
                            // capture group by index. Any text that is not a number is treated as
                            // a group name.
                            var groupIndex = AH.ParseInt(this.RegularExpressionGroup);

                            if (groupIndex != null)
                            {
                                // The count check stops an index past the last group from
                                // throwing. For a pattern with one capture group, Groups.Count is
                                // 2, so only 0 and 1 pass.
                                if (match.Groups.Count > (int)groupIndex && match.Groups[(int)groupIndex].Success)
                                {
                                    this.LogDebug("Using match group with index {0}.", groupIndex);
                                    extractedValue = match.Groups[(int)groupIndex].Value;
                                }
                                else
                                {
                                    this.LogError("No successful match of regular expression group with index {0}.", groupIndex);
                                    return;
                                }
                            }
                            else
                            {
                                // Indexing by an unknown name returns a group whose Success is
                                // false rather than throwing, so a misspelled name reaches the
                                // error branch.
                                if (match.Groups[this.RegularExpressionGroup].Success)
                                {
                                    this.LogDebug("Using match group with name {0}.", this.RegularExpressionGroup);
                                    extractedValue = match.Groups[this.RegularExpressionGroup].Value;
                                }
                                else
                                {
                                    this.LogError("No successful match of regular expression group with name {0}.", this.RegularExpressionGroup);
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // There is no return here. extractedValue stays null, so control also
                        // reaches the empty-value warning below.
                        this.LogError("No matches were found.");
                    }
                }

                // An empty value covers both a failed extraction and a file or match with no text.
                // In either case no variable is written.
                if (!string.IsNullOrEmpty(extractedValue))
                {
                    extractedValue = extractedValue.Length > this.MaxLength ? extractedValue.Substring(0, this.MaxLength) : extractedValue;
                    this.LogDebug("Setting ${0} variable to \"{1}\".", this.VariableName, extractedValue);

                    //Set the returned value as a runtime variable
                    var execution = DB.Builds_GetExecution(this.Context.ExecutionId);
                    // Only the execution id is set, so the value becomes an execution-scoped
                    // runtime variable. It replaces any earlier value of that name in the same
                    // execution.
                    DB.Variables_CreateOrUpdateVariableDefinition(this.VariableName,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        execution.Execution_Id,
                        extractedValue,
                        promotable: false
                    );

                    this.LogInformation("Variable value set for ${0}.", this.VariableName);
                }
                else
                {
                    this.LogWarning("The value to be set from the file contents was empty, no variables were updated.");
                }
            }
        }
    }
}
