using System;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Reports the progress of a task running on a view's queue in the view's status, and
    /// tells the task when AbortPostedTasks asked it to stop.
    /// </summary>
    public class TaskProgressMonitor : IProgressMonitor
    {
        private readonly TextView _view;
        private readonly string _title;
        private int _lastReport = Environment.TickCount - 1000;

        public TaskProgressMonitor(TextView view, string title)
        {
            _view = view;
            _title = title;
        }

        public bool IsCancelationRequested => _view.IsAbortRequested;

        /// <summary>Shows the progress at most about five times a second.</summary>
        public bool Report(Func<string> status, Func<float> progress)
        {
            int now = Environment.TickCount;
            if (now - _lastReport >= 200)
            {
                _lastReport = now;
                string text = status != null ? status() : null;
                _view.SetOperationProgress(text ?? _title, progress != null ? progress() : 0f);
            }
            return IsCancelationRequested;
        }
    }
}
