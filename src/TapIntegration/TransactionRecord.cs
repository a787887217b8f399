using System;

namespace LorraVex.TapIntegration
{
    /// <summary>
    /// Cash system agnostic transaction record
    /// </summary>
    public class TransactionRecord
    {
        /// <summary>
        /// Date and time of sale
        /// </summary>
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Interpretation is specific per integration
        /// </summary>
        public string LocationPath { get; set; }

        /// <summary>
        /// Number of items sold
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Unconverted input
        /// </summary>
        public string RawInput { get; set; }
    }
}
