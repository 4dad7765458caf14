/*
 * Holds the result of a plan import: the script rendered to text and a read-only copy of the
 * messages logged while importing. The constructor renders the statement block once, so readers
 * afterwards see only strings and messages.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;


namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter
{
    public sealed class ImportedPlan
    {
        /// <summary>
        /// Minimal message that keeps only a level and text; category, context data and details
        /// always come back null.
        /// </summary>
        internal sealed class LogMessage : IMessage
        {
            public LogMessage(MessageLevel level, string message)
            {
                this.Level = level;
                this.Message = message;
            }

            public MessageLevel Level { get; private set; }
            public string Message { get; private set; }

            public string Category { get { return null; } }
            public object ContextData { get { return null; } }
            public string Details { get { return null; } }
        }

        internal ImportedPlan(ScopedStatementBlock script, IEnumerable<IMessage> logMessages)
        {
            // A null block leaves Script null rather than empty.
            if (script != null)
            {
                var sw = new StringWriter();
                script.Write(new ScriptWriter(sw));
                this.Script = sw.ToString();
            }

            // ToArray copies the sequence, so anything added to the source list afterwards does
            // not reach Log.
            this.Log = Array.AsReadOnly(logMessages.ToArray());
        }

        public string Script { get; private set; }
        public ReadOnlyCollection<IMessage> Log { get; private set; }
    }
}
