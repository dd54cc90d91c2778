using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    internal partial class FormEditor
    {
        #region External tools

        /// <summary>
        /// Run an external tool on the active view after asking for the values of its parameters.
        /// </summary>
        private void ExecuteTool(ExternalToolConfiguration tool)
        {
            Dictionary<string, string> parameters = tool.ExtractParameters();
            if (parameters.Count > 0)
            {
                using (var form = new FormConfigParameters())
                {
                    form.Text = tool.Title;
                    form.Initialize(parameters);
                    if (form.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                }
            }
            string arguments = ExternalToolConfiguration.ReplaceParameters(tool.Arguments, parameters);
            string directory = ExternalToolConfiguration.ReplaceParameters(tool.StartDirectory, parameters);

            switch (tool.Mode)
            {
                case ExternalToolMode.StreamProcessor:
                    _activeView?.Post(TextFileView.CmdApplyExternalFilter(tool.ExecutablePath, arguments, directory));
                    break;
                case ExternalToolMode.InPlaceFileProcessor:
                    ExecuteInPlaceTool(tool, arguments, directory);
                    break;
                default:
                    // Without an executable the start directory itself is opened.
                    StartTool(string.IsNullOrWhiteSpace(tool.ExecutablePath) ? directory : tool.ExecutablePath, arguments, directory, true)?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// Save the active file, run the tool with the file path as last argument, wait for it and
        /// show the file as the tool left it.
        /// </summary>
        private void ExecuteInPlaceTool(ExternalToolConfiguration tool, string arguments, string directory)
        {
            TextFileView view = _activeView;
            if (view == null || view.TextFile == null)
            {
                return;
            }
            TextFile file = view.TextFile;
            if ((file.Modified || file.IsNewFile) && !SaveTextFile(false))
            {
                return;
            }
            string filePath = file.FilePath;
            Encoding encoding = file.Encoding;

            using (Process process = StartTool(tool.ExecutablePath, (arguments + " \"" + filePath + "\"").TrimStart(), directory, false))
            {
                ProcessActionAsync(tool.Title, monitor => process.WaitForExit());
            }

            // The other views of the file are closed first, so that closing the active one
            // releases the file, which is then read again.
            foreach (TextFileView other in new List<TextFileView>(_openViews))
            {
                if (other != view && other.TextFile == file)
                {
                    CloseView(other, false);
                }
            }
            if (CloseTextView(view, true))
            {
                OpenTextView(filePath, encoding, RawDataFile.OpenMode.ExistingFile, false, false);
            }
        }

        private static Process StartTool(string fileName, string arguments, string directory, bool useShellExecute)
        {
            var info = new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = useShellExecute };
            if (!string.IsNullOrWhiteSpace(directory))
            {
                info.WorkingDirectory = directory;
            }
            return Process.Start(info);
        }

        #endregion
    }
}
