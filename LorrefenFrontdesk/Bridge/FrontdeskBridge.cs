using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using Lorrefen.Frontdesk.DataLayer;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.TravMis.Bridge;
using Lorrefen.TravMis.Common;
using Lorrefen.TravMis.Mis;
using Lorrefen.TravMis.Seed;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;

namespace Lorrefen.Frontdesk.Bridge
{
    /// <summary>
    /// The object the Frontdesk page binds as "callbackobj": sign-in details, the seed
    /// of the open booking, fare-shop options, price-only and book with a live reprice,
    /// the worklist's sweep and closing the window. Every method takes and returns JSON
    /// text; a failure comes back as {"error": …}.
    /// </summary>
    public class FrontdeskBridge
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>Raised on the window's thread when the page asks to close.</summary>
        public event Action OnCloseRequested;

        /// <summary>The sign-in details the page needs, as the TravMIS page gets them.</summary>
        public string GetAuthInfo()
        {
            return new MisBridge().GetAuthInfo();
        }

        /// <summary>The booking-input seed of the booking or itinerary open in the work area.</summary>
        public string GetSeed()
        {
            try
            {
                BookingFile bf = Helper.GetBookingFile();
                if (bf == null || bf.IsEmpty) return Error("No booking file open");
                return SeedBuilder.BuildSeed(Capture(bf)).ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FrontdeskBridge.GetSeed", ex);
                return Error(ex.Message);
            }
        }

        /// <summary>Posts a fare-shop quote's options: {"quote_id": n, "options": [...]}.</summary>
        public string PushOptions(string requestJson)
        {
            try
            {
                JObject request = JObject.Parse(requestJson);
                List<JObject> options = (request["options"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                FareShopResult r = new SalesApiClient().PushOptions(request["quote_id"].Value<int>(), options);
                if (!r.Success) return Error(r.ErrorMessage, r.ErrorCode);
                return new JObject
                {
                    ["quote_id"] = r.QuoteId,
                    ["created"] = r.Created,
                    ["quote_option_ids"] = new JArray(r.QuoteOptionIds)
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FrontdeskBridge.PushOptions", ex);
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Re-prices the open booking in the stored option's currency and sends the price
        /// only: {"quote_option_id": n}. When the host prices nothing or in another
        /// currency the stored fare is kept.
        /// </summary>
        public string PriceOnly(string requestJson)
        {
            try
            {
                int optionId = JObject.Parse(requestJson)["quote_option_id"].Value<int>();
                SalesApiClient api = new SalesApiClient();
                GalileoLiveReprice.Result r = Reprice(api, optionId, Helper.GetBookingFile());
                GalileoLiveReprice.Result fare = Comparable(r) ? r : null;
                BookResult b = api.RepriceOnly(optionId, fare != null ? (JToken)fare.Total : JValue.CreateNull(),
                    Date(fare?.TicketBy), fare?.BaseFare, fare?.Taxes, fare?.Currency);
                return BookReply(b, r);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FrontdeskBridge.PriceOnly", ex);
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Re-prices the open booking, then books the option for it:
        /// {"quote_option_id": n, "booking_id": n?}. A reprice block applies nothing.
        /// </summary>
        public string BookOption(string requestJson)
        {
            try
            {
                JObject request = JObject.Parse(requestJson);
                int optionId = request["quote_option_id"].Value<int>();
                int? bookingId = request["booking_id"] != null && request["booking_id"].Type == JTokenType.Integer
                    ? request["booking_id"].Value<int>() : (int?)null;

                BookingFile bf = Helper.GetBookingFile();
                if (bf == null || bf.IsEmpty) return Error("No booking file open");

                SalesApiClient api = new SalesApiClient();
                GalileoLiveReprice.Result r = Reprice(api, optionId, bf);
                GalileoLiveReprice.Result fare = Comparable(r) ? r : null;
                BookResult b = api.BookOption(optionId, fare?.Total, bf.RecordLocator,
                    Capture(bf).Passengers, PluginAuth.Instance.EntityId, bookingId,
                    Date(fare?.TicketBy), fare?.BaseFare, fare?.Taxes, fare?.Currency);
                return BookReply(b, r);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FrontdeskBridge.BookOption", ex);
                return Error(ex.Message);
            }
        }

        /// <summary>The worklist's "Run now": a manual queue sweep, returning its text.</summary>
        public string RunQueueSweep()
        {
            try
            {
                return new JObject { ["text"] = new QueueSweepService().RunPass(true).Text }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FrontdeskBridge.RunQueueSweep", ex);
                return Error(ex.Message);
            }
        }

        public void CloseWindow()
        {
            try
            {
                Action handler = OnCloseRequested;
                if (handler == null) return;
                if (dispatcher.CheckAccess()) handler();
                else dispatcher.BeginInvoke(handler);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FrontdeskBridge.CloseWindow", ex);
            }
        }

        /// <summary>The live reprice of the booking in the option's stored currency.</summary>
        private static GalileoLiveReprice.Result Reprice(SalesApiClient api, int optionId, BookingFile bf)
        {
            JObject context = api.GetQuoteOptionContext(optionId);
            string currency = context != null && context["currency"] != null ? context["currency"].ToString() : null;
            return GalileoLiveReprice.Reprice(bf, currency);
        }

        private static bool Comparable(GalileoLiveReprice.Result r)
        {
            return r != null && !r.CurrencyMismatch;
        }

        private static string Date(DateTime? d)
        {
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        }

        private static string BookReply(BookResult b, GalileoLiveReprice.Result r)
        {
            if (!b.Success)
            {
                JObject error = JObject.Parse(Error(b.ErrorMessage, b.ErrorCode));
                error["reprice_blocked"] = b.RepriceBlocked;
                return error.ToString(Formatting.None);
            }
            return new JObject
            {
                ["booking_id"] = b.BookingId,
                ["record_locator"] = b.RecordLocator,
                ["reprice_status"] = b.RepriceStatus,
                ["passengers"] = b.Passengers,
                ["repriced"] = Comparable(r),
                ["currency_mismatch"] = r != null && r.CurrencyMismatch,
                ["repriced_total"] = Comparable(r) ? r.Total : (double?)null,
                ["repriced_currency"] = r != null ? r.Currency : null
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Captures the open booking as an itinerary: its extracted PNR, locator and PCC,
        /// origin and destination, passengers, and its filed fares as the suggested money
        /// and the fare quotes.
        /// </summary>
        private static CapturedItinerary Capture(BookingFile bf)
        {
            Utils utils = new Utils();
            utils.GetAgencyInformation();
            JObject pnr = new PnrExtractor(bf, utils).Extract()["pnr"] as JObject ?? new JObject();

            CapturedItinerary cap = new CapturedItinerary();
            cap.RecordLocator = bf.RecordLocator;
            cap.Pcc = utils.AgencyPCC;
            cap.Pnr = pnr;

            JArray air = pnr["air_segments"] as JArray ?? new JArray();
            if (air.Count > 0)
            {
                cap.Origin = CodeOf(air[0]["origin"]);
                cap.Destination = CodeOf(air[air.Count - 1]["destination"]);
            }
            try
            {
                string destination = bf.GetIataDestination()?.Code;
                if (!string.IsNullOrEmpty(destination)) cap.Destination = destination;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("FrontdeskBridge.Capture", "GetIataDestination threw — last arrival kept: " + ex.Message);
            }

            cap.PaxMix = new PaxMix();
            foreach (JObject p in (pnr["passengers"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string last = (string)p["last_name"] ?? "";
                string first = (string)p["first_name"] ?? "";
                string title = (string)p["prefix"] ?? "";
                string type = BookingSyncService.MapPtc((string)p["passenger_type"]);
                if (type == "CHD") cap.PaxMix.Children++;
                else if (type == "INF") cap.PaxMix.Infants++;
                else cap.PaxMix.Adults++;
                cap.Passengers.Add(new PassengerRef
                {
                    Name = BookingSyncService.ComposePassengerName(last, first, title),
                    PassengerType = type,
                    Title = title,
                    FirstName = first,
                    LastName = last,
                    Email = (string)p["email"],
                    Phone = (string)p["phone"]
                });
            }

            JArray fares = FiledFareReader.Read(bf);
            cap.FareQuotes = fares;
            cap.SuggestedMoney = new OptionMoney();
            foreach (JObject fare in fares.OfType<JObject>())
            {
                int count = Math.Max(1, (fare["passenger_numbers"] as JArray ?? new JArray()).Count);
                cap.SuggestedMoney.BaseFare += count * (double)fare["base"];
                cap.SuggestedMoney.Taxes += count * (double)fare["taxes"];
                if (string.IsNullOrEmpty(cap.Currency)) cap.Currency = (string)fare["currency"];
            }
            cap.SuggestedMoney.TotalFare = cap.SuggestedMoney.BaseFare + cap.SuggestedMoney.Taxes;
            return cap;
        }

        private static string CodeOf(JToken location)
        {
            JObject o = location as JObject;
            return o != null ? (string)o["code"] ?? "" : (location == null ? "" : location.ToString());
        }

        private static string Error(string message, string code = null)
        {
            JObject error = new JObject { ["error"] = message };
            if (!string.IsNullOrEmpty(code)) error["code"] = code;
            return error.ToString(Formatting.None);
        }
    }
}
