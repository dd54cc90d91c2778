using System.Text;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Column and letter arithmetic on decoded lines. A column is one UTF-16 code unit; a tab
    /// advances to the next multiple of the tab width; a line break or other control character
    /// takes one column.
    /// </summary>
    public static class TextUtils
    {
        /// <summary>True when the text ends with a line break.</summary>
        public static bool IsClosedLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            char c = text[text.Length - 1];
            return c == '\n' || c == '\r';
        }

        /// <summary>The column after the character c, which starts at column.</summary>
        public static int NextColumn(char c, int column, ushort tabWidth)
        {
            return c == '\t' ? column + tabWidth - column % tabWidth : column + 1;
        }

        /// <summary>
        /// Advances column over text, stopping before a line break or before the first
        /// character that would pass limitColumn.
        /// </summary>
        public static void AdvanceToColumnPosition(ushort limitColumn, string text, ushort tabWidth, ref int column)
        {
            foreach (char c in text)
            {
                if (c == '\r' || c == '\n')
                    break;
                int next = NextColumn(c, column, tabWidth);
                if (next > limitColumn)
                    break;
                column = next;
            }
        }

        /// <summary>
        /// Moves a position in text by a number of letters (negative = backwards), updating the
        /// byte, character and column positions. Without considerControl a CR LF pair counts as
        /// one letter; a surrogate pair is always one letter.
        /// </summary>
        /// <returns>The letters not consumed because the text ended (negative when backwards).</returns>
        public static int SeekRelativeLetterPosition(int letters, string text, Encoding encoding, ushort tabWidth, bool considerControl,
            ref int bytePosition, ref int charPosition, ref int columnPosition)
        {
            while (letters > 0 && charPosition < text.Length)
            {
                int n = LetterLength(text, charPosition, considerControl);
                for (int i = 0; i < n; i++)
                    columnPosition = NextColumn(text[charPosition + i], columnPosition, tabWidth);
                bytePosition += encoding.GetByteCount(text.ToCharArray(charPosition, n));
                charPosition += n;
                letters--;
            }
            if (letters < 0 && charPosition > 0)
            {
                int baseColumn = BaseColumn(text, charPosition, tabWidth, columnPosition);
                while (letters < 0 && charPosition > 0)
                {
                    int n = 1;
                    if (charPosition >= 2 && ((char.IsLowSurrogate(text[charPosition - 1]) && char.IsHighSurrogate(text[charPosition - 2]))
                            || (!considerControl && text[charPosition - 1] == '\n' && text[charPosition - 2] == '\r')))
                        n = 2;
                    charPosition -= n;
                    bytePosition -= encoding.GetByteCount(text.ToCharArray(charPosition, n));
                    letters++;
                }
                columnPosition = baseColumn;
                for (int i = 0; i < charPosition; i++)
                    columnPosition = NextColumn(text[i], columnPosition, tabWidth);
            }
            return letters;
        }

        private static int LetterLength(string text, int i, bool considerControl)
        {
            if (i + 1 < text.Length && ((char.IsHighSurrogate(text[i]) && char.IsLowSurrogate(text[i + 1]))
                    || (!considerControl && text[i] == '\r' && text[i + 1] == '\n')))
                return 2;
            return 1;
        }

        /// <summary>The column text starts at, given the column reached at charPosition.</summary>
        private static int BaseColumn(string text, int charPosition, ushort tabWidth, int column)
        {
            for (int b = column - charPosition; b >= 0 && b >= column - charPosition * tabWidth; b--)
            {
                int c = b;
                for (int i = 0; i < charPosition; i++)
                    c = NextColumn(text[i], c, tabWidth);
                if (c == column)
                    return b;
            }
            return 0;
        }
    }
}
