/*
 * Implements the editing operations of the text view: inserting typed text, registers, files and
 * clipboard data, deleting characters, lines and selections, trimming whitespace, changing letter
 * case, converting the encoding and running an external filter over the selection. The caret is
 * kept as a line start offset in the file plus a byte offset within that line, and their sum is
 * the file position most edits act on. Most editing methods copy _textFile into a local, lock that
 * file and then _sentinel in that order, and call EnsureTextFileCanBeModified before changing
 * anything. Most then call InvalidateViewModel so the view rebuilds and scrolls to the caret.
 * Column selection mode sends work to the column-aware TextFile operations, after moving the start
 * back to the beginning of its line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Reflection;

namespace RALRAREX.Editor
{
	public partial class TextFileView : TextView
	{
		/// <summary>
		/// Inserts the text held in data register r at the caret, encoded with the file's encoding.
		/// It returns false for an index out of range, a register holding a position instead of
		/// text, or a file that cannot be changed.
		/// </summary>
		public bool InsertRegister(int r)
		{
			// The field is read once so the null check and the lock both use the same object, even
			// if _textFile is replaced meanwhile.
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			// The file lock is taken before the view lock _sentinel. The other methods that take
			// both use the same order.
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (r < 0 || r >= _dataRegister.Length || _dataRegister[r] == null || !EnsureTextFileCanBeModified(textFile)) return false;
					byte[] data = textFile.Encoding.GetBytes(_dataRegister[r].ToString());
					_caretAtSearchMatch = false;
					textFile.Insert(_caretLineFilePosition + _caretLineBytePosition, data);
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Makes register r a position register. The data slot is set to null, because a non-null
		/// data slot is what marks a register as holding text.
		/// </summary>
		public bool StorePositionInRegister(int r)
		{
			lock (_sentinel)
			{
				if (r < 0 || r >= _dataRegister.Length) return false;
				_dataRegister[r] = null;
				// The stored value is an absolute file offset: the caret line start plus the byte
				// offset within that line.
				_positionRegister[r] = _caretLineFilePosition + _caretLineBytePosition;
			}
			return true;
		}

		/// <summary>
		/// Moves the caret to the start of the line that begins at the stored offset. It refuses
		/// registers that hold text. It returns true only if the stored offset was still inside the
		/// file.
		/// </summary>
		public bool RestorePositionFromRegister(int r)
		{
			lock (_sentinel)
			{
				if (r < 0 || r >= _dataRegister.Length || _dataRegister[r] != null) return false;
				// The offset is clamped into the file's range. For example, a stored 500 in a file
				// ending at 300 puts the caret at 300, and the method returns false.
				_caretLineFilePosition = Math.Max(_textFileStartPosition, Math.Min(_positionRegister[r], _textFileEndPosition));
				_caretLineBytePosition = 0;
				_caretLineColumnDesiredPosition = 0;
				_caretAtSearchMatch = false;
				ResetCaretLineModel();
				InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
				return _caretLineFilePosition == _positionRegister[r];
			}
		}

		/// <summary>
		/// Replaces every "#d" in the pattern, where d is a digit, with the text in data register
		/// d. An empty register adds nothing. For example, "a#1b" with register 1 holding "X"
		/// becomes "aXb". If no "#d" occurs, the same pattern string is returned and no builder is
		/// allocated.
		/// </summary>
		string SubstituteRegisterValues(string pattern)
		{
			if (pattern == null) return null;
			StringBuilder builder = null;
			int copied = 0;
			int j = 0;
			// The loop stops when no '#' is left or a '#' is the last character, so a trailing '#'
			// is kept as is.
			while ((j = pattern.IndexOf('#', j)) >= 0 && j + 1 < pattern.Length)
			{
				int r = pattern[j + 1] - '0';
				// A non-digit after '#' gives r outside 0 to 9 and is left untouched.
				if (0 <= r && r < 10)
				{
					if (builder == null) builder = new StringBuilder();
					if (copied < j) builder.Append(pattern, copied, j - copied);
					if (_dataRegister[r] != null) builder.Append(_dataRegister[r]);
					// copied marks the first character of the pattern not yet written to the
					// builder.
					copied = j + 2;
				}
				// Both characters after the '#' are skipped, so in "##1" the second '#' is never
				// looked at and the text stays "##1".
				j += 2;
			}
			if (builder == null) return pattern;
			if (copied < pattern.Length) builder.Append(pattern, copied, pattern.Length - copied);
			return builder.ToString();
		}

		/// <summary>
		/// Uses the same "#d" scan as SubstituteRegisterValues to report whether the pattern refers
		/// to register r.
		/// </summary>
		static bool DependsOnRegister(string pattern, int r)
		{
			int j = 0;
			while ((j = pattern.IndexOf('#', j)) >= 0 && j + 1 < pattern.Length)
			{
				if (r == pattern[j + 1] - '0') return true;
				j += 2;
			}
			return false;
		}

		/// <summary>
		/// Builds clipboard data for the current selection. It returns null when there is no file,
		/// no selection, an empty selection, or a column selection with zero width.
		/// </summary>
		public ClipboardTextData CopySelectedContent()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return null;
			lock (textFile)
			{
				lock (_sentinel)
				{
					// The file is checked again under the lock because _textFile may have been
					// replaced after it was read.
					if (!object.ReferenceEquals(_textFile, textFile) || _selectionEndPos < 0 || _selectionStartPos < 0 || _selectionEndPos == _selectionStartPos) return null;
					long p0 = Math.Min(_selectionEndPos, _selectionStartPos);
					long p1 = Math.Max(_selectionEndPos, _selectionStartPos);
					// In a normal selection the clipboard data refers to the file's byte range
					// from p0 to p1.
					if (!ColumnSelectionMode) return new ClipboardTextData(new RawDataFile.Segment(textFile, p0, p1 - p0), textFile.Encoding);
					else if (_selectionStartColumn == _selectionEndColumn) return null; // any empty string
					else
					{
						// reconstruct the original lines
						if (_caretLineModel != null && _caretLineModel.StartColumn == 0 && _caretLineFilePosition <= p0 && p0 < _caretLineFilePosition + _caretLineModel.TextLength) p0 = _caretLineFilePosition;
						else p0 = textFile.SearchLineStartPosition(p0, _maxLineLength, true);
						// c0 and c1 are the left and right columns of the block. p0 has already
						// been moved back to a line start so each line can be cut by column.
						ushort c0 = Math.Min(_selectionStartColumn, _selectionEndColumn);
						ushort c1 = Math.Max(_selectionStartColumn, _selectionEndColumn);
						// The end is extended to column c1 on the last line, so the whole block
						// width is covered.
						p1 = SeekColumnPosition(p1, c1, true);
						return new ClipboardTextData(new RawDataFile.Segment(textFile, p0, p1 - p0), textFile.Encoding, c0, c1, _tabWidth);
					}
				}
			}
		}

		/// <summary>
		/// Inserts text at the caret exactly as given, without the column handling that InsertText
		/// applies.
		/// </summary>
		public bool InsertRawText(string text)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					byte[] data = textFile.Encoding.GetBytes(text);
					_caretAtSearchMatch = false;
					textFile.Insert(_caretLineFilePosition + _caretLineBytePosition, data);
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts typed text at the caret. In column mode the same text is placed at the caret
		/// column, with tabs expanded by _tabWidth.
		/// </summary>
		public bool InsertText(string text)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					byte[] data = textFile.Encoding.GetBytes(text);
					_caretAtSearchMatch = false;
					if (!ColumnSelectionMode) textFile.Insert(_caretLineFilePosition + _caretLineBytePosition, data);
					else
					{
						// Column numbers are ushort values. An insertion column that would reach
						// 65535 is refused, for example StartColumn 65000 plus caret column 535.
						if (!LoadCaretLineModel() || _caretLineModel.StartColumn + _caretLineColumnPosition >= ushort.MaxValue) return false;
						// Fetch the original line
						long linePos = _caretLineModel.StartColumn == 0 ? _caretLineFilePosition : textFile.SearchLineStartPosition(_caretLineFilePosition, _maxLineLength, true);
						using (MemoryStream stream = new MemoryStream(data))
						{
							textFile.InsertColumn(linePos, _caretLineModel.StartColumn + _caretLineColumnPosition, _tabWidth, stream, textFile.Encoding, false, null);
						}
					}
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts the contents of the given files at the caret through TextFile.InsertFileContent.
		/// </summary>
		public bool InsertFiles(params string[] paths)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					_caretAtSearchMatch = false;
					textFile.InsertFileContent(_caretLineFilePosition + _caretLineBytePosition, paths);
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts clipboard or drag-and-drop data. This editor's own ClipboardTextData is handled
		/// directly. Other data objects are read through their COM formats: the first usable text,
		/// byte-array or file-drop format is used.
		/// </summary>
		public bool InsertClipboard(IDataObject dataObject, bool allowFileDrop)
		{
			IDataObject dataObjectRaw = dataObject;
			TextFile textFile = _textFile;
			if (dataObjectRaw == null || textFile == null) return false;
			// Delayed clipboard data is resolved first, so the type checks below see the real data
			// object.
			if (dataObjectRaw is WinAPI.DelayedClipboardData) dataObjectRaw = ((WinAPI.DelayedClipboardData)dataObjectRaw).AwaitClipboardData();
			if (dataObjectRaw is ClipboardTextData)
			{
				lock (textFile)
				{
					lock (_sentinel)
					{
						if (!EnsureTextFileCanBeModified(textFile)) return false;
						_caretAtSearchMatch = false;
						TaskProgressMonitor progressMonitor = new TaskProgressMonitor(this, "Insert clipboard");
						ClipboardTextData clipboardText = dataObjectRaw as ClipboardTextData;
						// If the encodings match and the data is not a column block, the bytes are
						// copied as a file segment without decoding them.
						if (clipboardText.Encoding == textFile.Encoding && clipboardText.StartColumn < 0 && !ColumnSelectionMode) textFile.InsertSegment(_caretLineFilePosition + _caretLineBytePosition, clipboardText.Segment, false, progressMonitor);
						else
						{
							// Otherwise the data is read as a stream converted to the file's
							// encoding, either inserted as plain text or spread as a column block.
							using (Stream readStream = clipboardText.GetStream(textFile.Encoding))
							{
								if (!ColumnSelectionMode) textFile.InsertStream(_caretLineFilePosition + _caretLineBytePosition, readStream, progressMonitor);
								else
								{
									if (!LoadCaretLineModel() || _caretLineModel.StartColumn + _caretLineColumnPosition >= ushort.MaxValue) return false;
									long linePos = _caretLineModel.StartColumn == 0 ? _caretLineFilePosition : textFile.SearchLineStartPosition(_caretLineFilePosition, _maxLineLength, true);
									textFile.InsertColumn(linePos, _caretLineModel.StartColumn + _caretLineColumnPosition, _tabWidth, readStream, null, false, progressMonitor);
								}
							}
						}
						// ClipboardTextData always reports success here, unless the file is
						// read-only or the column check fails.
						return true;
					}
				}
			}
			else if (InvokeRequired) return (bool)Invoke((Func<IDataObject, bool, bool>)InsertClipboard, dataObjectRaw, allowFileDrop);
			else lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					// Formats are listed and tried in the order the data object reports them. The
					// loop ends after the first successful insert.
					IEnumFORMATETC enumFormats = dataObjectRaw.EnumFormatEtc(DATADIR.DATADIR_GET);
					if (enumFormats == null) return false;
					try
					{
						bool inserted = false;
						var formatEtc = new FORMATETC[1];
						var fetchObj = new int[1];
						SetOperationStatusMessage("Insert clipborad ...");
						while (!inserted && enumFormats.Next(1, formatEtc, fetchObj) == WinAPI.DelayedClipboardData.S_OK && fetchObj[0] > 0)
						{
							// CF_TEXT and CF_UNICODETEXT are accepted only as a global memory
							// block or a stream.
							if ((formatEtc[0].cfFormat == /*CF_TEXT*/1 || formatEtc[0].cfFormat == WinAPI.DelayedClipboardData.CF_UNICODETEXT) && (formatEtc[0].tymed & (TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM)) != 0)
							{
								STGMEDIUM stgMedium;
								Stream readStream = null;
								// A stream is preferred when both storage kinds are offered. The
								// request is narrowed to a single kind before GetData.
								formatEtc[0].tymed = (formatEtc[0].tymed & TYMED.TYMED_ISTREAM) != 0 ? TYMED.TYMED_ISTREAM : TYMED.TYMED_HGLOBAL;
								try
								{
									dataObjectRaw.GetData(ref formatEtc[0], out stgMedium);
									_caretAtSearchMatch = false;
									if (stgMedium.tymed == TYMED.TYMED_ISTREAM)
									{
										readStream = new Common.COMStream(stgMedium.unionmember, true, 0); // NOTE : kind of risky, but should be working
										readStream.Seek(0, SeekOrigin.Begin);
									}
									else readStream = new Common.GlobalMemoryStream(stgMedium.unionmember, true);
									// Unicode clipboard text is read as UTF-16 and CF_TEXT as
									// Encoding.Default. Both are converted to the file's encoding.
									Encoding encoding = formatEtc[0].cfFormat == WinAPI.DelayedClipboardData.CF_UNICODETEXT ? Encoding.Unicode : Encoding.Default;
									// TruncateOnZero ends the text at the first zero character, so
									// the terminating null of the clipboard text is not inserted.
									if (!ColumnSelectionMode) textFile.InsertStream(_caretLineFilePosition + _caretLineBytePosition, new Common.EncodingConverterStream(readStream, encoding, textFile.Encoding, false) { TruncateOnZero = true }, null);
									else
									{
										if (!LoadCaretLineModel() || _caretLineModel.StartColumn + _caretLineColumnPosition >= ushort.MaxValue) return false;
										long linePos = _caretLineModel.StartColumn == 0 ? _caretLineFilePosition : textFile.SearchLineStartPosition(_caretLineFilePosition, _maxLineLength, true);
										// In column mode the source encoding goes to InsertColumn,
										// along with a true flag that the byte-array branch passes
										// as false.
										textFile.InsertColumn(linePos, _caretLineModel.StartColumn + _caretLineColumnPosition, _tabWidth, readStream, encoding, true, null);
									}
									inserted = true; break;
								}
								catch (Exception ex) { if (ex.HResult == 0) throw; }
								finally { if (readStream != null) readStream.Dispose(); }
							}
							else if (formatEtc[0].cfFormat == ClipboardTextData.CLIPBOARD_FORMAT_BYTE_ARRAY && (formatEtc[0].tymed & (TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM)) != 0)
							{
								STGMEDIUM stgMedium;
								Stream readStream = null;
								formatEtc[0].tymed = (formatEtc[0].tymed & TYMED.TYMED_ISTREAM) != 0 ? TYMED.TYMED_ISTREAM : TYMED.TYMED_HGLOBAL;
								try
								{
									dataObjectRaw.GetData(ref formatEtc[0], out stgMedium);
									_caretAtSearchMatch = false;
									if (stgMedium.tymed == TYMED.TYMED_ISTREAM)
									{
										readStream = new Common.COMStream(stgMedium.unionmember, true, 0); // NOTE : kind of risky, but should be working
										readStream.Seek(0, SeekOrigin.Begin);
									}
									else readStream = new Common.GlobalMemoryStream(stgMedium.unionmember, true);
									if (!ColumnSelectionMode) textFile.InsertStream(_caretLineFilePosition + _caretLineBytePosition, readStream, null);
									else
									{
										if (!LoadCaretLineModel() || _caretLineModel.StartColumn + _caretLineColumnPosition >= ushort.MaxValue) return false;
										long linePos = _caretLineModel.StartColumn == 0 ? _caretLineFilePosition : textFile.SearchLineStartPosition(_caretLineFilePosition, _maxLineLength, true);
										textFile.InsertColumn(linePos, _caretLineModel.StartColumn + _caretLineColumnPosition, _tabWidth, readStream, null, false, null);
									}
									inserted = true; break;
								}
								catch (Exception ex) { if (ex.HResult == 0) throw; }
								finally { if (readStream != null) readStream.Dispose(); }
							}
							else if (formatEtc[0].cfFormat == /*CF_HDROP*/15)
							{
								// File drops are requested only as a global memory block.
								formatEtc[0].tymed = TYMED.TYMED_HGLOBAL;
								try
								{
									STGMEDIUM stgMedium;
									dataObjectRaw.GetData(ref formatEtc[0], out stgMedium);
									_caretAtSearchMatch = false;
									// allowFileDrop chooses between inserting the dropped files'
									// contents and inserting their paths as text.
									if (allowFileDrop) InsertHDROP(textFile, stgMedium.unionmember);
									else InsertHDROPAsText(textFile, stgMedium.unionmember);
									inserted = true; break;
								}
								catch (Exception ex) { if (ex.HResult == 0) throw; }
							}
						}
						// The status message and the return value are set whether or not any
						// format was inserted.
						SetOperationStatusMessage(inserted ? "Insert clipborad completed." : "Insert clipborad failed.");
						InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
						return inserted;
					}
					finally
					{
						// The enumerator is released explicitly in finally, so the COM object is
						// freed even on early returns.
						if (Marshal.IsComObject(enumFormats)) Marshal.ReleaseComObject(enumFormats);
						enumFormats = null;
					}
				}
			}
		}

		/// <summary>
		/// Splits the line at the caret. In auto-indent mode the new line starts with the same
		/// leading tabs and spaces as the caret line, up to the caret.
		/// </summary>
		public bool BeginNewLine()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					_caretAtSearchMatch = false;
					long insertPosition = _caretLineFilePosition + _caretLineBytePosition;
					if (AutoIndentMode && _caretLineCharPosition != 0)
					{
						if (!LoadCaretLineModel()) return false;
						// Indentation is copied only when the line model begins at a real line
						// start (column 0), so its text begins with the line's own indentation.
						if (_caretLineCharPosition > 0 && _caretLineModel.StartColumn == 0)
						{
							int i = 0; // Skip leading tab or space characters to be used for indentation
							for (; i < _caretLineCharPosition; i++)
							{
								char c = _caretLineModel.Text[i];
								// Tabs and Unicode space separators count as indentation. The scan
								// stops at the caret or at the first other character.
								if (c != '\t' && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.SpaceSeparator) break;
							}
							if (i > 0)
							{
								unsafe // calc byte segment
								{
									int byteSegment = 0;
									// The character count is turned into a byte count in the
									// file's encoding, so the indentation bytes can be copied
									// straight from the file.
									fixed (char* pc = _caretLineModel.Text) byteSegment = _textFileEncoding.GetByteCount(pc, i);
									RawDataFile.Segment indentSegment = new RawDataFile.Segment(textFile, _caretLineFilePosition, byteSegment);
									textFile.InsertSegment(insertPosition, indentSegment, false, null);
								}
							}
						}
					}
					// The line break comes from the file's PROP_NEW_LINE property, with
					// Environment.NewLine as default.
					byte[] newLineData = textFile.Encoding.GetBytes(textFile.GetProperty(PROP_NEW_LINE, Environment.NewLine));
					// It is inserted at the same position after the indentation, so it lands in
					// front of it. For example, "  ab|cd" becomes "  ab" followed by "  cd".
					textFile.Insert(insertPosition, newLineData);
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts num tab characters at the caret. A num of zero or less does nothing and returns
		/// true.
		/// </summary>
		public bool InsertIndent(int num = 0)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			if (num <= 0) return true;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					_caretAtSearchMatch = false;
					const int maxBlock = 64;
					// Tabs are inserted in blocks of 64. For num 150 this gives 64, 64 and then
					// 22. For num 128 the loop runs once and the second block of 64 is inserted
					// below.
					if (maxBlock < num)
					{
						byte[] indentData = textFile.Encoding.GetBytes(new string('\t', maxBlock));
						do
						{
							textFile.Insert(_caretLineFilePosition + _caretLineBytePosition, indentData);
							num -= maxBlock;
						} while (maxBlock < num);
					}
					if (0 < num)
					{
						byte[] indentData = textFile.Encoding.GetBytes(new string('\t', num));
						textFile.Insert(_caretLineFilePosition + _caretLineBytePosition, indentData);
					}
				}
			}
			InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
			return true;
		}

		/// <summary>
		/// Removes the run of tabs and space separators on both sides of the caret within the caret
		/// line. Nothing changes when the caret is not next to whitespace.
		/// </summary>
		public bool TruncateWhitespace()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile) || !LoadCaretLineModel()) return false;
					// whitespaceL moves left and whitespaceH moves right from the caret. In "a  |
					// b" they end at 1 and 5, so 4 characters are removed.
					int whitespaceL = _caretLineCharPosition;
					for (; whitespaceL > 0; whitespaceL--)
					{
						char c = _caretLineModel.Text[whitespaceL - 1];
						if (c != '\t' && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.SpaceSeparator) break;
					}
					int whitespaceH = _caretLineCharPosition;
					for (; whitespaceH < _caretLineModel.Text.Length; whitespaceH++)
					{
						char c = _caretLineModel.Text[whitespaceH];
						if (c != '\t' && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.SpaceSeparator) break;
					}
					if (whitespaceL < whitespaceH)
					{
						int positionL, length;
						unsafe
						{
							fixed (char* pc = _caretLineModel.Text)
							{
								// Character indices are turned into byte offsets and lengths in
								// the file's encoding before removing from the file.
								positionL = _textFileEncoding.GetByteCount(pc, whitespaceL);
								length = _textFileEncoding.GetByteCount(pc + whitespaceL, whitespaceH - whitespaceL);
							}
						}
						textFile.Remove(_caretLineFilePosition + positionL, length);
						InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Converts the selection to lower case. An empty selection returns true with no change,
		/// and a missing selection returns false.
		/// </summary>
		public bool ConvertSelectedTextLowerCase()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (_selectionEndPos < 0 || _selectionStartPos < 0) return false;
					if (_selectionEndPos == _selectionStartPos) return true; // any empty string
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					long p0 = Math.Min(_selectionEndPos, _selectionStartPos);
					long p1 = Math.Max(_selectionEndPos, _selectionStartPos);
					TaskProgressMonitor progressMonitor = new TaskProgressMonitor(this, "Convert to lower-case");
					// For a normal selection the -1 column bounds and zero widths ask TextFile for
					// a plain byte-range conversion.
					if (!ColumnSelectionMode) textFile.ConvertToLowerCase(p0, p1, -1, -1, 0, 0, progressMonitor);
					else if (_selectionStartColumn != _selectionEndColumn) // selection is valid
					{
						ushort c0 = Math.Min(_selectionStartColumn, _selectionEndColumn);
						ushort c1 = Math.Max(_selectionStartColumn, _selectionEndColumn);
						// reconstruct the original lines
						if (_caretLineModel != null && _caretLineModel.StartColumn == 0 && _caretLineFilePosition <= p0 && p0 < _caretLineFilePosition + _caretLineModel.TextLength) p0 = _caretLineFilePosition;
						else p0 = textFile.SearchLineStartPosition(p0, _maxLineLength, true);
						p1 = SeekColumnPosition(p1, c1, true);
						textFile.ConvertToLowerCase(p0, p1, c0, c1, _tabWidth, _maxLineLength, progressMonitor);
					}
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Same steps as ConvertSelectedTextLowerCase, using upper case.
		/// </summary>
		public bool ConvertSelectedTextUpperCase()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (_selectionEndPos < 0 || _selectionStartPos < 0) return false;
					if (_selectionEndPos == _selectionStartPos) return true; // any empty string
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					long p0 = Math.Min(_selectionEndPos, _selectionStartPos);
					long p1 = Math.Max(_selectionEndPos, _selectionStartPos);
					TaskProgressMonitor progressMonitor = new TaskProgressMonitor(this, "Convert to upper-case");
					if (!ColumnSelectionMode) textFile.ConvertToUpperCase(p0, p1, -1, -1, 0, 0, progressMonitor);
					else if (_selectionStartColumn != _selectionEndColumn) // selection is valid
					{
						ushort c0 = Math.Min(_selectionStartColumn, _selectionEndColumn);
						ushort c1 = Math.Max(_selectionStartColumn, _selectionEndColumn);
						// reconstruct the original lines
						if (_caretLineModel != null && _caretLineModel.StartColumn == 0 && _caretLineFilePosition <= p0 && p0 < _caretLineFilePosition + _caretLineModel.TextLength) p0 = _caretLineFilePosition;
						else p0 = textFile.SearchLineStartPosition(p0, _maxLineLength, true);
						p1 = SeekColumnPosition(p1, c1, true);
						textFile.ConvertToUpperCase(p0, p1, c0, c1, _tabWidth, _maxLineLength, progressMonitor);
					}
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Deletes the selection. A column selection removes only columns c0 to c1 from each line
		/// it covers.
		/// </summary>
		public bool DeleteSelectedText()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (_selectionEndPos < 0 || _selectionStartPos < 0) return false;
					if (_selectionEndPos == _selectionStartPos) return true; // any empty string
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					long p0 = Math.Min(_selectionEndPos, _selectionStartPos);
					long p1 = Math.Max(_selectionEndPos, _selectionStartPos);
					if (!ColumnSelectionMode) textFile.Remove(p0, p1 - p0);
					else if (_selectionStartColumn != _selectionEndColumn) // selection is valid
					{
						ushort c0 = Math.Min(_selectionStartColumn, _selectionEndColumn);
						ushort c1 = Math.Max(_selectionStartColumn, _selectionEndColumn);
						// reconstruct the original lines
						if (_caretLineModel != null && _caretLineModel.StartColumn == 0 && _caretLineFilePosition <= p0 && p0 < _caretLineFilePosition + _caretLineModel.TextLength) p0 = _caretLineFilePosition;
						else p0 = textFile.SearchLineStartPosition(p0, _maxLineLength,  true);
						p1 = SeekColumnPosition(p1, c1, true);
						textFile.RemoveColumn(p0, p1, c0, c1, _tabWidth, _maxLineLength, new TaskProgressMonitor(this, "Remove column"));
					}
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
				}
			}
			return true;
		}

		/// <summary>
		/// Moves the caret by the given number of letters (negative: backwards) across lines and returns
		/// the letters left over when the text bounds were reached. Callers hold the file and view locks.
		/// </summary>
		private int SeekCaretByLetters(int remaining, bool considerControl)
		{
			// Analyze text data to pick up the remaining position for the removing end
			while (LoadCaretLineModel() && remaining != 0)
			{
				// A StartColumn of ushort.MaxValue is treated as 0. The line model's start column
				// is added before seeking so tab stops line up with the real line, then subtracted
				// again.
				int preColumnsSpan = _caretLineModel.StartColumn != ushort.MaxValue ? _caretLineModel.StartColumn : 0;
				_caretLineColumnPosition += preColumnsSpan;
				remaining = TextUtils.SeekRelativeLetterPosition(remaining, _caretLineModel.Text, _textFileEncoding, _tabWidth, considerControl, ref _caretLineBytePosition, ref _caretLineCharPosition, ref _caretLineColumnPosition);
				_caretLineColumnPosition -= preColumnsSpan;
				// Moving backwards at a line start: the line start moves back one byte while the
				// byte offset grows by one. The file position stays the same, but the reloaded
				// model can reach the text before it.
				if (remaining < 0 && _textFileStartPosition < _caretLineFilePosition) { _caretLineFilePosition -= 1; _caretLineBytePosition += 1; }
				else if (remaining >= 0 && _caretLineBytePosition > 0 && _caretLineBytePosition == _caretLineModel.TextLength && (_caretLineFilePosition + _caretLineBytePosition < _textFileEndPosition || TextUtils.IsClosedLine(_caretLineModel.Text))) { _caretLineFilePosition += _caretLineBytePosition; _caretLineBytePosition = 0; }
				else break;
				// The cached line model is dropped so the next loop pass loads the line at the new
				// caret position.
				ResetCaretLineModel();
			}
			return remaining;
		}

		/// <summary>
		/// Deletes removeLiterals letters after the caret, or before it when negative, by moving
		/// the caret and removing the bytes it passed. It returns true only when the full count was
		/// consumed. For example, deleting 3 letters two letters before the file end removes 2 and
		/// returns false.
		/// </summary>
		public bool DeleteText(int removeLiterals, bool considerControl)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			if (removeLiterals == 0) return true;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					long removePosition = _caretLineFilePosition + _caretLineBytePosition;
					// The caret is moved first; the remove below then covers the span from the old
					// position to the new caret.
					int remaining = SeekCaretByLetters(removeLiterals, considerControl);
					_caretAtSearchMatch = false;
					textFile.Remove(removePosition, _caretLineFilePosition + _caretLineBytePosition - removePosition);
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
					return remaining == 0;
				}
			}
		}

		public bool DeleteLiteralForwards()
		{
			return DeleteText(1, ShowControlCharacters);
		}

		public bool DeleteLiteralBackwards()
		{
			return DeleteText(-1, ShowControlCharacters);
		}

		/// <summary>
		/// Deletes the given number of whole lines, starting with the caret line and including
		/// their line breaks. Zero or negative counts return false.
		/// </summary>
		public bool DeleteLines(int lines)
		{
			TextFile textFile = _textFile;
			if (textFile == null || lines <= 0) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					FileBuffer fileBuffer = new FileBuffer();
					long removePosition = _caretLineFilePosition;
					bool lineStartFound = false;
					// Walks cached lines back from the caret line start. It stops at a closed line
					// that ends at or before that start, so line pieces belonging to the caret
					// line join the range.
					foreach (var pair in ListCachedLinesBackwards(removePosition))
					{
						if (TextUtils.IsClosedLine(pair.Item2.Text) && pair.Item1 + pair.Item2.TextLength <= _caretLineFilePosition) { lineStartFound = true; break; }
						removePosition = pair.Item1;
					}
					// If the cache had no such line, the line start is searched for directly in
					// the file.
					if (!lineStartFound) removePosition = textFile.SearchLineStartPosition(fileBuffer, removePosition, removePosition - _textFileStartPosition, true);
					long removeEnd = _caretLineFilePosition;
					bool lineEndFound = false;
					foreach (var pair in ListCachedLinesForwards(removeEnd))
					{
						removeEnd = pair.Item1 + pair.Item2.TextLength;
						// Each closed line counts as one deleted line. removeEnd is left just past
						// that line's break.
						if (TextUtils.IsClosedLine(pair.Item2.Text) && --lines == 0) { lineEndFound = true; break; }
					}
					if (!lineEndFound)
					{
						// When the cache runs out, the rest is searched in the file. For example,
						// 2 lines with one counted from the cache give one more file search, which
						// ends the second line.
						while (removeEnd < _textFileEndPosition && --lines >= 0)
							removeEnd = textFile.SearchLineEndPosition(fileBuffer, removeEnd, _textFileEndPosition - removeEnd, false);
					}
					if (removePosition >= removeEnd) return false;
					textFile.Remove(removePosition, removeEnd - removePosition);
					InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
				}
			}
			return true;
		}

		/// <summary>
		/// Deletes from the caret to the end of its line, keeping the line break. With no line
		/// break it deletes to the file's end.
		/// </summary>
		public bool TruncateLine()
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					long removePosition = _caretLineFilePosition + _caretLineBytePosition;
					long removeLimited = _textFileEndPosition;
					if (removePosition >= removeLimited) return true;
					FileBuffer fileBuffer = new FileBuffer(4096);
					// Reading starts at the caret, so the first line break found is the one that ends
					// the caret's line.
					fileBuffer.Position = removePosition;
					RALRAREX.Common.BitmapScanner lineBreakScanner = textFile.GetLineBreakScanner();
					while (fileBuffer.Position < removeLimited)
					{
						// Each read is at most 4096 bytes and never goes past the file's end.
						fileBuffer.Bound = (int)Math.Min(4096L, _textFileEndPosition - fileBuffer.Position); // prevent exceeding the buffer
						textFile.Read(fileBuffer.Position, fileBuffer.Bound, fileBuffer.Data, 0);
						int bufferIndex = lineBreakScanner.Scan(fileBuffer.Data, 0, fileBuffer.Bound);
						if (lineBreakScanner.HasMatch)
						{
							// MatchOffset is subtracted so the removal ends where the line break
							// begins, not after the bytes scanned to recognise it.
							removeLimited = fileBuffer.Position + bufferIndex - lineBreakScanner.MatchOffset;
							break;
						}
						// No break in this block, so the next block is read.
						fileBuffer.Position += fileBuffer.Bound;
					}
					if (removePosition < removeLimited)
					{
						textFile.Remove(removePosition, removeLimited - removePosition);
						InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Converts the whole file from one named encoding to another. Blank names return true with
		/// no change. A failed conversion sets an error message and returns false.
		/// </summary>
		bool ConvertEncoding(string srcEncoding, string tgtEncoding, string fallbackChar)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (string.IsNullOrWhiteSpace(srcEncoding) || string.IsNullOrWhiteSpace(tgtEncoding)) return true;
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					TaskProgressMonitor progressMonitor = new TaskProgressMonitor(this, "Encoding convertion");
					try { textFile.ConvertEncoding(0, textFile.Size, srcEncoding, tgtEncoding, fallbackChar, progressMonitor); }
					catch (Exception) { SetOperationErrorMessage("Encoding convertion failed."); return false; }
					SetOperationStatusMessage("Encoding convertion finished.");
				}
			}
			return true;
		}

		/// <summary>
		/// Runs the external program over the selected byte range through
		/// TextFile.ExecuteExternalFilter. An empty selection or blank program name returns true
		/// without running anything.
		/// </summary>
		public bool ExecuteExternalFilter(string fileName, string arguments, string workingDirectory)
		{
			TextFile textFile = _textFile;
			if (textFile == null) return false;
			lock (textFile)
			{
				lock (_sentinel)
				{
					if (_selectionEndPos < 0 || _selectionStartPos < 0 || _selectionEndPos == _selectionStartPos || string.IsNullOrWhiteSpace(fileName)) return true; // any empty string
					// Column selections are refused here with an error message, not processed line
					// by line.
					if (ColumnSelectionMode) { SetOperationErrorMessage("Column mode is not supported for this operation."); return false; }
					if (!EnsureTextFileCanBeModified(textFile)) return false;
					long p0 = Math.Min(_selectionEndPos, _selectionStartPos);
					long p1 = Math.Max(_selectionEndPos, _selectionStartPos);
					TaskProgressMonitor progressMonitor = new TaskProgressMonitor(this, "External filter");
					if (!textFile.ExecuteExternalFilter(p0, p1 - p0, fileName, arguments, workingDirectory, progressMonitor)) { SetOperationErrorMessage("External filter failed."); return false; }
					SetOperationStatusMessage("External filter finished.");
				}
			}
			return true;
		}
	}
}
