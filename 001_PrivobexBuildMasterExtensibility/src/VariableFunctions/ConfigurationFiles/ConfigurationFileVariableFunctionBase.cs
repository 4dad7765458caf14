/*
 * Holds the configuration file lookups shared by the configuration file scalar functions. The
 * first lookup picks a file of the context application by name or path, preferring the context
 * deployable. The second lookup reads which version of a file a given release uses.
 */
using System;
using System.Linq;
using Privobex.Extensibility.VariableFunctions;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.ConfigurationFiles
{
    public abstract class ConfigurationFileVariableFunctionBase : ScalarVariableFunction
    {
        /// <summary>
        /// The internal constructor means only types in this assembly can derive from this class.
        /// </summary>
        internal ConfigurationFileVariableFunctionBase()
        {
        }

        protected Tables.ConfigurationFiles_Extended TryFindConfigurationFile(IBuildMasterContext context, string configurationFileName, string releaseNumber)
        {
            var applicationId = context.ApplicationId;
            if (applicationId == null)
                return null;

            var configurationFiles = DB.ConfigurationFiles_GetConfigurationFiles(applicationId).ConfigurationFiles_Extended;

            // With no name given, the context deployable must own exactly one configuration file.
            // Take(2) is enough to tell one file from several; zero or two or more files return
            // null.
            if (string.IsNullOrEmpty(configurationFileName))
            {
                var deployableFiles = configurationFiles.Where(c => c.Deployable_Id == context.DeployableId).Take(2).ToList();
                if (deployableFiles.Count != 1)
                    return null;

                configurationFileName = deployableFiles.First().ConfigurationFile_Name;
            }

            // A candidate matches when its name or its path equals the given text, ignoring case.
            // Candidates are ranked first by whether they belong to the context deployable, then a
            // name match over a path match. For example, a name match on another deployable loses
            // to a path match on the context deployable. OrderBy is stable, so tied candidates
            // keep their database order.
            var scoredFiles =
                from @file in configurationFiles
                let matchesDeployable = @file.Deployable_Id == context.DeployableId
                let matchesName = string.Equals(@file.ConfigurationFile_Name, configurationFileName, StringComparison.OrdinalIgnoreCase)
                let matchesPath = string.Equals(@file.FilePath_Text, configurationFileName, StringComparison.OrdinalIgnoreCase)
                where matchesName || matchesPath
                orderby matchesDeployable descending, matchesName descending, matchesPath descending
                select @file;

            return scoredFiles.FirstOrDefault();
        }

        /// <summary>
        /// Returns the version the release lists for this file, or null when the release's file
        /// list does not contain it.
        /// </summary>
        protected int? GetConfigurationFileVersionForDeployment(Tables.ConfigurationFiles_Extended configFile, string releaseNumber)
        {
            return DB.Releases_GetRelease(configFile.Application_Id, releaseNumber)
                .ReleaseConfigurationFiles
                .Where(f => f.ConfigurationFile_Id == configFile.ConfigurationFile_Id)
                .Select(f => (int?)f.Version_Number)
                .FirstOrDefault();
        }
    }
}
