namespace RALRAREX.Editor
{
    /// <summary>
    /// A mark shown in the gutter of a line (e.g. a bookmark), listed by a
    /// <see cref="TextFileView.ILineMarkerProvider"/>.
    /// </summary>
    public class LineMarker
    {
        /// <param name="shortcut">The character shown; '\0' = unnamed</param>
        public LineMarker(char shortcut)
        {
            Shortcut = shortcut;
        }

        public char Shortcut { get; }
    }
}
