/*
 * Event data carrying one integer progress value, stored exactly as given with no range check.
 */
using System;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int _progress)
        {
            this.Progress = _progress;
        }

        public int Progress;
    }
}
