/*
 * Converts a SmartTap TransactionData into the location path and timestamp of a TransactionRecord.
 */
using IO.Swagger.Model;
using System;
using System.Globalization;

namespace LorraVex.TapIntegration.Duijnen.SmartTap
{
    public static class ExtensionMethods
    {
        public static string GetLocationPath(this TransactionData rec)
        {
            // SmartTapIntegration calls this only after IsValidSalesRecord has confirmed that
            // StationId and Plu are not null.
            return $"{rec.StationId.Value}\\{rec.Plu.Value}";
        }

        public static DateTimeOffset GetTimestamp(this TransactionData rec)
        {
            // The text carries no offset, so AssumeUniversal reads it as UTC, with up to six
            // fractional-second digits.
            return DateTimeOffset.ParseExact(rec.CreatedAt, "yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }
    }
}
