namespace RALRAREX.Editor
{
    /// <summary>
    /// The caret position shown in the status bar: line, column, character and byte position.
    /// </summary>
    public class TextFilePosition
    {
        /// <summary>An unknown position.</summary>
        public TextFilePosition()
            : this(0, ushort.MaxValue, 0, -1, -1)
        {
        }

        public TextFilePosition(long line, ushort column, ushort startColumn, int character, long position)
        {
            Line = line;
            Column = column;
            StartColumn = startColumn;
            Character = character;
            Position = position;
        }

        /// <summary>1-based logical line number; 0 = unknown.</summary>
        public long Line { get; }

        /// <summary>0-based display column in the logical line; ushort.MaxValue = unknown.</summary>
        public ushort Column { get; }

        /// <summary>Column where the shown (wrapped) segment of the line starts.</summary>
        public ushort StartColumn { get; }

        /// <summary>Code of the character at the caret; negative = none.</summary>
        public int Character { get; }

        /// <summary>Byte position in the file; negative = unknown.</summary>
        public long Position { get; }
    }
}
