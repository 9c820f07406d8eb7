/*
 * Defines handler signatures and argument types for warning, fault and error events; internal
 * setters let only this assembly fill in the arguments, which subscribers can only read.
 */
using System;

namespace RaldeRia
{
    public delegate void WarningEventHandler(object sender, WarningEventArgs e);
    public delegate void FaultEventHandler(object sender, FaultEventArgs e);
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

    public class FaultEventArgs : EventArgs
    {
				public DCS_100.Channel FaultedChannel { get; internal set; }
    }

    public class WarningEventArgs : EventArgs
    {
        /// <summary>
        /// Nullable, so a warning may name no channel, unlike a fault.
        /// </summary>
        public DCS_100.Channel? IncidentChannel { get; internal set; }

        public string Message { get; internal set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public DCS_100.Channel? IncidentChannel { get; internal set; }
    }
}
