namespace App.Text
{
    /// <summary>
    /// Members of this hidden-string holder that the code calls and its other files do not hold.
    /// The text block is not decoded: the readers return their own name (nameof).
    /// </summary>
    internal partial class StringTable
    {
        /// <summary>One slot per entry; the highest index read is 0x331 (817).</summary>
        internal static readonly string[] Entries = new string[818];

        private static string afq(int id, int offset, int length) => nameof(afq);

        private static string ReadEntry(int id, int offset, int length) => nameof(ReadEntry);
    }
}
