/*
 * Writes, overwrites or deletes files in the extensions directory from three parallel arrays,
 * where the name, content and last-write ticks at the same index describe one file. Every name is
 * resolved to a full path that must stay inside the extensions root. A null or empty content entry
 * means the file is deleted.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class UpdateExtensions : SoapAgentCommand
    {
        [Persistent]
        public string[] ExtensionNames { get; set; }
        [Persistent]
        public long[] ExtensionDateTicks { get; set; }
        [Persistent]
        public byte[][] ExtensionBytes { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            string extensionsPath = ExtensionsManager.ExtensionsPath;

            // Each array must be non-null and non-empty; an empty array also raises
            // ArgumentNullException.
            if (this.ExtensionNames == null || this.ExtensionNames.Length == 0)
                throw new ArgumentNullException("ExtensionNames");
            if (this.ExtensionBytes == null || this.ExtensionBytes.Length == 0)
                throw new ArgumentNullException("ExtensionBytes");
            if (this.ExtensionDateTicks == null || this.ExtensionDateTicks.Length == 0)
                throw new ArgumentNullException("ExtensionDateTicks");
            if (this.ExtensionNames.Length != this.ExtensionBytes.Length || this.ExtensionBytes.Length != this.ExtensionDateTicks.Length)
                throw new ArgumentException("ExtensionNames and ExtensionBytes and ExtensionDateTicks must be arrays of same length");
            if (string.IsNullOrEmpty(extensionsPath))
                throw new InvalidOperationException("ExtensionsPath has not been set");

            string extensionsRoot = Path.GetFullPath(extensionsPath);
            // The trailing separator makes the prefix test exact: with the root /srv/ext/, a file
            // under /srv/ext2/ fails the check, which it would pass against /srv/ext.
            if (!extensionsRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                extensionsRoot += Path.DirectorySeparatorChar;

            for (int i = 0; i < this.ExtensionNames.Length; i++)
            {
                string filePath = Path.GetFullPath(Path.Combine(extensionsRoot, this.ExtensionNames[i])); // because DirectoryEntryInfo.Name will be filename with extension
                // A name such as ../x.dll resolves outside the root and throws here; entries at
                // earlier indexes have already been written or deleted.
                if (!filePath.StartsWith(extensionsRoot, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Extension name " + this.ExtensionNames[i] + " does not refer to a file in the extensions directory.", "ExtensionNames");
                if (this.ExtensionBytes[i] == null || this.ExtensionBytes[i].Length == 0)
                {
                    // File.Delete does not throw when the file is already gone, so deleting a
                    // missing extension succeeds quietly.
                    File.Delete(filePath);
                }
                else
                {
                    File.WriteAllBytes(filePath, this.ExtensionBytes[i]);
                    // The ticks are applied as UTC; the 0 ticks that SoapAgent sends for deletions
                    // never reach this branch because their content is empty.
                    File.SetLastWriteTimeUtc(filePath, new DateTime(this.ExtensionDateTicks[i]));
                }
            }

            return null;
        }
    }
}
