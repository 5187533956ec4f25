// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the office
// queues from the session's "Queues" section ({Number, Name, Category, Pcc, Capacity, Locators}),
// their counts and pages, queue sign-in with remove / ignore / sign-out, and the LD booking list
// of the session's bookings placed on a queue (-Q/<n>) or counted (-D).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        private const int HighestQueue = 99;

        // LD/ALL, an optional creation window /C<from>[*<to>], an optional travel window /<from>[*<to>],
        // then -Q/<queue> (place the list on a queue) or -D (count it).
        private static readonly Regex LdEntryRx = new Regex(
            @"^LD/ALL(/C(?<cf>\d{1,2}[A-Z]{3})(\*(?<ct>\d{1,2}[A-Z]{3}))?)?(/(?<sf>\d{1,2}[A-Z]{3})(\*(?<st>\d{1,2}[A-Z]{3}))?)?(-Q/(?<q>\d+)|(?<d>-D))$",
            RegexOptions.IgnoreCase);

        private List<HostQueue> queues;
        private HostQueue signedInQueue;
        private int queuePosition;

        /// <summary>The queues of every office in the session, loaded from "Queues" on first use.</summary>
        private List<HostQueue> Queues
        {
            get
            {
                if (queues != null) return queues;
                queues = new List<HostQueue>();
                foreach (JObject raw in (Data["Queues"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    queues.Add(new HostQueue
                    {
                        Number = (int)raw["Number"],
                        Name = (string)raw["Name"] ?? string.Empty,
                        Category = (string)raw["Category"] ?? string.Empty,
                        Pcc = (string)raw["Pcc"] ?? Pcc,
                        Capacity = raw["Capacity"] != null ? (int)raw["Capacity"] : 0,
                        Locators = (raw["Locators"] as JArray ?? new JArray()).Select(l => l.ToString().Trim().ToUpperInvariant()).ToList()
                    });
                }
                return queues;
            }
        }

        /// <summary>Booking files listed per page of <see cref="ListBookingFilesOnQueue"/>.</summary>
        private int QueuePageSize
        {
            get { return Data["QueuePageSize"] != null ? (int)Data["QueuePageSize"] : 20; }
        }

        public override QueueListResponse ListQueues()
        {
            return ListQueues(Pcc);
        }

        /// <summary>The office's queues with their counts; the total counts every queue of the office.</summary>
        public override QueueListResponse ListQueues(string pcc)
        {
            List<HostQueue> own = Queues.Where(q => string.Equals(q.Pcc, pcc, StringComparison.OrdinalIgnoreCase))
                .OrderBy(q => q.Number).ToList();
            int total = own.Sum(q => q.Locators.Count);
            List<QueueItem> items = own.Select(q => new QueueItem
            {
                Pcc = q.Pcc,
                Number = q.Number.ToString(CultureInfo.InvariantCulture),
                Name = q.Name,
                CategoryCode = q.Category,
                TotalPnrCount = total,
                QueuePnrCount = q.Locators.Count,
                Categories = new ReadOnlyCollection<QueueCategory>(q.Category.Length == 0 ? new List<QueueCategory>()
                    : new List<QueueCategory> { new QueueCategory { Code = q.Category, Name = q.Name, PnrCount = q.Locators.Count, TotalPnrCount = q.Locators.Count } })
            }).ToList();
            return new QueueListResponse { Items = new ReadOnlyCollection<QueueItem>(items) };
        }

        /// <summary>
        /// A page of the booking files on one of the office's queues, leaving them on it: the first page
        /// when <paramref name="next"/> is false, else the page after the last one listed.
        /// </summary>
        public override ReadOnlyCollection<QueueBookingFile> ListBookingFilesOnQueue(int queueNumber, out bool moreBookingFiles, bool next)
        {
            HostQueue queue = FindQueue(queueNumber) ?? new HostQueue();
            queue.ListCursor = next ? queue.ListCursor + QueuePageSize : 0;
            List<QueueBookingFile> page = queue.Locators.Skip(queue.ListCursor).Take(QueuePageSize).Select(ListedFile).ToList();
            moreBookingFiles = queue.ListCursor + QueuePageSize < queue.Locators.Count;
            return new ReadOnlyCollection<QueueBookingFile>(page);
        }

        /// <summary>Signs in to a queue and opens its first booking file in the work area.</summary>
        public override BookingFile QueueSignIn(int queueNumber)
        {
            signedInQueue = FindQueue(queueNumber) ?? new HostQueue { Number = queueNumber, Pcc = Pcc };
            queuePosition = 0;
            return CurrentOnQueue();
        }

        /// <summary>Takes the current booking file off the queue and opens the next one.</summary>
        public override BookingFile QueueRemoveCurrentBookingFile()
        {
            HostQueue queue = SignedInQueue();
            if (queuePosition < queue.Locators.Count) queue.Locators.RemoveAt(queuePosition);
            return CurrentOnQueue();
        }

        /// <summary>Leaves the current booking file on the queue and opens the next one.</summary>
        public override BookingFile QueueIgnoreAndNextBookingFile()
        {
            HostQueue queue = SignedInQueue();
            if (queuePosition < queue.Locators.Count) queuePosition++;
            return CurrentOnQueue();
        }

        /// <summary>Leaves the queue; the booking file it had open is closed.</summary>
        public override void QueueSignOut()
        {
            SignedInQueue();
            signedInQueue = null;
            Open(string.Empty);
        }

        /// <summary>The reply to an LD entry, or null when the entry is not one.</summary>
        private List<string> AnswerQueues(string entry)
        {
            Match m = LdEntryRx.Match(entry);
            if (!m.Success) return null;
            DateTime createdFrom, createdTo, travelFrom, travelTo;
            if (!Window(m.Groups["cf"], m.Groups["ct"], false, out createdFrom, out createdTo)
                || !Window(m.Groups["sf"], m.Groups["st"], true, out travelFrom, out travelTo))
            {
                return new List<string> { "INVALID DATE RANGE" };
            }
            int number = 0;
            if (m.Groups["q"].Success && (!int.TryParse(m.Groups["q"].Value, out number) || number > HighestQueue))
            {
                return new List<string> { "INVALID QUEUE NUMBER" };
            }

            List<BookingFile> matched = Bookings.Where(b =>
                (string.IsNullOrEmpty(b.OwningAgencyPcc) || string.Equals(b.OwningAgencyPcc, Pcc, StringComparison.OrdinalIgnoreCase))
                && b.CreationDate.Date >= createdFrom && b.CreationDate.Date <= createdTo
                && (!m.Groups["sf"].Success || b.Segments.Any(s => s.StartDateTime.Date >= travelFrom && s.StartDateTime.Date <= travelTo)))
                .ToList();
            if (matched.Count == 0) return new List<string> { "NO MATCHING BOOKING FILES" };
            if (m.Groups["d"].Success) return new List<string> { "B.F. COUNT " + matched.Count.ToString(CultureInfo.InvariantCulture) };

            HostQueue queue = FindQueue(number);
            if (queue == null)
            {
                queue = new HostQueue { Number = number, Pcc = Pcc };
                Queues.Add(queue);
            }
            int placed = 0;
            foreach (BookingFile b in matched)
            {
                string locator = b.RecordLocator.ToUpperInvariant();
                if (!queue.Locators.Contains(locator))
                {
                    if (queue.Capacity > 0 && queue.Locators.Count >= queue.Capacity) break;
                    queue.Locators.Add(locator);
                }
                placed++;
            }
            return new List<string> { placed.ToString(CultureInfo.InvariantCulture) + " BOOKING FILES ON QUEUE " + number.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The days of an LD window; none given is every day. A day carries no year: a creation day is
        /// its latest date not after today, a travel day its first date not before today.
        /// </summary>
        private static bool Window(Group from, Group to, bool ahead, out DateTime first, out DateTime last)
        {
            first = DateTime.MinValue;
            last = DateTime.MaxValue;
            if (!from.Success) return true;
            if (!Day(from.Value, ahead, out first)) return false;
            if (!to.Success) last = first;
            else if (!Day(to.Value, ahead, out last)) return false;
            return first <= last;
        }

        private static bool Day(string token, bool ahead, out DateTime day)
        {
            if (!DateTime.TryParseExact(token.ToUpperInvariant(), "dMMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) return false;
            if (ahead && day < DateTime.Today) day = day.AddYears(1);
            if (!ahead && day > DateTime.Today) day = day.AddYears(-1);
            return true;
        }

        /// <summary>One of this office's queues, or null when none holds that number.</summary>
        private HostQueue FindQueue(int number)
        {
            if (number < 0 || number > HighestQueue) throw new InvalidOperationException("INVALID QUEUE NUMBER - " + number);
            return Queues.FirstOrDefault(q => q.Number == number && string.Equals(q.Pcc, Pcc, StringComparison.OrdinalIgnoreCase));
        }

        private HostQueue SignedInQueue()
        {
            if (signedInQueue == null) throw new InvalidOperationException("NOT SIGNED IN TO A QUEUE");
            return signedInQueue;
        }

        /// <summary>Opens the queue's current booking file in the work area; an empty one when the queue is done.</summary>
        private BookingFile CurrentOnQueue()
        {
            if (queuePosition >= signedInQueue.Locators.Count)
            {
                Open(string.Empty);
                return new BookingFile { IsEmpty = true, RecordLocator = string.Empty };
            }
            string locator = signedInQueue.Locators[queuePosition];
            Open(locator);
            return Find(locator) ?? new BookingFile { RecordLocator = locator };
        }

        /// <summary>A queue row: the locator, the first passenger as numbered in the booking, the first travel day.</summary>
        private QueueBookingFile ListedFile(string locator)
        {
            BookingFile bf = Find(locator);
            Person first = bf != null ? bf.Passengers.FirstOrDefault() : null;
            return new QueueBookingFile
            {
                RecordLocator = locator,
                TravelerName = first != null ? first.PassengerNumber.ToString(CultureInfo.InvariantCulture) + first.LastName + "/" + first.FirstName : string.Empty,
                TravelDate = bf != null && bf.Segments.Count > 0 ? bf.Segments.Min(s => s.StartDateTime.Date) : (DateTime?)null
            };
        }

        /// <summary>A queue of an office: its booking files in order, and where the listing has got to.</summary>
        private class HostQueue
        {
            public int Number;
            public string Name = string.Empty;
            public string Category = string.Empty;
            public string Pcc = string.Empty;
            public int Capacity;
            public List<string> Locators = new List<string>();
            public int ListCursor;
        }
    }
}
