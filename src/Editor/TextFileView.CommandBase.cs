using System;
using System.Collections.Generic;
using System.IO;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        /// <summary>Prefix of the header comment line of a macro file that carries the macro's GUID.</summary>
        private const string PREFIX_MACRO_GUID = "#GUID:";

        /// <summary>
        /// An editor command executed on a view through the task queue and written to macro files.
        /// </summary>
        public abstract class Command
        {
            /// <summary>Runs the command on the view; true on success.</summary>
            public abstract bool Execute(TextFileView view);

            /// <summary>The name used to merge recorded commands; the class name by default.</summary>
            public virtual string Name => GetType().Name;

            /// <summary>
            /// Writes the name without its leading "Command", the form LoadCommand looks the class up by.
            /// </summary>
            protected void WriteName(TextWriter writer)
            {
                string name = Name;
                writer.Write(name.StartsWith(nameof(Command), StringComparison.Ordinal) ? name.Substring(nameof(Command).Length) : name);
            }

            internal virtual void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\n');
            }

            /// <summary>
            /// Writes the command kept back by the recorder and keeps this one back in its place.
            /// </summary>
            internal virtual void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null)
                {
                    recorder.RecentCommand.Write(recorder.Writer);
                }
                recorder.RecentCommand = this;
            }

            internal virtual void RestoreClipboardContext(ref System.Runtime.InteropServices.ComTypes.IDataObject clipboardData)
            {
            }
        }

        /// <summary>A command that a repeat count does not wrap into a playback macro.</summary>
        public abstract class NonRepeatableCommand : Command
        {
        }

        /// <summary>A command that carries its own repeat count, e.g. a move by n letters.</summary>
        public abstract class FastRepeatableCommand : Command
        {
            protected int _repeat;

            protected FastRepeatableCommand(int repeat)
            {
                _repeat = repeat;
            }

            protected FastRepeatableCommand(IEnumerator<string[]> it)
            {
                _repeat = int.Parse(it.Current[1]);
            }

            /// <summary>
            /// Consecutive commands of the same name and direction merge into one new pending
            /// command with the summed count; the recorded instances themselves are not changed.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                var recent = recorder.RecentCommand as FastRepeatableCommand;
                if (recent != null && recent.Name == Name && Math.Sign(recent._repeat) == Math.Sign(_repeat))
                {
                    var merged = (FastRepeatableCommand)recent.MemberwiseClone();
                    merged._repeat += _repeat;
                    recorder.RecentCommand = merged;
                    return;
                }
                base.Record(recorder);
            }

            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                writer.Write(_repeat);
                writer.Write('\n');
            }
        }

        /// <summary>
        /// Runs a list of commands a number of times, stopping at the first that fails. Written as a
        /// header line (id, repeat count, number of commands) followed by the commands' own lines.
        /// </summary>
        public class CommandPlaybackMacro : NonRepeatableCommand
        {
            private readonly Guid _id;
            private readonly uint _repeat;
            private readonly Command[] _commands;

            public CommandPlaybackMacro(Guid id, uint repeat, params Command[] commands)
            {
                _id = id;
                _repeat = repeat;
                _commands = commands;
            }

            public CommandPlaybackMacro(IEnumerator<string[]> it)
            {
                _id = Guid.Parse(it.Current[1]);
                _repeat = uint.Parse(it.Current[2]);
                _commands = new Command[int.Parse(it.Current[3])];
                for (int i = 0; i < _commands.Length; i++)
                {
                    if (!it.MoveNext())
                        throw new TextFileException("Unexpected end of macro.");
                    _commands[i] = LoadCommand(it);
                }
            }

            public override bool Execute(TextFileView view)
            {
                for (uint n = 0; n < _repeat; n++)
                {
                    foreach (Command command in _commands)
                    {
                        if (!command.Execute(view))
                            return false;
                    }
                }
                return true;
            }

            internal override void RestoreClipboardContext(ref System.Runtime.InteropServices.ComTypes.IDataObject clipboardData)
            {
                foreach (Command command in _commands)
                    command.RestoreClipboardContext(ref clipboardData);
            }

            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                writer.Write(_id);
                writer.Write('\t');
                writer.Write(_repeat);
                writer.Write('\t');
                writer.Write(_commands.Length);
                writer.Write('\n');
                foreach (Command command in _commands)
                    command.Write(writer);
            }
        }

        private class CommandSelectAll : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.SelectAll();
            }
        }

        private partial class CommandToggleColumnSelection
        {
            private sbyte _state;

            public CommandToggleColumnSelection()
            {
            }

            public CommandToggleColumnSelection(IEnumerator<string[]> it)
            {
                _state = sbyte.Parse(it.Current[1]);
            }
        }
    }
}
