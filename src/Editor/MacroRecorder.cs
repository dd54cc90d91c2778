using System.IO;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Writes the commands run during a macro capture. The newest command is kept back in
    /// <see cref="RecentCommand"/> so the next one can merge with it.
    /// </summary>
    internal class MacroRecorder
    {
        public MacroRecorder(TextWriter writer)
        {
            Writer = writer;
        }

        /// <summary>The macro file being written.</summary>
        public TextWriter Writer { get; }

        /// <summary>The command kept back for merging; written by the next command or by <see cref="Close"/>.</summary>
        public TextFileView.Command RecentCommand { get; set; }

        /// <summary>The search pattern last recorded, so setting the same search again adds nothing.</summary>
        public TextFileView.CommandSetSearchPattern LastSearchPattern { get; set; }

        /// <summary>The replace pattern last recorded.</summary>
        public string LastReplacePattern { get; set; }

        /// <summary>Writes the pending command and closes the writer.</summary>
        public void Close()
        {
            lock (this)
            {
                if (RecentCommand != null)
                {
                    RecentCommand.Write(Writer);
                    RecentCommand = null;
                }
                Writer.Close();
            }
        }
    }
}
