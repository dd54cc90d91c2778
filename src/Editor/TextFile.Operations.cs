using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RALRAREX.Common;

namespace RALRAREX.Editor
{
    public partial class TextFile
    {
        /// <summary>
        /// Inserts each line of the stream at the column of successive lines, from the line that
        /// starts at linePosition: short lines are padded with spaces, missing lines are added.
        /// A null encoding means the stream is in the file's encoding.
        /// </summary>
        public void InsertColumn(long linePosition, int column, ushort tabWidth, Stream stream, Encoding encoding, bool truncateOnZero, IProgressMonitor monitor)
        {
            string lineBreak = Environment.NewLine;
            long position = linePosition;
            long lineEnd;
            string text, found;
            using (var reader = new StreamReader(stream, encoding ?? Encoding, false, 4096, true))
            {
                for (bool first = true; (text = reader.ReadLine()) != null; first = false)
                {
                    int zero = truncateOnZero ? text.IndexOf('\0') : -1;
                    if (zero >= 0)
                        text = text.Substring(0, zero);
                    if (!first)
                    {
                        // To the start of the next line, which is added at the end of the file.
                        ReadLineText(position, out lineEnd, out found);
                        if (found.Length == 0)
                            Insert(lineEnd, Encoding.GetBytes(found = lineBreak));
                        position = lineEnd + Encoding.GetByteCount(lineBreak = found);
                    }
                    string line = ReadLineText(position, out lineEnd, out found);
                    if (found.Length > 0)
                        lineBreak = found;
                    int reached;
                    int index = SeekColumn(line, column, tabWidth, out reached);
                    long insertPosition = position + Encoding.GetByteCount(line.Substring(0, index));
                    byte[] data = Encoding.GetBytes(new string(' ', Math.Max(0, column - reached)) + text);
                    Insert(insertPosition, data);
                    position = insertPosition + data.Length;
                    if (zero >= 0 || monitor != null && monitor.Report(() => "Insert column", () => 0f))
                        break;
                }
            }
        }

        /// <summary>
        /// Removes the columns [startColumn, endColumn) of each line from the line starting at
        /// start up to end.
        /// </summary>
        public void RemoveColumn(long start, long end, ushort startColumn, ushort endColumn, ushort tabWidth, ushort maxLineLength, IProgressMonitor monitor)
        {
            long position = start;
            while (position < end)
            {
                long lineEnd;
                string lineBreak, line = ReadLineText(position, out lineEnd, out lineBreak);
                int reached;
                int i0 = SeekColumn(line, startColumn, tabWidth, out reached);
                int i1 = SeekColumn(line, endColumn, tabWidth, out reached);
                long length = Encoding.GetByteCount(line.Substring(i0, i1 - i0));
                if (length > 0)
                {
                    Remove(position + Encoding.GetByteCount(line.Substring(0, i0)), length);
                    end -= length;
                    lineEnd -= length;
                }
                if (lineBreak.Length == 0 || monitor != null && monitor.Report(() => "Remove column", () => (float)(position - start) / (end - start)))
                    break;
                position = lineEnd + Encoding.GetByteCount(lineBreak);
            }
        }

        /// <summary>
        /// Lower-cases [start, end); with columns (not negative) only the characters of the
        /// columns [startColumn, endColumn) of each line.
        /// </summary>
        public void ConvertToLowerCase(long start, long end, int startColumn, int endColumn, ushort tabWidth, ushort maxLineLength, IProgressMonitor monitor)
        {
            Replace(start, end, new LowerCaseConverterStream(OpenStream(start, end - start), Encoding, startColumn, endColumn, tabWidth), monitor);
        }

        /// <summary>
        /// Upper-cases [start, end); with columns (not negative) only the characters of the
        /// columns [startColumn, endColumn) of each line.
        /// </summary>
        public void ConvertToUpperCase(long start, long end, int startColumn, int endColumn, ushort tabWidth, ushort maxLineLength, IProgressMonitor monitor)
        {
            Replace(start, end, new TextUpperCaseConverterStream(OpenStream(start, end - start), Encoding, startColumn, endColumn, tabWidth), monitor);
        }

        /// <summary>
        /// Re-encodes [start, end) from the source into the target encoding (characters the
        /// target lacks become the fallback); a byte order mark in the range becomes the
        /// target's. The file then has the target encoding.
        /// </summary>
        public void ConvertEncoding(long start, long end, string sourceEncoding, string targetEncoding, string fallback, IProgressMonitor monitor)
        {
            Encoding source = Encoding.GetEncoding(sourceEncoding);
            Encoding target = Encoding.GetEncoding(targetEncoding, new EncoderReplacementFallback(string.IsNullOrEmpty(fallback) ? "?" : fallback), DecoderFallback.ReplacementFallback);
            long textStart = Math.Max(start, PreambleLength);
            byte[] preamble = start < textStart ? target.GetPreamble() : new byte[0];
            Replace(start, end, new EncodingConverterStream(OpenStream(textStart, end - textStart), source, target, true), monitor);
            if (preamble.Length > 0)
                Insert(start, preamble);
            Encoding = Encoding.GetEncoding(targetEncoding);
        }

        /// <summary>
        /// Runs the program with [position, position + length) as its standard input and puts its
        /// standard output in place of that range; false (and no change) when it exits with an error.
        /// </summary>
        public bool ExecuteExternalFilter(long position, long length, string fileName, string arguments, string workingDirectory, IProgressMonitor monitor)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true };
            if (!string.IsNullOrEmpty(workingDirectory))
                startInfo.WorkingDirectory = workingDirectory;
            using (Stream input = OpenStream(position, length))
            using (var output = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
            using (Process process = Process.Start(startInfo))
            {
                Task writer = Task.Run(() =>
                {
                    using (Stream stdin = process.StandardInput.BaseStream)
                        input.CopyTo(stdin);
                });
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                // A filter may stop reading before the end of its input.
                try { writer.Wait(); } catch (AggregateException) { }
                if (process.ExitCode != 0)
                    return false;
                output.Position = 0;
                Remove(position, length);
                InsertStream(position, output, monitor);
            }
            return true;
        }

        private void Replace(long start, long end, Stream converted, IProgressMonitor monitor)
        {
            using (converted)
            {
                Remove(start, end - start);
                InsertStream(start, converted, monitor);
            }
        }

        /// <summary>
        /// Index of the first character of the text at or past the column (tabs advance to the
        /// next multiple of the tab width), and the column reached there.
        /// </summary>
        private static int SeekColumn(string text, int column, ushort tabWidth, out int reached)
        {
            int i = 0;
            reached = 0;
            for (; i < text.Length && reached < column; i++)
                reached += text[i] == '\t' ? tabWidth - reached % tabWidth : 1;
            return i;
        }

        /// <summary>
        /// The text of the line starting at position, without its line break; lineEnd is where
        /// the break starts, lineBreak the break ("" at the end of the file).
        /// </summary>
        private string ReadLineText(long position, out long lineEnd, out string lineBreak)
        {
            Decoder decoder = Encoding.GetDecoder();
            var text = new StringBuilder();
            byte[] data = new byte[4096];
            char[] chars = new char[Encoding.GetMaxCharCount(data.Length + 4)];
            long p = position;
            for (int scanned = 0; ; )
            {
                int n = p < Size ? Read(p, (int)Math.Min(data.Length, Size - p), data, 0) : 0;
                p += n;
                text.Append(chars, 0, decoder.GetChars(data, 0, n, chars, 0, n == 0));
                for (; scanned < text.Length; scanned++)
                {
                    char c = text[scanned];
                    if (c != '\r' && c != '\n')
                        continue;
                    // A '\r' at the end of what was read may be followed by a '\n'.
                    if (c == '\r' && scanned + 1 == text.Length && n > 0)
                        break;
                    string line = text.ToString(0, scanned);
                    lineBreak = c == '\r' && scanned + 1 < text.Length && text[scanned + 1] == '\n' ? "\r\n" : c.ToString();
                    lineEnd = position + Encoding.GetByteCount(line);
                    return line;
                }
                if (n == 0)
                {
                    lineBreak = string.Empty;
                    lineEnd = p;
                    return text.ToString();
                }
            }
        }

        /// <summary>
        /// Lower-cases the characters of columns [startColumn, endColumn) of each line, or all
        /// characters when a column is negative, by the rule of TextUpperCaseConverterStream.
        /// </summary>
        private class LowerCaseConverterStream : EncodingConverterStream
        {
            private readonly int _startColumn;
            private readonly int _endColumn;
            private readonly ushort _tabWidth;
            private int _column;

            public LowerCaseConverterStream(Stream stream, Encoding encoding, int startColumn, int endColumn, ushort tabWidth)
                : base(stream, encoding, encoding, true)
            {
                _startColumn = startColumn;
                _endColumn = endColumn;
                _tabWidth = tabWidth;
                _column = startColumn < 0 || endColumn < 0 ? -1 : 0;
            }

            protected override int ConvertChars(char[] chars, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    char ch = chars[i];
                    if (_column < 0)
                        chars[i] = char.ToLowerInvariant(ch);
                    else if (ch == '\r' || ch == '\n')
                        _column = 0;
                    else if (_column < _endColumn)
                    {
                        if (ch == '\t')
                            _column += _tabWidth - _column % _tabWidth;
                        else if (++_column > _startColumn)
                            chars[i] = char.ToLowerInvariant(ch);
                    }
                }
                return count;
            }
        }
    }
}
