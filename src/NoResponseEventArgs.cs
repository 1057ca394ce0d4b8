using System;

namespace CALCAPI {
    /// <summary>
    /// Event arguments passed when a query to the CALC device has timed out.
    /// </summary>
    public class NoResponseEventArgs : EventArgs {
        /// <summary>
        /// The request string of the query that has timed out.
        /// </summary>
        public String RequestString { get; set; }
    }
}
