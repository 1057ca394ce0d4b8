using System;
using System.Linq;

namespace CALCAPI
{
    /// <summary>
    /// Event arguments passed when data received from the CALC device has been processed.
    /// </summary>
    public class DataProcessedEventArgs : EventArgs {
        /// <summary>
        /// The received string from the CALC device after processing the data.
        /// </summary>
        public String ReceivedString { get; set; }

        /// <summary>
        /// The type of the received message.
        /// </summary>
        public ProcessedMessageType MessageType { get; set; }
    }
}
