/*
 * Receives status and progress as delegates, leaving their evaluation to implementations.
 */
using System;

namespace RALRAREX.Editor {
    public interface IProgressMonitor {

        bool Report(Func<string> status, Func<float> progress);
        bool IsCancelationRequested { get; }
    }
}
