using System;

namespace Calsafen.B2B.Model
{
    /// <summary>
    /// Event data carrying one flag that says whether to show or hide.
    /// </summary>
    public class ShowHideEventArgs : EventArgs
    {
        public ShowHideEventArgs(bool show)
        {
            Show = show;
        }

        public bool Show { get; }
    }
}
