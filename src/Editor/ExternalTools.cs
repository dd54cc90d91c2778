/*
 * ExternalToolConfiguration holds one tool's title, executable, arguments, start directory, mode
 * and shortcut. It also pulls named parameters out of the arguments and start directory and
 * substitutes values back in. ExternalTools is a list of these tools that loads from the user
 * file, or else the default file, as semicolon-separated records, and saves only to the user file.
 * _fileUpdateTime is the write time of the last loaded or saved file. Any list edit moves
 * _localUpdateTime one tick past it, and IsModified compares the two. ValidateTools sets each
 * tool's IsValid from file-existence checks.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
	[System.Diagnostics.DebuggerDisplay("{Title} ~ {ExecutablePath}")]
	public class ExternalToolConfiguration
	{
		public readonly string Title;
		public readonly string ExecutablePath;
		public readonly string Arguments;
		public readonly string StartDirectory;
		public readonly ExternalToolMode Mode;
		public readonly char Shortcut;

		/// <summary>
		/// Mutable, and set only by ValidateTools. It stays false until ValidateTools runs.
		/// </summary>
		public bool IsValid;

		public ExternalToolConfiguration(string title, string executablePath, string arguments, string startDirectory, ExternalToolMode mode, char shortcut)
		{
			Title = title;
			ExecutablePath = executablePath;
			Arguments = arguments;
			StartDirectory = startDirectory;
			Mode = mode;
			Shortcut = shortcut;
		}

		public override string ToString()
		{
			return Title;
		}

		/// <summary>
		/// Parameters are scanned in Arguments and then StartDirectory. "name:x" sets the default
		/// to x, and a later default overwrites an earlier one. A bare "name" adds null only when
		/// the name is not already present, so "name:x" followed by "name" keeps x. A leading ':'
		/// gives index 0 and is kept as part of the name.
		/// </summary>
		public Dictionary<string, string> ExtractParameters()
		{
			var parameters = new Dictionary<string, string>();

			foreach (string s in StringFormater.ExtractParameters(Arguments).Concat(StringFormater.ExtractParameters(StartDirectory)))
			{
				int i = s.IndexOf(':');
				if (i > 0)
				{
					parameters[s.Substring(0, i)] = s.Substring(i + 1);
				}
				else if (!parameters.ContainsKey(s))
				{
					parameters.Add(s, null);
				}
			}
			return parameters;
		}

		/// <summary>
		/// Strips any ":default" suffix and looks up the bare name. Unknown names yield null, which
		/// StringFormater.Format then handles.
		/// </summary>
		public static string ReplaceParameters(string str, Dictionary<string, string> parameters)
		{
			Func<string, string> p = (name) =>
			{
				int i = name.IndexOf(':');
				string n = i > 0 ? name.Substring(0, i) : name;
				if (!parameters.TryGetValue(n, out n))
				{
					return null;
				}
				return n;
			};
			return StringFormater.Format(str, p);
		}

		/// <summary>
		/// Only the first character counts, and null or empty input returns false.
		/// </summary>
		public static bool IsValidShortcut(string s)
		{
			return s != null && s.Length > 0 && IsValidShortcut(s[0]);
		}

		public static bool IsValidShortcut(char c)
		{
			return ('0' <= c && c <= '9') || ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z');
		}
	}

	public class ExternalTools : IList<ExternalToolConfiguration>
	{
		readonly List<ExternalToolConfiguration> _tools;
		readonly string _userFilePath;
		readonly string _defaultFilePath;

		DateTime _fileUpdateTime;
		DateTime _localUpdateTime;

		public bool IsModified
		{
			get { return _localUpdateTime != _fileUpdateTime; }
			// true sets the local time one tick past the file time, and false sets them equal.
			private set { _localUpdateTime = value ? _fileUpdateTime.AddTicks(1) : _fileUpdateTime; }
		}

		/// <summary>
		/// Repeated edits leave this at the same value until the next Load or Save.
		/// </summary>
		public DateTime Version { get { return _localUpdateTime; } }

		public ExternalTools(string userFilePath, string defaultFilePath)
		{
			_tools = new List<ExternalToolConfiguration>();
			_userFilePath = userFilePath;
			_defaultFilePath = defaultFilePath;
		}

		public bool Load()
		{
			var filePath = File.Exists(_userFilePath) ? _userFilePath : _defaultFilePath;

			if (File.Exists(_userFilePath))
			{
				filePath = _userFilePath;
			}
			else if (File.Exists(_defaultFilePath))
			{
				filePath = _defaultFilePath;
			}
			else
			{
				// When neither file exists, the list is left untouched and the file time is reset,
				// so a later file always loads.
				_fileUpdateTime = DateTime.MinValue;
				return false;
			}

			var lastUpdated = File.GetLastWriteTime(filePath);
			// A list with edits is always reloaded, which discards unsaved changes. An unmodified
			// list with an unchanged file time is kept.
			if (!IsModified && _fileUpdateTime == lastUpdated)
				return false;

			_tools.Clear();
			// Setting both times to the file's write time makes IsModified false after the load.
			_localUpdateTime = _fileUpdateTime = lastUpdated;

			using (var reader = new StreamReader(filePath, System.Text.Encoding.UTF8))
			{
				foreach (var record in CSVFormat.Parse(reader, ';'))
				{
					// Records with fewer than four fields are skipped. A missing or unparseable
					// mode becomes StartAndForget. The shortcut is the first character of field 6
					// when it is a letter or digit, and '\0' otherwise.
					if (record != null && record.Length >= 4)
					{
						ExternalToolMode mode;
						if (record.Length < 5 || !Enum.TryParse(record[4], out mode))
							mode = ExternalToolMode.StartAndForget;
						char shortcut = record.Length > 5 && ExternalToolConfiguration.IsValidShortcut(record[5]) ? record[5][0] : '\0';
						var tool = new ExternalToolConfiguration(record[0], record[1], record[2], record[3], mode, shortcut);
						_tools.Add(tool);
					}
				}
			}
			return true;
		}

		public void Save()
		{
			// Writes only when there are changes, and always to the user file, overwriting it. An
			// invalid shortcut such as '\0' is written as null.
			if (!IsModified)
				return;
			List<string[]> records = new List<string[]>();
			foreach (var t in _tools)
			{
				records.Add(new string[] { t.Title, t.ExecutablePath, t.Arguments, t.StartDirectory, t.Mode.ToString(), ExternalToolConfiguration.IsValidShortcut(t.Shortcut) ? t.Shortcut.ToString() : null });
			}
			using (var writer = new StreamWriter(_userFilePath, false, System.Text.Encoding.UTF8))
			{
				CSVFormat.Write(writer, records, ';');
			}
			// Matching both times to the new write time clears IsModified, so the next Load skips
			// rereading this file.
			_localUpdateTime = _fileUpdateTime = File.GetLastWriteTime(_userFilePath);
		}

		#region IList<ExternalToolConfiguration> members

		/// <summary>
		/// These members pass through to the inner list. Every mutating member marks the list
		/// modified, and Remove does so only when it found the item.
		/// </summary>
		public int Count
		{
			get { return _tools.Count; }
		}

		public bool IsReadOnly
		{
			get { return ((IList<ExternalToolConfiguration>)_tools).IsReadOnly; }
		}

		public ExternalToolConfiguration this[int index]
		{
			get { return _tools[index]; }
			set
			{
				_tools[index] = value;
				IsModified = true;
			}
		}

		public int IndexOf(ExternalToolConfiguration item)
		{
			return _tools.IndexOf(item);
		}

		public void Insert(int index, ExternalToolConfiguration item)
		{
			_tools.Insert(index, item);
			IsModified = true;
		}

		public void RemoveAt(int index)
		{
			_tools.RemoveAt(index);
			IsModified = true;
		}

		public void Add(ExternalToolConfiguration item)
		{
			_tools.Add(item);
			IsModified = true;
		}

		public void Clear()
		{
			_tools.Clear();
			IsModified = true;
		}

		public bool Contains(ExternalToolConfiguration item)
		{
			return _tools.Contains(item);
		}

		public void CopyTo(ExternalToolConfiguration[] array, int arrayIndex)
		{
			_tools.CopyTo(array, arrayIndex);
		}

		public bool Remove(ExternalToolConfiguration item)
		{
			if (_tools.Remove(item))
			{
				IsModified = true;
				return true;
			}
			return false;
		}

		public IEnumerator<ExternalToolConfiguration> GetEnumerator()
		{
			return _tools.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _tools.GetEnumerator();
		}

		#endregion IList<ExternalToolConfiguration> members

		/// <summary>
		/// StreamProcessor tools need the exact path to exist. Other tools are checked as given
		/// when the path has a directory separator. A bare name such as "tool.exe" is searched in
		/// each PATH directory, and PATH is split at most once per call. An empty executable is
		/// valid only with empty arguments and a non-blank start directory.
		/// </summary>
		public void ValidateTools()
		{
			string[] directories = null;
			foreach (var tool in _tools)
			{
				if (tool.Mode == ExternalToolMode.StreamProcessor)
				{
					tool.IsValid = File.Exists(tool.ExecutablePath);
				}
				else if (!string.IsNullOrWhiteSpace(tool.ExecutablePath))
				{
					if (tool.ExecutablePath.Contains(Path.DirectorySeparatorChar))
					{
						tool.IsValid = File.Exists(tool.ExecutablePath);
					}
					else
					{
						if (directories == null)
							directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
						tool.IsValid = false;
						foreach (var p in directories)
						{
							if (File.Exists(Path.Combine(p, tool.ExecutablePath)))
							{
								tool.IsValid = true;
								break;
							}
						}
					}
				}
				else
				{
					tool.IsValid = string.IsNullOrWhiteSpace(tool.Arguments) && !string.IsNullOrWhiteSpace(tool.StartDirectory);
				}
			}
		}
	}
}
