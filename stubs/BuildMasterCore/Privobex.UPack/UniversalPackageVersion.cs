// Replacement of the universal package library's version type (an outside library): semantic versions Major.Minor.Patch[-Prerelease][+Build].
using System.Text.RegularExpressions;

namespace Privobex.UPack
{
    public sealed partial class UniversalPackageVersion
    {
        /// <summary>
        /// Parses and prints Major.Minor.Patch versions, with an optional prerelease after a dash
        /// and build after a plus; text that doesn't match, null included, raises FormatException.
        /// </summary>
        private static readonly Regex Pattern = new(@"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.-]+))?(?:\+([0-9A-Za-z.-]+))?$");

        public UniversalPackageVersion(int major, int minor, int patch, string prerelease = null, string build = null)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.Prerelease = prerelease;
            this.Build = build;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string Prerelease { get; }
        public string Build { get; }

        public static UniversalPackageVersion Parse(string s)
        {
            var m = Pattern.Match(s ?? string.Empty);
            if (!m.Success)
                throw new FormatException("Invalid universal package version: " + s);
            return new UniversalPackageVersion(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
                m.Groups[4].Success ? m.Groups[4].Value : null, m.Groups[5].Success ? m.Groups[5].Value : null);
        }

        public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease != null ? "-" + this.Prerelease : "") + (this.Build != null ? "+" + this.Build : "");
    }
}
