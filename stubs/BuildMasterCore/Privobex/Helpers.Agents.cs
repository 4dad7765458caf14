// Plain stand-in of the host's helper library (Privobex): the helpers the agents use. Not the real server.
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Privobex
{
    public static partial class AH
    {
        /// <summary>Extracts a zip archive into the directory, replacing files that are there.</summary>
        public static void ExtractZip(Stream zipStream, string targetDirectory)
        {
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);
            foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith("/")))
            {
                var path = Path.Combine(targetDirectory, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
            }
        }

        public static SwitchBuilder<TValue, TResult> Switch<TValue, TResult>(TValue value) => new(value);

        /// <summary>Value-matching expression: Case(v, r) ... Default(r) End().</summary>
        public sealed partial class SwitchBuilder<TValue, TResult>
        {
            private readonly TValue value;
            private bool matched;
            private TResult result;

            internal SwitchBuilder(TValue value) => this.value = value;

            public SwitchBuilder<TValue, TResult> Case(TValue caseValue, TResult caseResult)
            {
                if (!this.matched && EqualityComparer<TValue>.Default.Equals(this.value, caseValue))
                {
                    this.matched = true;
                    this.result = caseResult;
                }
                return this;
            }
            public SwitchBuilder<TValue, TResult> Default(TResult defaultResult)
            {
                if (!this.matched)
                {
                    this.matched = true;
                    this.result = defaultResult;
                }
                return this;
            }
            public TResult End() => this.result;
        }
    }

    public static partial class AhReflection
    {
        public static T GetCustomAttribute<T>(Type type) where T : Attribute => (T)Attribute.GetCustomAttribute(type, typeof(T));
    }

    public static partial class PrivobexLib
    {
        public static readonly Task NullTask = Task.FromResult<object>(null);
    }
}

namespace Privobex
{
    public static partial class Util
    {
        public static T GetCustomAttribute<T>(this PropertyInfo property) where T : Attribute => (T)Attribute.GetCustomAttribute(property, typeof(T));

        /// <summary>The type and its base types, most derived first.</summary>
        public static IEnumerable<Type> GetBaseTypes(this Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                yield return t;
        }
    }
}
