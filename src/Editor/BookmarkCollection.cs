using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RALRAREX.Common;

namespace RALRAREX.Editor
{
    /// <summary>
    /// The bookmarks of all files, shared by all windows and kept in a plain ';'-separated file
    /// (file path; shortcut; position; original position; name) under the user's data folder.
    /// The file is read again whenever its write time has changed since it was last read or
    /// written, so bookmarks set by another instance are seen. All members may be called from any
    /// thread.
    /// </summary>
    public class BookmarkCollection
    {
        private const string FILE_NAME = "Bookmarks.csv";

        private readonly List<Bookmark> _bookmarks = new List<Bookmark>();
        private readonly string _filePath;
        private DateTime _fileTime = DateTime.MinValue;

        public BookmarkCollection()
            : this(Path.Combine(AppContext.LocalUserDataPath, FILE_NAME))
        {
        }

        internal BookmarkCollection(string filePath)
        {
            _filePath = filePath;
            Load();
        }

        /// <summary>
        /// True when the bookmarks differ from the stored file.
        /// </summary>
        public bool HasModification { get; private set; }

        /// <summary>
        /// Reads the stored file if it changed since it was last read or written, dropping unsaved
        /// changes. A missing file counts as an empty list.
        /// </summary>
        /// <returns>true if the bookmarks were read again</returns>
        public bool Load()
        {
            lock (_bookmarks)
            {
                DateTime fileTime = File.Exists(_filePath) ? File.GetLastWriteTimeUtc(_filePath) : DateTime.MinValue;
                if (fileTime == _fileTime)
                {
                    return false;
                }
                _bookmarks.Clear();
                if (fileTime != DateTime.MinValue)
                {
                    using (var reader = new StreamReader(_filePath, Encoding.UTF8))
                    {
                        foreach (string[] record in CSVFormat.Parse(reader, ';'))
                        {
                            // Empty or broken records are skipped.
                            long position, originalPosition;
                            if (record.Length >= 5 && long.TryParse(record[2], out position) && long.TryParse(record[3], out originalPosition))
                            {
                                _bookmarks.Add(new Bookmark
                                {
                                    FilePath = record[0],
                                    Shortcut = record[1].Length > 0 ? record[1][0] : '\0',
                                    Position = position,
                                    OriginalPosition = originalPosition,
                                    Name = record[4]
                                });
                            }
                        }
                    }
                }
                _fileTime = fileTime;
                HasModification = false;
                return true;
            }
        }

        public void Save()
        {
            lock (_bookmarks)
            {
                var records = new List<string[]>();
                foreach (Bookmark b in _bookmarks)
                {
                    records.Add(new string[] { b.FilePath, b.Shortcut == '\0' ? null : b.Shortcut.ToString(), b.Position.ToString(), b.OriginalPosition.ToString(), b.Name });
                }
                using (var writer = new StreamWriter(_filePath, false, Encoding.UTF8))
                {
                    CSVFormat.Write(writer, records, ';');
                }
                _fileTime = File.GetLastWriteTimeUtc(_filePath);
                HasModification = false;
            }
        }

        /// <summary>
        /// A copy of all bookmarks.
        /// </summary>
        public List<Bookmark> List()
        {
            lock (_bookmarks)
            {
                return new List<Bookmark>(_bookmarks);
            }
        }

        /// <summary>
        /// The bookmarks of one file, sorted by position.
        /// </summary>
        internal List<Bookmark> List(string filePath)
        {
            lock (_bookmarks)
            {
                List<Bookmark> list = _bookmarks.FindAll(b => PathUtil.AreEqual(b.FilePath, filePath));
                list.Sort((a, b) => a.Position.CompareTo(b.Position));
                return list;
            }
        }

        public void Remove(Bookmark bookmark)
        {
            lock (_bookmarks)
            {
                if (_bookmarks.Remove(bookmark))
                {
                    HasModification = true;
                }
            }
        }

        /// <summary>
        /// Adds a bookmark. With toggle, an unnamed bookmark at the same place of the same file is
        /// removed instead; else a bookmark that had the same shortcut is replaced.
        /// </summary>
        /// <returns>The bookmark that had the same shortcut, or null</returns>
        public Bookmark Put(Bookmark bookmark, bool toggle)
        {
            lock (_bookmarks)
            {
                HasModification = true;
                if (toggle)
                {
                    int index = _bookmarks.FindIndex(b => b.Shortcut == '\0' && b.Position == bookmark.Position && PathUtil.AreEqual(b.FilePath, bookmark.FilePath));
                    if (index >= 0)
                    {
                        _bookmarks.RemoveAt(index);
                        return null;
                    }
                    _bookmarks.Add(bookmark);
                    return null;
                }
                Bookmark previous = GetByShortcut(bookmark.Shortcut);
                if (previous != null)
                {
                    _bookmarks.Remove(previous);
                }
                _bookmarks.Add(bookmark);
                return previous;
            }
        }

        public Bookmark GetByShortcut(char shortcut)
        {
            lock (_bookmarks)
            {
                return shortcut == '\0' ? null : _bookmarks.Find(b => b.Shortcut == shortcut);
            }
        }

        /// <summary>
        /// The file was closed without saving: its bookmarks go back to their saved positions.
        /// </summary>
        public void ResetFilePosition(string filePath)
        {
            lock (_bookmarks)
            {
                foreach (Bookmark b in _bookmarks)
                {
                    if (b.Position != b.OriginalPosition && PathUtil.AreEqual(b.FilePath, filePath))
                    {
                        b.Position = b.OriginalPosition;
                        HasModification = true;
                    }
                }
            }
        }

        /// <summary>
        /// The file was saved: the present positions become the saved ones.
        /// </summary>
        /// <returns>true if a bookmark changed</returns>
        public bool FixFilePosition(string filePath)
        {
            return FixFilePosition(filePath, filePath);
        }

        /// <summary>
        /// The file was saved under a new path: its bookmarks move to that path, and the present
        /// positions become the saved ones.
        /// </summary>
        /// <returns>true if a bookmark changed</returns>
        public bool FixFilePosition(string oldFilePath, string newFilePath)
        {
            bool changed = false;
            lock (_bookmarks)
            {
                foreach (Bookmark b in _bookmarks)
                {
                    if (PathUtil.AreEqual(b.FilePath, oldFilePath) && (b.Position != b.OriginalPosition || b.FilePath != newFilePath))
                    {
                        b.FilePath = newFilePath;
                        b.OriginalPosition = b.Position;
                        changed = true;
                    }
                }
                HasModification |= changed;
            }
            return changed;
        }

        /// <summary>
        /// Follows an edit: at position, stripLength bytes were removed and editLength bytes
        /// inserted. A bookmark at or after the removed bytes moves with the text; one inside them
        /// goes to the position of the edit.
        /// </summary>
        /// <returns>true if a bookmark moved</returns>
        public bool AdjustFilePosition(string filePath, long position, long stripLength, long editLength)
        {
            bool changed = false;
            lock (_bookmarks)
            {
                foreach (Bookmark b in _bookmarks)
                {
                    if (b.Position < position || !PathUtil.AreEqual(b.FilePath, filePath))
                    {
                        continue;
                    }
                    long newPosition = b.Position >= position + stripLength ? b.Position + editLength - stripLength : position;
                    if (newPosition != b.Position)
                    {
                        b.Position = newPosition;
                        changed = true;
                    }
                }
                HasModification |= changed;
            }
            return changed;
        }
    }
}
