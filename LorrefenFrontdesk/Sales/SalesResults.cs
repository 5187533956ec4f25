using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// The queue-config the server gives a PCC: whether and how this workstation sweeps,
    /// the LD window and scratch queue, and the active queues.
    /// </summary>
    internal class QueueConfig
    {
        public bool SweepEnabled = true;
        public bool LeaseGranted;
        public bool BaselineDone;
        public int SweepIntervalMinutes;
        public string SweepMode = string.Empty;
        public int ScratchQueue;
        public string LdWindowStart = string.Empty;
        public string LdWindowEnd = string.Empty;
        public string LeaseRefusedReason = string.Empty;
        public List<int> ActiveQueues = new List<int>();

        /// <summary>Timer sweeps run unless the mode is MANUAL.</summary>
        public bool IsAutoMode
        {
            get { return !string.Equals(SweepMode, "MANUAL", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsActive(int queueNumber)
        {
            return ActiveQueues.Contains(queueNumber);
        }
    }

    /// <summary>
    /// The server's answer to a queue-events post.
    /// </summary>
    internal class SweepPostResult
    {
        public bool Ok;
        public string ErrorMessage;
        public bool Baseline;
        public int Opened;
        public int Bumped;
        public int Cleared;
        public int QueuesBaselined;
        public int ActivitiesEmitted;
        public int Known;
        public int Unknown;

        /// <summary>The counts as one line of text.</summary>
        public string Summary
        {
            get
            {
                return (Baseline ? "baseline, " : string.Empty)
                    + Opened + " opened, " + Bumped + " bumped, " + Cleared + " cleared, "
                    + QueuesBaselined + " queue(s) baselined, " + ActivitiesEmitted + " activit(ies), "
                    + Known + " known, " + Unknown + " unknown";
            }
        }
    }

    /// <summary>
    /// The server's answer to a fare-shop-options post.
    /// </summary>
    internal class FareShopResult
    {
        public int QuoteId;
        public bool Success;
        public int Created;
        public List<int> QuoteOptionIds = new List<int>();
        public string ErrorCode;
        public string ErrorMessage;
    }

    /// <summary>
    /// The server's answer to a book-option post (book or price only).
    /// </summary>
    internal class BookResult
    {
        public string RecordLocator;
        public bool Success;
        public int BookingId;
        public string RepriceStatus;
        public int Passengers;
        public string ErrorCode;
        public string ErrorMessage;
        public bool RepriceBlocked;
    }

    /// <summary>
    /// A passenger as the book request and the seed carry it.
    /// </summary>
    internal class PassengerRef
    {
        public string Name;
        public string PassengerType;
        public string Title;
        public string FirstName;
        public string LastName;
        public string Email;
        public string Phone;
    }

    /// <summary>
    /// The server's answer to an LD snapshot post.
    /// </summary>
    internal class LdSnapshotResult
    {
        public bool Ok;
        public string ErrorMessage;
        public int GdsOnly;
        public int DeadInLorrefen;
        public int MissingFromGds;
        public int Resolved;
        public List<string> AttributeLocators = new List<string>();
    }

    /// <summary>
    /// The server's answer to an LD attribution post.
    /// </summary>
    internal class LdAttributionResult
    {
        public bool Ok;
        public string ErrorMessage;
        public int Attributed;
    }

    /// <summary>
    /// The server's answer to a sales-report post.
    /// </summary>
    internal class SalesReportResult
    {
        public bool Ok;
        public string ErrorMessage;
        public string Status;
        public int SalesReportId;
        public int LineCount;
        public int Matched;
        public int Unmatched;
        public int Voids;
        public int Exchanges;
        public int Refunds;
        public int TicketsWithoutHmpr;
        public bool Replaced;
    }

    /// <summary>
    /// One itinerary captured from the GDS, as SeedBuilder shapes it into the page's seed.
    /// </summary>
    internal class CapturedItinerary
    {
        public string RecordLocator;
        public string Pcc;
        public JObject Pnr;
        public string Origin;
        public string Destination;
        public PaxMix PaxMix;
        public List<PassengerRef> Passengers = new List<PassengerRef>();
        public OptionMoney SuggestedMoney;
        public string Currency;
        public JArray FareQuotes;
    }

    /// <summary>
    /// Passenger counts by type.
    /// </summary>
    internal class PaxMix
    {
        public int Adults;
        public int Children;
        public int Infants;
    }

    /// <summary>
    /// Fare money: base, taxes and total.
    /// </summary>
    internal class OptionMoney
    {
        public double BaseFare;
        public double Taxes;
        public double TotalFare;
    }
}
