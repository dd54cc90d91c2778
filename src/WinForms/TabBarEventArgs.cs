using System;

namespace RALRAREX.WinForms
{
    /// <summary>
    /// Event data of a tab bar event: the tag of the tab concerned (null for none).
    /// </summary>
    public class TabBarEventArgs : EventArgs
    {
        public TabBarEventArgs(object tabObject)
        {
            TabObject = tabObject;
        }

        /// <summary>Tag of the tab the event is about.</summary>
        public object TabObject { get; }
    }
}
