using System.Collections.Generic;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
    internal partial class FormEditor
    {
        #region Bookmarks

        /// <summary>
        /// Show the bookmarks of a file as line markers in every open view of the file.
        /// </summary>
        private static void UpdateBookmarks(RawDataFile file)
        {
            List<Bookmark> bookmarks = _bookmarks.List(file.FilePath);
            var markers = new STuple<long, LineMarker>[bookmarks.Count];
            for (int i = 0; i < markers.Length; i++)
            {
                markers[i] = STuple.New(bookmarks[i].Position, new LineMarker(bookmarks[i].Shortcut));
            }
            var provider = new TextFileView.DefaultLineMarkerProvider(markers);
            foreach (TextFileView view in _openViews)
            {
                if (view.TextFile == file)
                {
                    view.LineMarkerProvider = provider;
                }
            }
        }

        /// <summary>
        /// Show the file of a bookmark (opening it if needed) and move the caret to the bookmark.
        /// </summary>
        private void NavigateToBookmark(Bookmark bookmark)
        {
            TextFileView view = OpenTextView(bookmark.FilePath, null, RawDataFile.OpenMode.ExistingFile, true, false);
            if (view != null)
            {
                view.Post(TextFileView.CmdMoveCaretToBookmark(bookmark));
            }
        }

        #endregion
    }
}
