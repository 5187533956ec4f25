using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// The on-demand sales report behind #FDHMPR: reads every page of the host's HMPR
    /// agency sales display, turns each ticket line into a sale, void, exchange or refund
    /// event, posts the full event set and sums the server's answer up in one line.
    /// </summary>
    internal static class SalesReportService
    {
        private const string MoreIndicator = ")>";
        private const int PageCap = 25;

        // Report date in a header line, e.g. 17DEC26.
        private static readonly Regex ReportDateRx = new Regex(@"\bDATE\s+(\d{2}[A-Z]{3}\d{2})\b", RegexOptions.IgnoreCase);

        // One ticket line: ticket, locator, passenger (20 wide), carrier, kind, fare, taxes, total.
        private static readonly Regex EventLineRx = new Regex(
            @"^(?<tkt>\d{13})\s(?<loc>[A-Z0-9]{6})\s(?<pax>.{20})\s(?<cx>[A-Z0-9]{2})\s(?<kind>SALE|VOID|EXCH|RFND)\s+(?<fare>-?\d+\.\d{2})\s+(?<tax>-?\d+\.\d{2})\s+(?<total>-?\d+\.\d{2})\s*$");

        public static string RunFromCommand(string modifier)
        {
            GalileoDesktopFactory factory = Helper.GetDesktopFactory();
            if (factory == null) return "Lorrefen sales report: no Galileo desktop factory — not signed in?";

            string command = "HMPR" + (modifier ?? string.Empty).Trim();
            List<string> lines = ReadAllPages(factory, command);

            DateTime reportDate = DateTime.Today;
            JArray events = new JArray();
            foreach (string line in lines)
            {
                Match d = ReportDateRx.Match(line);
                DateTime parsed;
                if (d.Success && DateTime.TryParseExact(d.Groups[1].Value.ToUpperInvariant(), "ddMMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    reportDate = parsed;
                }

                Match m = EventLineRx.Match(line);
                if (m.Success) events.Add(ToEvent(m));
            }

            string dateText = reportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (events.Count == 0) return "Lorrefen sales report " + dateText + ": no ticket lines in " + command + ".";

            SalesApiClient api = new SalesApiClient();
            JObject body = new JObject();
            body["pcc"] = Helper.ResolvePcc(factory);
            body["report_date"] = dateText;
            List<string> currencies = api.GetOrgSaleCurrencies();
            if (currencies.Count > 0) body["currency"] = currencies[0];
            body["events"] = events;

            SalesReportResult r = api.PostSalesReport(body);
            DiagnosticLog.Info("SalesReport.post", new { command, pcc = body["pcc"].ToString(), lines = events.Count, r.Ok, r.ErrorMessage, r.SalesReportId });
            if (!r.Ok) return "Lorrefen sales report " + dateText + ": POST FAILED — " + r.ErrorMessage;

            return "Lorrefen sales report " + dateText + ": " + r.LineCount + " line(s), "
                + r.Matched + " matched, " + r.Unmatched + " unmatched, "
                + r.Voids + " void(s), " + r.Exchanges + " exchange(s), " + r.Refunds + " refund(s), "
                + r.TicketsWithoutHmpr + " ticket(s) without HMPR"
                + (r.Replaced ? " — replaced the earlier report" : string.Empty) + ".";
        }

        /// <summary>The command's lines, then MD while the last line is the more indicator.</summary>
        private static List<string> ReadAllPages(GalileoDesktopFactory factory, string command)
        {
            List<string> all = new List<string>();
            string cmd = command;
            for (int page = 0; page < PageCap; page++)
            {
                ReadOnlyCollection<string> result = factory.SendTerminalCommand(cmd);
                if (result == null || result.Count == 0) break;
                bool more = result[result.Count - 1].Trim() == MoreIndicator;
                for (int i = 0; i < result.Count - (more ? 1 : 0); i++) all.Add(result[i]);
                if (!more) break;
                cmd = "MD";
            }
            return all;
        }

        private static JObject ToEvent(Match m)
        {
            JObject e = new JObject();
            e["kind"] = KindOf(m.Groups["kind"].Value);
            e["ticket_number"] = m.Groups["tkt"].Value;
            e["record_locator"] = m.Groups["loc"].Value;
            e["passenger_name"] = m.Groups["pax"].Value.Trim();
            e["carrier"] = m.Groups["cx"].Value;
            e["fare"] = double.Parse(m.Groups["fare"].Value, CultureInfo.InvariantCulture);
            e["taxes"] = double.Parse(m.Groups["tax"].Value, CultureInfo.InvariantCulture);
            e["total"] = double.Parse(m.Groups["total"].Value, CultureInfo.InvariantCulture);
            return e;
        }

        private static string KindOf(string code)
        {
            switch (code)
            {
                case "VOID": return "VOID";
                case "EXCH": return "EXCHANGE";
                case "RFND": return "REFUND";
                default: return "SALE";
            }
        }
    }
}
