using System;

namespace CALCAPI {
    /// <summary>
    /// Event arguments passed when the connection status of the CALC device changes.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs {
        /// <summary>
        /// The updated connection status of the CALC device.
        /// </summary>
        public ConnectionStatus connectionStatus { get; set; }
    }
}
