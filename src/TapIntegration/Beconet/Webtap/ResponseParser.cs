/*
 * Splits a Webtap response into its first line and the rest. When the first line is exactly OK,
 * the rest is read as semicolon-delimited CSV whose header row is mapped onto T's properties.
 * ERROR throws WebtapErrorException carrying the rest of the body. Anything else, including an
 * empty body, where the first line is null, throws ApplicationException.
 */
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LorraVex.TapIntegration.Beconet.Webtap
{
    /// <summary>
    /// Parse Response from Webap to T, with 2 lines (default CRLF typo separated):
    /// OK or ERROR (first line)
    /// And the actual result
    /// </summary>
    public static class ResponseParser<T>
    {
        public static List<T> Parse(string body)
        {
            string firstLine;
            string rest;

            using (StringReader reader = new StringReader(body))
            {
                // ReadLine strips the line terminator, whether CRLF or LF, so the exact
                // comparisons below work for both.
                firstLine = reader.ReadLine();
                rest = reader.ReadToEnd();
            }

            if (firstLine == "OK")
            {
                using (StringReader reader = new StringReader(rest))
                {
                    using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                    {
                        csv.Configuration.Delimiter = ";";
                        // ToList forces the lazy GetRecords enumeration before the readers are
                        // disposed.
                        return csv.GetRecords<T>().ToList();
                    }
                }
            }
            else if (firstLine == "ERROR")
            {
                throw new WebtapErrorException(rest);
            }
            else
            {
                throw new ApplicationException("Unexpected error");
            }
        }
    }
}
