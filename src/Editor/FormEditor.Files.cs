using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Win32;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
    internal partial class FormEditor
    {
        #region Files, recent files, encodings and change logs

        private const string REGKEY_RECENT_FILES = "RecentFiles";
        private const int MRU_FILES_LENGTH = 16;

        /// <summary>
        /// Encodings offered by File > Encoding, by web name; names unknown to the system are left out.
        /// </summary>
        private static readonly string[] MENU_ENCODINGS =
        {
            "utf-8", "utf-16", "utf-16BE", "utf-32", "us-ascii", "iso-8859-1", "iso-8859-15",
            "windows-1250", "windows-1251", "windows-1252", "shift_jis", "euc-jp", "gb2312", "big5", "euc-kr"
        };

        /// <summary>
        /// Returns the open file of that path, else opens it and registers it.
        /// </summary>
        /// <param name="encoding">Encoding of the file, or null to guess it</param>
        /// <param name="alreadyOpened">True if the file was already open</param>
        private static TextFile OpenTextFile(string filePath, Encoding encoding, RawDataFile.OpenMode openMode, out bool alreadyOpened)
        {
            alreadyOpened = _openFiles.TryGetValue(Path.GetFullPath(filePath), out TextFile textFile);
            if (!alreadyOpened)
            {
                textFile = new TextFile(filePath, encoding, openMode);
                _openFiles[textFile.FilePath] = textFile;
                textFile.OnRawDataFileModified += OnEvent_FileEdit_UpdateBookmarks;
            }
            return textFile;
        }

        /// <summary>
        /// Runs an action in the background while a progress window shows (closing it asks the action to
        /// stop); returns when the action is done and throws what it threw.
        /// </summary>
        private void ProcessActionAsync(string title, Action<IProgressMonitor> action)
        {
            using (FormProgressMonitor monitor = new FormProgressMonitor(this, title))
            {
                Enabled = false;
                try
                {
                    monitor.Show();
                    Task task = Task.Run(() => action(monitor));
                    do
                    {
                        Application.DoEvents();
                    }
                    while (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(20));
                    Application.DoEvents();
                    task.GetAwaiter().GetResult();
                }
                finally
                {
                    Enabled = true;
                    _activeView?.Focus();
                }
            }
        }

        /// <summary>
        /// The recent files list, as stored in the registry.
        /// </summary>
        private static MRUStringStore LoadMRUFiles()
        {
            MRUStringStore mruFiles = new MRUStringStore(MRU_FILES_LENGTH);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppContext.GetRegistryKey(REGKEY_RECENT_FILES), RegistryKeyPermissionCheck.ReadSubTree))
            {
                mruFiles.Reload(key);
            }
            return mruFiles;
        }

        private void StoreMRUFiles()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppContext.GetRegistryKey(REGKEY_RECENT_FILES), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                _mruFiles.Save(key);
            }
        }

        /// <summary>
        /// Adds the encodings to File > Encoding, after its separator.
        /// </summary>
        private void InitializeMenuFileEncoding()
        {
            foreach (string webName in MENU_ENCODINGS)
            {
                Encoding encoding;
                try
                {
                    encoding = Encoding.GetEncoding(webName);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                ToolStripMenuItem item = new ToolStripMenuItem(encoding.EncodingName);
                item.Tag = encoding.WebName;
                item.Click += OnEvent_FileEncoding;
                _miFileEncoding.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Checks the File > Encoding item of that encoding.
        /// </summary>
        private void MarkSelectedEncoding(string webName)
        {
            foreach (ToolStripItem item in _miFileEncoding.DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem && item.Tag is string tag)
                {
                    menuItem.Checked = string.Equals(tag, webName, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Writes the change logs of all open files to disk; files busy with an operation are skipped.
        /// </summary>
        private static void FlushAllChangeLogs()
        {
            foreach (TextFile textFile in _openFiles.Values)
            {
                if (Monitor.TryEnter(textFile))
                {
                    try
                    {
                        textFile.FlushLogFile();
                    }
                    finally
                    {
                        Monitor.Exit(textFile);
                    }
                }
            }
        }

        #endregion
    }
}
