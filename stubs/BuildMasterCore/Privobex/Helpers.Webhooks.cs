// Plain stand-in of the host's helper library (Privobex): byte comparison and hex strings. Not the real server.
namespace Privobex
{
    public static partial class AH
    {
        /// <summary>Whether both arrays hold the same bytes (both null is equal).</summary>
        public static bool Equals(byte[] a, byte[] b) => a == null ? b == null : b != null && a.SequenceEqual(b);
    }

    /// <summary>Bytes written as hex digits, two per byte.</summary>
    public readonly partial struct HexString
    {
        private readonly byte[] bytes;
        private HexString(byte[] bytes) => this.bytes = bytes;

        public static HexString Parse(string s)
        {
            if (s == null || s.Length % 2 != 0)
                throw new FormatException("A hex string has an even number of digits.");
            return new HexString(Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray());
        }

        public byte[] ToByteArray() => (byte[])this.bytes.Clone();
    }
}
