/*
 * Defines the nested types of TextFileView: a key-event delegate, the line-marker provider
 * contract with a sorted-array implementation, and command classes that act on a view. Each
 * command's Execute first ends caret selection mode, then calls one view method and returns its
 * result. Write emits the command name followed by tab-separated values quoted with '"', ending
 * with a newline. The constructors that take an IEnumerator<string[]> read it.Current from index 1
 * onward, in the same field order that Write uses. Clipboard-providing commands get their
 * DelayedClipboardData from RestoreClipboardContext, which must run before Execute because Execute
 * writes into that object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using RALRAREX.Common;
using RALRAREX.WinAPI;

namespace RALRAREX.Editor
{
	/// <summary>Represents a file loaded into a <see cref="TextView"/>.</summary>
	public partial class TextFileView : TextView
	{
		#region delegates
		/// <summary>
		/// Signature for key events raised with the view that received the key.
		/// </summary>
		public delegate void KeyEventHandler(TextFileView view, KeyEventArgs e);
		#endregion // delegates

		#region interfaces
		/// <summary>Represents that source of line markers in a file.</summary>
		public interface ILineMarkerProvider
		{
			/// <summary>Retrieve relevant markers in a range.</summary>
			/// <param name="startFilePosition">the lowest bound of the search range</param>
			/// <param name="endFilePosition">the highest bound of the search range</param>
			/// <returns>
			/// The markers in the range, ordered lexicographically in
			/// a <i>reversed</i> manner, that is most-significant-last.
			/// </returns>
			IEnumerable<STuple<long, LineMarker>> ListMarkersBackwards(long startFilePosition, long endFilePosition);
			/// <summary>Retrieve relevant markers in a range.</summary>
			/// <param name="startFilePosition">the lowest bound of the search range</param>
			/// <param name="endFilePosition">the highest bound of the search range</param>
			/// <returns>
			/// The markers in the range, ordered lexicographically (i.e.
			/// most-significant-first).
			/// </returns>
			IEnumerable<STuple<long, LineMarker>> ListMarkersForwards(long startFilePosition, long endFilePosition);
		}
		#endregion // interfaces

		#region commands
		private partial class CommandInsertText : Command
		{
			/// <summary>
			/// Ends caret selection mode before inserting, then returns whatever InsertText
			/// reports.
			/// </summary>
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.InsertText(_text);
			}
			/// <summary>
			/// The recorder holds one pending command in RecentCommand; a command is only written
			/// out when a later, non-mergeable command replaces it, so the last recorded command
			/// stays pending here.
			/// </summary>
			internal override void Record(MacroRecorder recorder)
			{
				if (recorder.RecentCommand != null)
				{
					// Consecutive insert-text commands merge into one recorded command while the
					// combined text stays within 65535 characters; e.g. 65000 + 535 merges, 65000
					// + 536 would not.
					if (recorder.RecentCommand.Name == Name && _text.Length + ((CommandInsertText)recorder.RecentCommand)._text.Length <= ushort.MaxValue)
					{
						// The earlier text comes first, so typing "ab" then "c" records a single
						// insert of "abc"; the merged command replaces the pending one and nothing
						// is written yet.
						recorder.RecentCommand = new CommandInsertText(((CommandInsertText)recorder.RecentCommand)._text + _text);
						return;
					}
					// Flushes the previous pending command before this one takes its place, which
					// keeps recorded commands in execution order.
					recorder.RecentCommand.Write(recorder.Writer);
				}
				recorder.RecentCommand = this;
			}
			/// <summary>
			/// The text is one quoted field, so tabs or newlines inside it do not split the
			/// recorded line.
			/// </summary>
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				writer.Write('\t');
				CSVFormat.WriteValue(writer, '\t', '"', '\n', _text);
				writer.Write('\n');
			}
		}

		private class CommandInsertFiles : Command
		{
			private readonly string[] _paths;
			public CommandInsertFiles(params string[] paths)
			{
				_paths = paths;
			}
			/// <summary>
			/// Copies fields 1 to n-1 into _paths, walking backwards; e.g. fields [name, "a", "b"]
			/// give index 2 to _paths[1] = "b", then index 1 to _paths[0] = "a", and the loop stops
			/// at 0, the name field.
			/// </summary>
			public CommandInsertFiles(IEnumerator<string[]> it)
			{
				_paths = new string[it.Current.Length - 1];
				int index = it.Current.Length;
				while (--index > 0)
					_paths[index - 1] = it.Current[index];
			}
			/// <summary>
			/// Register values are substituted into a fresh array at execution time, so _paths
			/// keeps its unsubstituted text and a replay substitutes again.
			/// </summary>
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				string[] paths = new string[_paths.Length];
				int index = _paths.Length;
				while (--index >= 0)
					paths[index] = view.SubstituteRegisterValues(_paths[index]);
				return view.InsertFiles(paths);
			}
			/// <summary>
			/// Each path becomes its own tab-separated field, which is the layout the enumerator
			/// constructor reads back.
			/// </summary>
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				foreach (string path in _paths)
				{
					writer.Write('\t');
					CSVFormat.WriteValue(writer, '\t', '"', '\n', path);
				}
				writer.Write('\n');
			}
		}

		private class CommandApplyExternalFilter : Command
		{
			private readonly string _fileName;
			private readonly string _arguments;
			private readonly string _workingDirectory;
			public CommandApplyExternalFilter(string fileName, string arguments, string workingDirectory)
			{
				_fileName = fileName;
				_arguments = arguments;
				_workingDirectory = workingDirectory;
			}
			/// <summary>
			/// Arguments and working directory are optional trailing fields; when absent they stay
			/// null.
			/// </summary>
			public CommandApplyExternalFilter(IEnumerator<string[]> it)
			{
				_fileName = it.Current[1];
				if (2 < it.Current.Length)
				{
					_arguments = it.Current[2];
					if (3 < it.Current.Length)
						_workingDirectory = it.Current[3];
				}
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.ExecuteExternalFilter(_fileName, _arguments, _workingDirectory);
			}
			/// <summary>
			/// Trailing empty fields are omitted, but arguments are still written, possibly as an
			/// empty value, whenever a working directory follows, so the directory stays in field
			/// 3; e.g. only a directory set gives name, file, empty, directory.
			/// </summary>
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				writer.Write('\t');
				CSVFormat.WriteValue(writer, '\t', '"', '\n', _fileName);
				if (!string.IsNullOrEmpty(_arguments) || !string.IsNullOrEmpty(_workingDirectory))
				{
					writer.Write('\t');
					CSVFormat.WriteValue(writer, '\t', '"', '\n', _arguments);
					if (!string.IsNullOrEmpty(_workingDirectory))
					{
						writer.Write('\t');
						CSVFormat.WriteValue(writer, '\t', '"', '\n', _workingDirectory);
					}
				}
				writer.Write('\n');
			}
		}

		private class CommandConvertEncoding : Command
		{
			private readonly string _srcEncoding;
			private readonly string _tgtEncoding;
			private readonly string _fallbackChar;
			public CommandConvertEncoding(string srcEncoding, string tgtEncoding, string fallbackChar)
			{
				_srcEncoding = srcEncoding;
				_tgtEncoding = tgtEncoding;
				_fallbackChar = fallbackChar;
			}
			/// <summary>
			/// With only one encoding field, source and target are the same; a third field sets the
			/// target and a fourth the fallback character.
			/// </summary>
			public CommandConvertEncoding(IEnumerator<string[]> it)
			{
				_tgtEncoding = _srcEncoding = it.Current[1];
				if (2 < it.Current.Length)
				{
					_tgtEncoding = it.Current[2];
					if (3 < it.Current.Length)
						_fallbackChar = it.Current[3];
				}
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.ConvertEncoding(_srcEncoding, _tgtEncoding, _fallbackChar);
			}
			/// <summary>
			/// Both encodings are always written, so the reader's one-field case only arises from
			/// hand-written lines; the fallback field is written only when non-empty.
			/// </summary>
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				writer.Write('\t');
				CSVFormat.WriteValue(writer, '\t', '"', '\n', _srcEncoding);
				writer.Write('\t');
				CSVFormat.WriteValue(writer, '\t', '"', '\n', _tgtEncoding);
				if (!string.IsNullOrEmpty(_fallbackChar))
				{
					writer.Write('\t');
					CSVFormat.WriteValue(writer, '\t', '"', '\n', _fallbackChar);
				}
				writer.Write('\n');
			}
		}

		/// <summary>
		/// Base for commands that take an optional key-column definition. It is round-tripped
		/// through CompareKeysDefinition.ToString in Write and the string constructor in the
		/// enumerator constructor, and is null when the field is absent.
		/// </summary>
		private abstract class ColumnBasedCommand : Command
		{
			protected readonly CompareKeysDefinition _keyColumns;
			public ColumnBasedCommand(CompareKeysDefinition keyColumns)
			{
				_keyColumns = keyColumns;
			}
			public ColumnBasedCommand(IEnumerator<string[]> it)
			{
				if (it.Current.Length > 1)
					_keyColumns = new CompareKeysDefinition(it.Current[1]);
			}
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				if (_keyColumns != null)
				{
					writer.Write('\t');
					CSVFormat.WriteValue(writer, '\t', '"', '\n', _keyColumns.ToString());
				}
				writer.Write('\n');
			}
		}

		private class CommandSearchDuplicateLineBackward : ColumnBasedCommand
		{
			public CommandSearchDuplicateLineBackward(CompareKeysDefinition keyColumns) : base(keyColumns)
			{
			}
			/// <summary>
			/// The cast is needed because a bare null would fit both the CompareKeysDefinition and
			/// the IEnumerator constructors; it selects the key-definition one with no keys.
			/// </summary>
			public CommandSearchDuplicateLineBackward() : base((CompareKeysDefinition)null)
			{
			}
			public CommandSearchDuplicateLineBackward(IEnumerator<string[]> it) : base(it)
			{
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.SearchDuplicateLineBackward(_keyColumns);
			}
		}

		private class CommandSearchDuplicateLineForward : ColumnBasedCommand
		{
			public CommandSearchDuplicateLineForward(CompareKeysDefinition keyColumns) : base(keyColumns)
			{
			}
			public CommandSearchDuplicateLineForward() : base((CompareKeysDefinition)null)
			{
			}
			public CommandSearchDuplicateLineForward(IEnumerator<string[]> it) : base(it)
			{
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.SearchDuplicateLineForward(_keyColumns);
			}
		}

		private class CommandRemoveDuplicateLine : ColumnBasedCommand
		{
			public CommandRemoveDuplicateLine(CompareKeysDefinition keyColumns) : base(keyColumns)
			{
			}
			public CommandRemoveDuplicateLine() : base((CompareKeysDefinition)null)
			{
			}
			public CommandRemoveDuplicateLine(IEnumerator<string[]> it) : base(it)
			{
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.RemoveDuplicateLine(_keyColumns);
			}
		}

		private class CommandRemoveAllDuplicateLinesForward : ColumnBasedCommand
		{
			public CommandRemoveAllDuplicateLinesForward(CompareKeysDefinition keyColumns) : base(keyColumns)
			{
			}
			public CommandRemoveAllDuplicateLinesForward() : base((CompareKeysDefinition)null)
			{
			}
			public CommandRemoveAllDuplicateLinesForward(IEnumerator<string[]> it) : base(it)
			{
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.RemoveAllDuplicateLinesForward(_keyColumns);
			}
		}

		private class CommandRemoveAllDuplicateLinesBackward : ColumnBasedCommand
		{
			public CommandRemoveAllDuplicateLinesBackward(CompareKeysDefinition keyColumns) : base(keyColumns)
			{
			}
			public CommandRemoveAllDuplicateLinesBackward() : base((CompareKeysDefinition)null)
			{
			}
			public CommandRemoveAllDuplicateLinesBackward(IEnumerator<string[]> it) : base(it)
			{
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.RemoveAllDuplicateLinesBackward(_keyColumns);
			}
		}

		private class CommandSortLines : ColumnBasedCommand
		{
			protected readonly ActionDirection _direction;
			protected readonly bool _unique;
			public CommandSortLines(ActionDirection direction, bool unique, CompareKeysDefinition keyColumns) : base(keyColumns)
			{
				_direction = direction;
				_unique = unique;
			}
			/// <summary>
			/// Fields are read in the order Write emits them: direction, key columns, "T" for unique.
			/// </summary>
			public CommandSortLines(IEnumerator<string[]> it) : base(it.Current.Length > 2 && it.Current[2].Length > 0 ? new CompareKeysDefinition(it.Current[2]) : null)
			{
				// Field 1 must name an ActionDirection member; Enum.Parse throws ArgumentException
				// for any other text.
				_direction = (ActionDirection)Enum.Parse(typeof(ActionDirection), it.Current[1]);
				if (it.Current.Length > 3)
					_unique = it.Current[3] == "T";
			}
			/// <summary>
			/// When only the unique flag is set, an empty key field is still written so "T" stays
			/// in field 3; the reading constructor treats an empty field 2 as no key columns.
			/// </summary>
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				writer.Write('\t');
				CSVFormat.WriteValue(writer, '\t', '"', '\n', _direction.ToString());
				if (_keyColumns != null || _unique)
				{
					writer.Write('\t');
					CSVFormat.WriteValue(writer, '\t', '"', '\n', _keyColumns != null ? _keyColumns.ToString() : string.Empty);
					if (_unique)
					{
						writer.Write('\t');
						writer.Write("T");
					}
				}
				writer.Write('\n');
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				// A direction outside the three handled values makes the command fail with false
				// rather than running any sort.
				switch (_direction)
				{
					case ActionDirection.Backwards:
						return view.SortLinesBackward(_unique, _keyColumns);
					case ActionDirection.Forwards:
						return view.SortLinesForward(_unique, _keyColumns);
					case ActionDirection.Selection:
						return view.SortLinesSelection(_unique, _keyColumns);
					default:
						return false;
				}
			}
		}

		/// <summary>
		/// RestoreClipboardContext creates a DelayedClipboardData advertising EnumProvidedFormats,
		/// hands it back through the ref parameter and keeps it in _dataObject. Execute in derived
		/// classes then fills that object, so it must be called after the context is restored.
		/// </summary>
		private abstract class ClipboardProviderCommand : NonRepeatableCommand
		{
			internal DelayedClipboardData _dataObject;
			public ClipboardProviderCommand()
			{
			}
			public virtual FORMATETC[] EnumProvidedFormats()
			{
				return ClipboardTextData.PROVIDED_FORMATS;
			}
			internal override void RestoreClipboardContext(ref System.Runtime.InteropServices.ComTypes.IDataObject clipboardData)
			{
				clipboardData = _dataObject = new DelayedClipboardData(EnumProvidedFormats());
			}
		}

		private class CommandCopySelectionToClipboard : ClipboardProviderCommand
		{
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				// SetClipboardData is called even when nothing was copied; the return value tells
				// whether any content was produced.
				ClipboardTextData content = view.CopySelectedContent();
				_dataObject.SetClipboardData(content);
				return content != null;
			}
		}

		private class CommandCountMatchesBackward : ClipboardProviderCommand
		{
			/// <summary>
			/// Only a plain count string is supplied, so the advertised formats are narrowed to the
			/// default text formats.
			/// </summary>
			public override FORMATETC[] EnumProvidedFormats()
			{
				return DelayedClipboardData.DEFAULT_TEXT_FORMATS;
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				long count;
				// On failure the clipboard object is left unfilled and false is returned.
				if (!view.CountMatchesBackward(out count))
					return false;
				// The count is placed as its decimal string, e.g. 42 becomes "42", in a Windows
				// Forms DataObject.
				DataObject data = new DataObject();
				data.SetText(count.ToString());
				_dataObject.SetClipboardData(data);
				return true;
			}
		}

		private class CommandCountMatchesForward : ClipboardProviderCommand
		{
			public override FORMATETC[] EnumProvidedFormats()
			{
				return DelayedClipboardData.DEFAULT_TEXT_FORMATS;
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				long count;
				if (!view.CountMatchesForward(out count))
					return false;
				DataObject data = new DataObject();
				data.SetText(count.ToString());
				_dataObject.SetClipboardData(data);
				return true;
			}
		}

		private class CommandInsertClipboard : Command
		{
			private System.Runtime.InteropServices.ComTypes.IDataObject _clipboardData;
			private bool _allowFileDrop;
			public CommandInsertClipboard(System.Runtime.InteropServices.ComTypes.IDataObject clipboardData, bool allowFileDrop)
			{
				_clipboardData = clipboardData;
				_allowFileDrop = allowFileDrop;
			}
			/// <summary>
			/// Only the file-drop flag is recorded; the clipboard data itself is supplied later
			/// through RestoreClipboardContext. bool.TryParse leaves the flag false if field 1 is
			/// not a boolean.
			/// </summary>
			public CommandInsertClipboard(IEnumerator<string[]> it)
			{
				if (1 < it.Current.Length)
					bool.TryParse(it.Current[1], out _allowFileDrop);
			}
			public CommandInsertClipboard()
			{
			}
			internal override void RestoreClipboardContext(ref System.Runtime.InteropServices.ComTypes.IDataObject clipboardData)
			{
				_clipboardData = clipboardData;
			}
			internal override void Write(TextWriter writer)
			{
				WriteName(writer);
				// The flag is written as bool.TrueString only when set, so a recorded line without
				// field 1 reads back as false.
				if (_allowFileDrop)
				{
					writer.Write('\t');
					writer.Write(bool.TrueString);
				}
				writer.Write('\n');
			}
			public override bool Execute(TextFileView view)
			{
				view.FinishCaretSelectionMode();
				return view.InsertClipboard(_clipboardData, _allowFileDrop);
			}
		}
		#endregion // commands

		#region classes
		/// <summary>Default implementation of <see cref="ILineMarkerProvider"/>.</summary>
		/// <remarks>
		/// The default implementation handles a static set of markers, passed in
		/// its constructor.
		/// The <i>real</i> use case, however, should be implemented in the application,
		/// by implementing <see cref="ILineMarkerProvider"/>. E.g. read a file.
		/// </remarks>
		public sealed class DefaultLineMarkerProvider : ILineMarkerProvider
		{
			/// <summary>
			/// Both search methods binary-search this array, so it must be sorted ascending by
			/// Item1, the file position.
			/// </summary>
			private readonly STuple<long, LineMarker>[] _markers;
			public DefaultLineMarkerProvider(STuple<long, LineMarker>[] markers)
			{
				_markers = markers;
			}
			/// <summary>
			/// The binary search finds the first index whose position is greater than
			/// endFilePosition; the loop then walks down from the index before it while positions
			/// are at least startFilePosition. For positions [10, 20, 20, 30] with start 15 and end
			/// 20, the search stops at index 3, yields indices 2 and 1, and ends at 10.
			/// </summary>
			public IEnumerable<STuple<long, LineMarker>> ListMarkersBackwards(long startFilePosition, long endFilePosition)
			{
				int lowBound = 0, highBound = _markers.Length;
				while (lowBound < highBound)
				{
					int middle = (lowBound + highBound) / 2;
					if (endFilePosition.CompareTo(_markers[middle].Item1) < 0)
						highBound = middle;
					else
						lowBound = middle + 1;
				}
				while (--highBound >= 0)
				{
					// Both bounds are inclusive: markers exactly at startFilePosition are still
					// yielded.
					if (_markers[highBound].Item1 < startFilePosition)
						yield break;
					yield return _markers[highBound];
				}
			}
			/// <summary>
			/// The binary search finds the first index whose position is at least
			/// startFilePosition; the loop then yields upward until a position exceeds
			/// endFilePosition. For positions [10, 20, 20, 30] with start 15 and end 20, it starts
			/// at index 1, yields both 20 entries and stops at 30.
			/// </summary>
			public IEnumerable<STuple<long, LineMarker>> ListMarkersForwards(long startFilePosition, long endFilePosition)
			{
				int lowBound = 0, highBound = _markers.Length;
				while (lowBound < highBound)
				{
					int middle = (lowBound + highBound) / 2;
					if (startFilePosition.CompareTo(_markers[middle].Item1) <= 0)
						highBound = middle;
					else
						lowBound = middle + 1;
				}
				// highBound is reused as the array end, because the search left it equal to
				// lowBound.
				highBound = _markers.Length;
				while (lowBound < highBound)
				{
					if (_markers[lowBound].Item1 > endFilePosition)
						break;
					yield return _markers[lowBound];
					lowBound++;
				}
			}
		}
		#endregion // classes
	}
}
