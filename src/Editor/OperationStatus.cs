using System;

namespace RALRAREX.Editor
{
    /// <summary>
    /// A status of the operation running on a view: a message, a progress or an error.
    /// </summary>
    public class OperationStatus
    {
        public OperationStatus(string status, bool isProgress, float progress, bool isError, Exception exception)
        {
            Status = status;
            IsProgress = isProgress;
            Progress = progress;
            IsError = isError;
            Exception = exception;
        }

        public string Status { get; }

        public bool IsProgress { get; }

        /// <summary>Fraction done, 0..1.</summary>
        public float Progress { get; }

        public bool IsError { get; }

        public Exception Exception { get; }
    }
}
