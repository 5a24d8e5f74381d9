/*
 * Event data giving a keyboard height both absolutely and as a percentage.
 */
using System;

namespace Calsafen.B2B.Services.Keyboard
{
    public class KeyboardEventArgs : EventArgs
    {
        public double Height { get; set; }
        public double PercentHeight { get; set; }
    }
}
