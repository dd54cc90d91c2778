using System;
using System.Text;

namespace RALRAREX.Editor
{
    public partial class TextFileView
    {
        /// <summary>
        /// Inserts the content of the files of a file list (HDROP) at the caret.
        /// </summary>
        private void InsertHDROP(TextFile textFile, IntPtr hDrop)
        {
            textFile.InsertFileContent(_caretLineFilePosition + _caretLineBytePosition, ReadHDROP(hDrop));
        }

        /// <summary>
        /// Inserts the paths of a file list (HDROP) at the caret, one a line.
        /// </summary>
        private void InsertHDROPAsText(TextFile textFile, IntPtr hDrop)
        {
            string text = string.Join(textFile.GetProperty(PROP_NEW_LINE, Environment.NewLine), ReadHDROP(hDrop));
            textFile.Insert(_caretLineFilePosition + _caretLineBytePosition, textFile.Encoding.GetBytes(text));
        }

        /// <summary>
        /// The paths of a DROPFILES block (offset of the names, drop point, non-client flag,
        /// wide-names flag, then NUL-terminated names); the block is freed.
        /// </summary>
        private static string[] ReadHDROP(IntPtr hDrop)
        {
            byte[] data;
            using (var stream = new Common.GlobalMemoryStream(hDrop, true))
            {
                data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
            }
            int offset = BitConverter.ToInt32(data, 0);
            Encoding encoding = BitConverter.ToInt32(data, 16) != 0 ? Encoding.Unicode : Encoding.Default;
            return encoding.GetString(data, offset, data.Length - offset).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
