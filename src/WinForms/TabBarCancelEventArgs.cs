using System.ComponentModel;

namespace RALRAREX.WinForms
{
    /// <summary>
    /// Event data of a tab bar event that can be cancelled.
    /// </summary>
    public class TabBarCancelEventArgs : CancelEventArgs
    {
        public TabBarCancelEventArgs(object tabObject)
        {
            TabObject = tabObject;
        }

        /// <summary>Tag of the tab the event is about.</summary>
        public object TabObject { get; }
    }
}
