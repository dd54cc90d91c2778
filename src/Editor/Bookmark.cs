namespace RALRAREX.Editor
{
    /// <summary>
    /// A named place in a file. Position follows the edits of the open file; OriginalPosition is the
    /// same place in the file as saved on disk.
    /// </summary>
    public class Bookmark
    {
        public string FilePath;
        public long Position;
        public long OriginalPosition;

        /// <summary>
        /// The key character that jumps to the bookmark, '\0' for an unnamed bookmark.
        /// </summary>
        public char Shortcut;

        public string Name;
    }
}
