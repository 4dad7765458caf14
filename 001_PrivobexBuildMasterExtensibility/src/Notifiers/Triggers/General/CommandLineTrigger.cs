/*
 * Runs a configured program on the server when one of the chosen events occurs and turns its
 * outcome into success or failure. Events maps the stored event codes to event types, and
 * EventOccured calls RunProgram and throws InvalidOperationException when it reports failure.
 * RunProgram starts the process with both output streams redirected and reads them on worker
 * threads. It checks every 50 ms against Timeout in seconds and throws TimeoutException once that
 * is reached. Failure means an empty or missing path, an error line when FailOnStandardError is
 * set, or an exit code that SuccessExitCode rejects.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.PromotionRequirements;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web;
using Events = Privobex.BuildMaster.Events;
using System.Diagnostics;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.General
{
    [NotifierProperties("Execute Command Line", "Execute an arbitrary command-line action on the BuildMaster server when an event occurs.")]
    [CustomEditor(typeof(CommandLineTriggerEditor))]
    public sealed class CommandLineTrigger : NotifierBase, ITrigger
    {
        /// <summary>
        /// Codes of the events that fire this trigger, turned into event types by Events. Null or
        /// empty means no event is subscribed.
        /// </summary>
        [Persistent]
        public string[] EventCodes { get; set; }

        /// <summary>
        /// Gets or sets the executable path.
        /// </summary>
        [Persistent]
        public string ExePath { get; set; }

        /// <summary>
        /// Gets or sets the arguments.
        /// </summary>
        [Persistent]
        public string Arguments { get; set; }

        /// <summary>
        /// Gets or sets the exit code success flag.
        /// </summary>
        [Persistent]
        public CommandLineSuccessExitCode SuccessExitCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the program fails on Standard error.
        /// </summary>
        [Persistent]
        public bool FailOnStandardError { get; set; }

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        [Persistent]
        public int Timeout { get; set; }

        public override Events.EventType[] Events
        {
            get 
            {
                string[] codes = this.EventCodes;

                // An empty array leaves the trigger subscribed to nothing.
                if (codes == null || codes.Length == 0)
                    return new Events.EventType[0];

                Events.EventType[] events = new Events.EventType[codes.Length];
                for (int i = 0; i < codes.Length; i++)
                    events[i] = Privobex.BuildMaster.Events.EventTypes.FromCode(codes[i]);

                return events;
            }
        }
        /// <summary>
        /// The context is not read, so every subscribed event runs the same command.
        /// </summary>
        public override sealed void EventOccured(NotificationContext context)
        {
            if (!this.RunProgram())
            {
                // A false result becomes this exception naming the executable. A timeout reaches
                // the caller as TimeoutException instead.
                throw new InvalidOperationException("The command-line trigger (" + this.ExePath + ") returned an error.");
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("Run program '{0}'", this.ExePath);

            if (!string.IsNullOrEmpty(this.Arguments))
                builder.AppendFormat(" with arguments '{0}'", this.Arguments);

            if (this.EventCodes != null && this.EventCodes.Length != 0)
            {
                builder.Append(" when any of the following events occur: ");

                // Goes through Events rather than EventCodes so each code is shown by its
                // description.
                foreach (var e in this.Events)
                {
                    builder.Append(e.EventDescription);
                    builder.Append(", ");
                }
                
                builder.Length -= 2; // strip off last comma
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs the program.
        /// </summary>
        /// <returns>True if the program did not return an error.</returns>
        private bool RunProgram()
        {
            // A missing path or file is returned as false rather than thrown, so EventOccured
            // reports it with its own message.
            if (string.IsNullOrEmpty(this.ExePath))
            {
                return false;
            }

            if (!File.Exists(this.ExePath))
            {
                return false;
            }

            Process process = null;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = this.ExePath;
            startInfo.Arguments = this.Arguments ?? string.Empty;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            // Redirecting standard output and error requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;

            process = System.Diagnostics.Process.Start(startInfo);

            // The timeout is measured in UTC from just after the process starts.
            DateTime startTime = DateTime.UtcNow;
            bool standardError = false;

            // Both streams are drained on separate threads so the program cannot block on a full
            // pipe while the timeout is measured here; with FailOnStandardError the first
            // non-empty error line ends the wait early.
            Thread output = new Thread(delegate()
                {
                    process.StandardOutput.ReadToEnd();
                });
            output.IsBackground = true;
            output.Start();

            Thread t = new Thread(delegate()
                {
                    string line;
                    while ((line = process.StandardError.ReadLine()) != null)
                    {
                        // Empty lines do not count as errors. Without FailOnStandardError, every
                        // line is read and discarded.
                        if (this.FailOnStandardError && !string.IsNullOrEmpty(line))
                        {
                            standardError = true;
                            return;
                        }
                    }

                    // Reached only once the error stream closes. It then waits for exit so
                    // ExitCode can be read below.
                    process.WaitForExit();
                });

            t.Start();

            // Only the error-reading thread is watched. For example, with Timeout 30 the wait ends
            // after about 30 s, checked in 50 ms steps. A Timeout of 0 or less fires on the first
            // check.
            while (t.IsAlive)
            {
                Thread.Sleep(50);
                if (DateTime.UtcNow.Subtract(startTime).TotalSeconds >= this.Timeout)
                {
                    t.Abort();
                    process.Kill();

                    throw new TimeoutException("The program has timed out.");
                }
            }

            // The reader returned on an error line, so the process may still be running. Kill
            // throws InvalidOperationException if the process has already exited, and that is
            // ignored.
            if (standardError)
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }

                return false;
            }

            // Example: exit code -1 passes Negative and NonZero, but fails Zero, Positive and
            // NonNegative.
            switch (this.SuccessExitCode)
            {
                case CommandLineSuccessExitCode.Zero:
                    return process.ExitCode == 0;
                case CommandLineSuccessExitCode.Positive:
                    return process.ExitCode > 0;
                case CommandLineSuccessExitCode.Negative:
                    return process.ExitCode < 0;
                case CommandLineSuccessExitCode.NonZero:
                    return process.ExitCode != 0;
                case CommandLineSuccessExitCode.NonNegative:
                    return process.ExitCode >= 0;
                case CommandLineSuccessExitCode.Ignore:
                    return true;
            }

            // A value outside the listed cases counts as failure.
            return false;
        }
    }
}
