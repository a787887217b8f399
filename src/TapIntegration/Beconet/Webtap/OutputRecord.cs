using System;
using System.Linq;

namespace LorraVex.TapIntegration.Beconet.Webtap
{
    /// <summary>
    /// One line of output from getOutput
    /// </summary>
    public class OutputRecord
    {
        /// <summary>
        /// Values of event_type; only Tap events become sales records.
        /// </summary>
        public const int EventType_Unknown = 0;
        public const int EventType_Tap = 1;
        public const int EventType_Rinse = 2;
        public const int EventType_Calibrate = 3;

        public int output_id { get; set; }
        public long timestamp { get; set; }
        public int hac_id { get; set; }
        public int session_id { get; set; }
        public int event_type { get; set; }
        public string tapmodule_name { get; set; }
        public int channel { get; set; }
        public int dosage { get; set; } // dosage id 0-9 relative to tapmodule
        public int amount { get; set; } // Volume that passed the flowmeter in module specific unit (msec), positive when tapping, negative when rinsing or calibrating

        /// <summary>
        /// timestamp is Unix seconds, giving a UTC offset.
        /// </summary>
        public DateTimeOffset GetTimestamp() { return DateTimeOffset.FromUnixTimeSeconds(timestamp); }

        /// <summary>
        /// Dosage identifier
        /// </summary>
        /// <returns>Identifier in format tapmodulename/channel/dosage</returns>
        public string LocationPath() { return $"{tapmodule_name}\\{channel}\\{dosage}"; }
    }
}
