namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        /// <summary>A queue item that executes a command on the view.</summary>
        private class CommandTaskItem : TaskItem
        {
            private readonly Command _command;

            public CommandTaskItem(Command command)
            {
                _command = command;
            }

            protected internal override bool Execute(TextView view)
            {
                return _command.Execute((TextFileView)view);
            }
        }

        /// <summary>A queue item that executes a command and, when it succeeds, records it into a macro.</summary>
        private class RecordCommandTaskItem : TaskItem
        {
            private readonly Command _command;
            private readonly MacroRecorder _recorder;

            public RecordCommandTaskItem(Command command, MacroRecorder recorder)
            {
                _command = command;
                _recorder = recorder;
            }

            protected internal override bool Execute(TextView view)
            {
                bool ok = _command.Execute((TextFileView)view);
                if (ok)
                    _command.Record(_recorder);
                return ok;
            }
        }
    }
}
