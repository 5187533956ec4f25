// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the HMPR
// agency sales report, answered from the session's "Sales" lines of the day asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        // HMPR, then an optional day: 17DEC, /17DEC or /17DEC26.
        private static readonly Regex ReportEntryRx = new Regex(@"^HMPR\s*/?\s*(?<day>\d{1,2}[A-Z]{3}(\d{2})?)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The reply to an HMPR entry, or null when the entry is not one: a header with the PCC and
        /// the date, then one fixed-column line per sale of that day (ticket, locator, passenger
        /// 20 wide, carrier, SALE/VOID/EXCH/RFND, fare, taxes, total). A day without sales says so.
        /// </summary>
        private List<string> AnswerReport(string entry)
        {
            Match m = ReportEntryRx.Match(entry);
            DateTime day;
            if (!m.Success || !ReportDay(m.Groups["day"].Value.ToUpperInvariant(), out day)) return null;
            string date = day.ToString("ddMMMyy", CultureInfo.InvariantCulture).ToUpperInvariant();

            List<string> lines = new List<string>();
            foreach (JObject sale in (Data["Sales"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (((DateTime)sale["Date"]).Date != day) continue;
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1,-6} {2} {3,-2} {4,-4} {5,10:0.00} {6,9:0.00} {7,10:0.00}",
                    new string(((string)sale["TicketNumber"] ?? string.Empty).Where(char.IsDigit).ToArray()),
                    (string)sale["RecordLocator"],
                    ((string)sale["Passenger"] ?? string.Empty).PadRight(20).Substring(0, 20),
                    (string)sale["Carrier"],
                    KindCode((string)sale["Kind"]),
                    (double)sale["Fare"], (double)sale["Taxes"], (double)sale["Total"]));
            }
            if (lines.Count == 0) return new List<string> { "NO SALES  PCC " + Pcc + "  DATE " + date };

            lines.Insert(0, "AGENCY SALES REPORT  PCC " + Pcc + "  DATE " + date);
            lines.Insert(1, "TICKET        PNR    PASSENGER            CX KIND       FARE     TAXES      TOTAL");
            return lines;
        }

        /// <summary>The day of an HMPR modifier: none is today; a day without a year is its latest date not after today.</summary>
        private static bool ReportDay(string text, out DateTime day)
        {
            day = DateTime.Today;
            if (text.Length == 0) return true;
            if (DateTime.TryParseExact(text, "dMMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) return true;
            if (!DateTime.TryParseExact(text, "dMMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) return false;
            if (day > DateTime.Today) day = day.AddYears(-1);
            return true;
        }

        private static string KindCode(string kind)
        {
            switch ((kind ?? string.Empty).ToUpperInvariant())
            {
                case "EXCHANGE": return "EXCH";
                case "REFUND": return "RFND";
                default: return (kind ?? string.Empty).ToUpperInvariant();
            }
        }
    }
}
