/*
 * Pushes a set of extension files into ExtensionsManager.ExtensionsPath, where each entry is
 * either written and stamped with its time or deleted. Three parallel arrays describe entry i: its
 * name, its last-write time in ticks, and its contents. On the wire this becomes a count, then for
 * each entry its name, an Int64 tick value and a length-prefixed byte block. Execute checks all
 * three arrays and the path before touching any file.
 */
using System;
using System.IO;
using Privobex.BuildMaster.Extensibility;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.UpdateExtensions)]
    internal sealed class UpdateExtensions : TcpAgentCommand
    {
        public UpdateExtensions()
        {
        }
        public string[] ExtensionNames { get; set; }
        public long[] ExtensionDateTicks { get; set; }
        public byte[][] ExtensionBytes { get; set; }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            var extensionsPath = ExtensionsManager.ExtensionsPath;

            // Each array must be non-null and non-empty; an empty array also raises
            // ArgumentNullException.
            if (this.ExtensionNames == null || this.ExtensionNames.Length == 0)
                throw new ArgumentNullException("ExtensionNames");
            if (this.ExtensionBytes == null || this.ExtensionBytes.Length == 0)
                throw new ArgumentNullException("ExtensionBytes");
            if (this.ExtensionDateTicks == null || this.ExtensionDateTicks.Length == 0)
                throw new ArgumentNullException("ExtensionDateTicks");

            // The arrays are parallel, so they must have the same length; for example, 3 names
            // with 2 byte arrays are rejected.
            if (this.ExtensionNames.Length != this.ExtensionBytes.Length || this.ExtensionBytes.Length != this.ExtensionDateTicks.Length)
                throw new ArgumentException("ExtensionNames and ExtensionBytes and ExtensionDateTicks must be arrays of same length");
            if (string.IsNullOrEmpty(extensionsPath))
                throw new InvalidOperationException("ExtensionsPath has not been set");

            for (int i = 0; i < this.ExtensionNames.Length; i++)
            {
                string fileName = Path.Combine(extensionsPath, this.ExtensionNames[i]);
                // A null or zero-length payload means delete; File.Delete does not throw if the
                // file is already gone.
                if (this.ExtensionBytes[i] == null || this.ExtensionBytes[i].Length == 0)
                {
                    File.Delete(fileName);
                }
                else
                {
                    File.WriteAllBytes(fileName, this.ExtensionBytes[i]);
                    // The time is set after writing, because WriteAllBytes itself updates the
                    // write time.
                    File.SetLastWriteTimeUtc(fileName, new DateTime(this.ExtensionDateTicks[i]));
                }
            }
        }
        protected override void Serialize(BinaryWriter writer)
        {
            SlimBinaryFormatter.WriteLength(writer.BaseStream, ExtensionNames.Length);
            for (int i = 0; i < this.ExtensionNames.Length; i++)
            {
                writer.Write(this.ExtensionNames[i]);
                writer.Write(this.ExtensionDateTicks[i]);
                // Every ExtensionBytes entry must be non-null here, so a deletion is sent as a
                // zero-length array; it arrives as an empty array, which Execute treats as a
                // delete.
                SlimBinaryFormatter.WriteLength(writer.BaseStream, this.ExtensionBytes[i].Length);
                writer.Write(this.ExtensionBytes[i]);
            }
        }
        protected override void Deserialize(BinaryReader reader)
        {
            // This single count sizes all three arrays, so they stay parallel.
            int count = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            this.ExtensionNames = new string[count];
            this.ExtensionDateTicks = new long[count];
            this.ExtensionBytes = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                this.ExtensionNames[i] = reader.ReadString();
                this.ExtensionDateTicks[i] = reader.ReadInt64();
                int length = SlimBinaryFormatter.ReadLength(reader.BaseStream);
                this.ExtensionBytes[i] = reader.ReadBytes(length);
            }
        }
    }
}
