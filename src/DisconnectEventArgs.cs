/*
 * Carries the time of a disconnect to handlers of a disconnect event.
 */
namespace RaldeRia
{
    public class DisconnectEventArgs : System.EventArgs
    {
        public System.DateTime IncidentTime { get; internal set; }

        /// <summary>
        /// Only code in this assembly can create these arguments.
        /// </summary>
        internal DisconnectEventArgs(System.DateTime d) => IncidentTime = d;
    }

    public delegate void DisconnectEventHandler(object sender, DisconnectEventArgs de);
}
