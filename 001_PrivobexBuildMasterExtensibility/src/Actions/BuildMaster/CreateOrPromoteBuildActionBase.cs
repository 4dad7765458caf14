/*
 * Holds the settings and helpers shared by actions that create or promote builds in other
 * applications. Subclasses implement Execute, use IsReleaseIncluded to filter releases, and can
 * pass the execution ids they start to WaitForExecutions, which polls them until they finish.
 * Variables are edited as Name=Value lines and stored in VariablesXml as a Variables element with
 * one Variable child per pair. SerializeVariablesToXml and DeserializeVariablesFromXml convert
 * between these two forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    public abstract class CreateOrPromoteBuildActionBase : ActionBase
    {
        internal CreateOrPromoteBuildActionBase()
        {
        }

        [Persistent]
        public bool FailIfExecutionFail { get; set; }
        /// <summary>
        /// A value above zero targets one application; the editor stores -1 when this option is not
        /// chosen, and the same holds for ApplicationGroupId.
        /// </summary>
        [Persistent]
        public int OtherApplicationId { get; set; }
        [Persistent]
        public int ApplicationGroupId { get; set; }
        /// <summary>
        /// Null or empty lets every release pass IsReleaseIncluded.
        /// </summary>
        [Persistent]
        public string ReleaseNumber { get; set; }
        [Persistent]
        public bool ForcePromotion { get; set; }
        [Persistent]
        public bool WaitUntilExecutionCompletes { get; set; }
        [Persistent]
        public string VariablesXml { get; set; }

        protected abstract override void Execute();

        /// <summary>Whether a release passes the release filter: all do when ReleaseNumber is not set.</summary>
        internal bool IsReleaseIncluded(string releaseNumber) => string.IsNullOrEmpty(this.ReleaseNumber) || string.Equals(this.ReleaseNumber, releaseNumber, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Polls each pending execution until all have succeeded or failed. A failure stops the
        /// whole wait at once with an error when FailIfExecutionFail is set; otherwise it is logged
        /// as a warning and dropped from the set.
        /// </summary>
        internal void WaitForExecutions(IEnumerable<int> executionIds)
        {
            var waitingFor = new SortedSet<int>(executionIds);
            bool firstTime = true;
            while (waitingFor.Count > 0)
            {
                var doneVerb = new HashSet<string>();
                foreach (var executionId in waitingFor.ToList())
                {
                    var exec = DB.Builds_GetExecution(executionId);
                    var verb = string.Format("{0} {1} build {2}", exec.Application_Name, exec.Release_Number, exec.Build_Number);
                    doneVerb.Add(verb);
                    if (exec.ExecutionStatus_Name == LegacyExecutionStatus.Failed)
                    {
                        if (this.FailIfExecutionFail)
                        {
                            this.LogError("Execution failed for {0}.", verb);
                            return;
                        }
                        this.LogWarning("Execution failed for {0}.", verb);
                        waitingFor.Remove(executionId);
                        // Resetting firstTime writes the debug message again after this pass, so
                        // it is logged on the first pass and after any pass where something
                        // finished, not on every poll.
                        firstTime = true;
                        continue;
                    }
                    if (exec.ExecutionStatus_Name == LegacyExecutionStatus.Succeeded)
                    {
                        this.LogInformation("Execution succeeded for {0}.", verb);
                        waitingFor.Remove(executionId);
                        firstTime = true;
                        continue;
                    }
                }
                if (firstTime)
                {
                    if (doneVerb.Count > 0)
                        this.LogDebug("Waiting for {0} to finish executing.", string.Join(", ", doneVerb));
                    firstTime = false;
                }
                if (doneVerb.Count == 0)
                    break;
                // Cancellation and timeout are checked before each sleep, and WaitOne wakes early
                // if the token is signalled, so a cancel does not wait out the full 5000 ms.
                this.ThrowIfCanceledOrTimeoutExpired();
                this.Context.CancellationToken.WaitHandle.WaitOne(5000);
            }
        }

        /// <summary>
        /// Lines are split on LF or CRLF and each line on its first '=' only, so "A=b=c" gives name
        /// "A" and value "b=c". Lines without '=' are skipped, and a repeated name keeps its last
        /// value. Returns null when no pair was found, so an empty box stores no XML.
        /// </summary>
        internal static string SerializeVariablesToXml(string variablesText)
        {
            var variables = new Dictionary<string, string>();
            foreach (var line in Regex.Split(variablesText.Trim(), @"\r?\n"))
            {
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                    continue;
                variables[parts[0]] = parts[1];
            }

            var doc = new XmlDocument();
            doc.LoadXml("<Variables />");

            foreach (var kv in variables)
            {
                var el = doc.CreateElement("Variable");
                doc.DocumentElement.AppendChild(el);
                el.SetAttribute("Name", kv.Key);
                el.SetAttribute("Value", kv.Value);
            }

            return (doc.DocumentElement.HasChildNodes) ? doc.OuterXml : null;
        }

        /// <summary>
        /// Reads each /Variables/Variable element's Name and Value attributes; a later duplicate
        /// name overwrites an earlier one.
        /// </summary>
        internal static Dictionary<string, string> DeserializeVariablesFromXmlToDict(string variablesXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(variablesXml.CoalesceStr("<Variables />"));

            var variables = new Dictionary<string, string>();
            foreach (XmlElement el in doc.SelectNodes("/Variables/Variable"))
            {
                variables[el.Attributes["Name"].Value] = el.Attributes["Value"].Value;
            }

            return variables;
        }

        /// <summary>
        /// Produces the Name=Value lines, one per line, that SerializeVariablesToXml parses, so the
        /// two round-trip through the editor.
        /// </summary>
        internal static string DeserializeVariablesFromXml(string variablesXml)
        {
            return string.Join(Environment.NewLine, DeserializeVariablesFromXmlToDict(variablesXml).Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
