/*
 * Carries the settings for one artifact deployment and checks the name once, at construction.
 */
using System;
using System.IO;
using static Privobex.Util;

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    internal sealed class DeployArtifactOptions
    {
        public DeployArtifactOptions(string artifactName)
        {
            // A whitespace-only name is also reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(artifactName))
                throw new ArgumentNullException(nameof(artifactName));

            if (artifactName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Artifact name must not contain invalid path characters: " + new string(Path.GetInvalidFileNameChars()));

            this.ArtifactName = artifactName;
            // Clearing stays on unless a caller turns it off.
            this.ClearTargetDirectory = true;
        }

        /// <summary>
        /// Fixed after construction, so the validated name cannot be replaced.
        /// </summary>
        public string ArtifactName { get; private set; }
        public bool UseFurthestBuildForReferencedDeployable { get; set; }
        public bool DeployAsZipFile { get; set; }
        public bool ClearTargetDirectory { get; set; }
        public bool LogIndividualFiles { get; set; }
    }
}
