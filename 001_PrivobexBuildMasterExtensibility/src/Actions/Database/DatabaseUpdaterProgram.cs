/*
 * Runs a console tool that applies change scripts packaged inside the assembly to a database
 * through a provider of type TProvider. GetActions maps the VIEW, VER, UPDATE, LIST and INFO
 * commands to private handlers, each returning an exit code. Handlers that touch the database
 * build a new provider from the conn argument. Scripts come from two deflate-compressed XML
 * resources that are read and parsed again on every call. Update checks initialization, opens a
 * connection, runs the change scripts not yet in the provider's history, then runs the additional
 * scripts, and closes the connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Privobex.BuildMaster.Extensibility.Providers.Database;
using Privobex.ConsoleUtilities;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    /// <summary>
    /// Provides default functionality for a console application that can update a database.
    /// </summary>
    /// <typeparam name="TProvider">The type of ChangeScriptProvider to target.</typeparam>
    public abstract class DatabaseUpdaterProgram<TProvider> : ConsoleApplicationBase where TProvider : DatabaseProviderBase, IChangeScriptProvider, new()
    {
        protected DatabaseUpdaterProgram()
        {
        }

        /// <summary>
        /// Supplied by the derived program: the connection string becomes the default of the conn
        /// argument, the creation time feeds the INFO output, and the version number goes into the
        /// header.
        /// </summary>
        protected abstract string GetConnectionString();
        protected abstract DateTime GetCreationTime();
        protected abstract string GetVersionNumber();

        /// <summary>
        /// Each call returns a new provider bound to the conn argument, so a caller that needs one
        /// connection across several steps keeps the instance it got.
        /// </summary>
        private TProvider GetProvider()
        {
            var provider = new TProvider();
            provider.ConnectionString = this.Args("conn").Value;

            return provider;
        }
        private int ViewHistory()
        {
            // {0:000} pads the script id to three digits, so id 7 prints as #007; only the first
            // character of the SuccessfullyExecuted text is shown.
            foreach (var script in this.GetProvider().GetChangeHistory())
                Console.WriteLine("#{0:000} {1} {2} {3}", script.ScriptId, script.SuccessfullyExecuted.ToString()[0], script.ExecutionDate, script.Name);

            return 0;
        }
        private int Versions()
        {
            var connection = this.GetProvider();
            // An uninitialized database is reported on stderr with exit code -1 before the
            // provider is asked for a version.
            if (!connection.IsDatabaseInitialized())
            {
                Console.Error.WriteLine("Could not show: database not initialized.");
                return -1;
            }

            Console.WriteLine("DB Version: {0}", connection.GetSchemaVersion());

            return 0;
        }

        private int Update()
        {
            int returnCode = 0;

            var connection = this.GetProvider();
            // Unless the init argument holds a yes-like value, an uninitialized database stops the
            // update with -1; otherwise this same provider instance is initialized and then used
            // below.
            if (!connection.IsDatabaseInitialized())
            {
                if (IsYesOrTrue(this.Args("init").Value))
                {
                    Console.WriteLine("Initializing database...");
                    connection.InitializeDatabase();
                    Console.WriteLine("Database initialized.");
                }
                else
                {
                    Console.Error.WriteLine("Could not update: database not initialized.");
                    return -1;
                }
            }

            connection.OpenConnection();

            try
            {
                Console.WriteLine("Executing change scripts...");

                // Ids already in the history are skipped, so a rerun only executes new scripts, in
                // resource order; with history ids 1 and 2 and packaged ids 1 to 4, only 3 and 4
                // run.
                var scriptsAlreadyRun = new HashSet<int>(connection.GetChangeHistory().Select(s => s.ScriptId));
                foreach (var script in this.GetChangeScripts().Where(s => !scriptsAlreadyRun.Contains(s.Id)))
                {
                    Console.WriteLine("  {0}...", script.Name);
                    var result = connection.ExecuteChangeScript(script.NumericReleaseNumber, script.Id, script.Name, script.Text);
                    // A failed change script ends the run at once with -2; the finally block still
                    // closes the connection, and the later change scripts and all additional
                    // scripts do not run.
                    if (result.Result != ExecutionResult.Results.Failed)
                        Console.WriteLine(result.Log);
                    else
                    {
                        Console.Error.WriteLine(result.Log);
                        return -2;
                    }
                }

                // Additional scripts are not checked against the history here, so each UPDATE that
                // gets this far runs all of them.
                if (this.GetAdditionalScripts().Any())
                {
                    Console.WriteLine();
                    Console.WriteLine("Executing additional scripts...");

                    foreach (var script in this.GetAdditionalScripts())
                    {
                        Console.WriteLine("  {0}...", script.Name);
                        // An exception from one additional script is printed and sets the exit
                        // code to -2, but the loop goes on with the remaining scripts.
                        try
                        {
                            connection.ExecuteQuery(script.Text);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(ex.Message);
                            returnCode = -2;
                        }
                    }
                }
            }
            finally
            {
                connection.CloseConnection();
            }

            return returnCode;
        }
        private int List()
        {
            Console.WriteLine("Change scripts:");
            foreach (var script in this.GetChangeScripts())
                Console.WriteLine("  " + script.Name);

            Console.WriteLine();
            Console.WriteLine("Additional scripts:");

            foreach (var script in this.GetAdditionalScripts())
                Console.WriteLine("  " + script.Name);

            return 0;
        }
        private int ShowPackageInfo()
        {
            Console.WriteLine("Application: {0}", Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product);
            Console.WriteLine("Package generated on: {0} (UTC)", this.GetCreationTime());
            Console.WriteLine("Database Provider:");
            // Created without a connection string and used only for its display text and type
            // name.
            var provider = new TProvider();
            Console.WriteLine("  " + provider.ToString());
            Console.WriteLine("  " + provider.GetType().FullName);

            return 0;
        }

        /// <summary>
        /// The conn argument defaults to GetConnectionString, with null turned into an empty
        /// string; LIST and INFO declare no arguments because they never open a database
        /// connection.
        /// </summary>
        protected sealed override ConsoleAction[] GetActions()
        {
            return new[]
            {
                new ConsoleAction("VIEW", "View the history of change scripts executed against the database.", this.ViewHistory, new[]
                {
                    new ConsoleArgument("conn", "Connection string for the database", this.GetConnectionString() ?? "", true),
                    new ConsoleArgument("init", "Initialize database on update if necessary", "no", false)
                }),
                new ConsoleAction("VER", "Show the current database version.", this.Versions, new[]
                {
                    new ConsoleArgument("conn", "Connection string for the database", this.GetConnectionString() ?? "", true),
                    new ConsoleArgument("init", "Initialize database on update if necessary", "no", false)
                }),
                new ConsoleAction("UPDATE", "Update the database to the latest version.", this.Update, new[]
                {
                    new ConsoleArgument("conn", "Connection string for the database", this.GetConnectionString() ?? "", true),
                    new ConsoleArgument("init", "Initialize database on update if necessary", "no", false)
                }),
                new ConsoleAction("LIST", "List the change scripts stored in this package.", this.List, new ConsoleArgument[0]),
                new ConsoleAction("INFO", "Show information about the database provider used by this package.", this.ShowPackageInfo, new ConsoleArgument[0])
            };
        }
        protected sealed override void WriteHeader()
        {
            Console.WriteLine("{0} {1}", Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title, this.GetVersionNumber());
        }
        /// <summary>
        /// Returns an empty set; arguments are declared per action in GetActions.
        /// </summary>
        protected sealed override ConsoleArgument[] GetArguments()
        {
            return new ConsoleArgument[]
            {
            };
        }
        /// <summary>
        /// Case-insensitive match on yes, true or y; any other value, including null, counts as no,
        /// which is also the init default.
        /// </summary>
        private static bool IsYesOrTrue(string value)
        {
            return string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "y", StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<PackagedChangeScript> GetChangeScripts()
        {
            XDocument doc;
            // The resource holds raw deflate data that decompresses to XML shaped as
            // Scripts/Script elements, with Id, Name and NumericReleaseNumber attributes and the
            // script text as element content.
            using (var stream = new DeflateStream(this.GetType().Assembly.GetManifestResourceStream("Privobex.BuildMaster.Data.DatabaseUpdater.changescripts.xml"), CompressionMode.Decompress))
            {
                doc = XDocument.Load(stream);
            }

            // The document is fully loaded before the stream is disposed, so enumerating the lazy
            // Select later does not read the closed stream. A missing Id or NumericReleaseNumber
            // attribute throws when the cast runs during enumeration, while a missing Name gives
            // null.
            return doc.Element("Scripts").Elements("Script").Select(
                e =>
                    new PackagedChangeScript
                    {
                        Id = (int)e.Attribute("Id"),
                        Name = (string)e.Attribute("Name"),
                        NumericReleaseNumber = (long)e.Attribute("NumericReleaseNumber"),
                        Text = e.Value
                    }
            );
        }
        private IEnumerable<Script> GetAdditionalScripts()
        {
            XDocument doc;
            using (var stream = new DeflateStream(this.GetType().Assembly.GetManifestResourceStream("Privobex.BuildMaster.Data.DatabaseUpdater.additionalscripts.xml"), CompressionMode.Decompress))
            {
                doc = XDocument.Load(stream);
            }

            // Only Name and Text are read; the Id and NumericReleaseNumber of these objects stay
            // at zero and are hidden behind the Script return type.
            return doc.Element("Scripts").Elements("Script").Select(
                e =>
                    new PackagedChangeScript
                    {
                        Name = (string)e.Attribute("Name"),
                        Text = e.Value
                    }
            );
        }

        /// <summary>
        /// Adds to a Script the history id and release number that ExecuteChangeScript requires.
        /// </summary>
        private sealed class PackagedChangeScript : Script
        {
            public int Id { get; set; }
            public long NumericReleaseNumber { get; set; }
        }
        private class Script
        {
            public string Name { get; set; }
            public string Text { get; set; }
        }
    }
}
