using System;

namespace RALRAREX.Editor
{
    public partial class TextFileView
    {
        #region Change log: undo, redo, replay

        /// <summary>
        /// Set once the user has toggled File > Log changes for this view.
        /// </summary>
        public bool IsLoggingAware { get; set; }

        public bool CanUndo()
        {
            TextFile textFile = _textFile;
            return textFile != null && textFile.CanUndo;
        }

        public bool CanRedo()
        {
            TextFile textFile = _textFile;
            return textFile != null && textFile.CanRedo;
        }

        /// <summary>
        /// Takes back the last logged edit and puts the caret there.
        /// </summary>
        public bool Undo()
        {
            return StepChangeLog(textFile => textFile.Undo());
        }

        /// <summary>
        /// Applies the next logged edit and puts the caret behind it.
        /// </summary>
        public bool Redo()
        {
            return StepChangeLog(textFile => textFile.Redo());
        }

        /// <summary>
        /// Applies all logged edits that are not in the file (left from an earlier session).
        /// </summary>
        public bool ReplayLogFile()
        {
            return StepChangeLog(textFile =>
            {
                bool done = false;
                while (textFile.Redo())
                {
                    done = true;
                }
                return done;
            });
        }

        private bool StepChangeLog(Func<TextFile, bool> step)
        {
            TextFile textFile = _textFile;
            if (textFile == null) return false;
            long position = -1;
            RawDataFileModifiedHandler onEdit = (file, p, stripLength, editLength) => position = p + editLength;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    textFile.OnRawDataFileModified += onEdit;
                    try
                    {
                        if (!step(textFile)) return false;
                    }
                    finally
                    {
                        textFile.OnRawDataFileModified -= onEdit;
                    }
                    _caretLineFilePosition = Math.Max(_textFileStartPosition, Math.Min(position, _textFileEndPosition));
                    _caretLineBytePosition = 0;
                    _caretLineColumnDesiredPosition = 0;
                    _caretAtSearchMatch = false;
                    ResetCaretLineModel();
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
                }
            }
            return true;
        }

        #endregion
    }
}
