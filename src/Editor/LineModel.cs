namespace RALRAREX.Editor
{
    /// <summary>
    /// One decoded line (or wrapped segment of a line) of a text file, as cached by the view.
    /// </summary>
    public class LineModel
    {
        public LineModel(string text, int textLength, long lineNumber, ushort startColumn)
        {
            Text = text;
            TextLength = textLength;
            LineNumber = lineNumber;
            StartColumn = startColumn;
        }

        /// <summary>The decoded text, line break included.</summary>
        public string Text { get; }

        /// <summary>Length in file bytes.</summary>
        public int TextLength { get; }

        /// <summary>1-based logical line number (wrapped segments share it); 0 = unknown.</summary>
        public long LineNumber { get; set; }

        /// <summary>Display column of Text[0] in its logical line; ushort.MaxValue = unknown.</summary>
        public ushort StartColumn { get; set; }

        /// <summary>Estimated memory used by the model, in bytes.</summary>
        internal int MemorySize => 48 + 2 * Text.Length;
    }
}
