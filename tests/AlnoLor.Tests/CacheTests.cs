/*
 * These tests feed AltatecWebAppointmentCache the XML replies it would receive for booked, arrived
 * and sent-in patients, then read back the XML it builds for each appointment type and check which
 * slot ids appear. Other tests send cancel, status-change and booking messages to the cache's own
 * port over loopback. Because that delivery is asynchronous, those tests poll with WaitFor before
 * asserting. The last test drives MessageReceiver and MessageSender directly to check how the
 * receiver filters by sender.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using AlnoLor;
using Xunit;
using AppointmentType = AlnoLor.AltatecWebAppointmentCache.AppointmentType;

namespace AlnoLor.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// Each cache or receiver takes the next port through Interlocked.Increment, so tests that
        /// run in parallel never listen on the same port. The first port used is 47901, because the
        /// increment happens before use.
        /// </summary>
        private static int nextPort = 47900;

        private static AltatecWebAppointmentCache NewCache()
        {
            return new AltatecWebAppointmentCache("127.0.0.1", Interlocked.Increment(ref nextPort));
        }

        /// <summary>A GetBookedPatients-style reply holding one booking per slot, each at its time.</summary>
        private static string Bookings(params Tuple<int, DateTime>[] slots)
        {
            var booked = "";
            foreach (var slot in slots)
            {
                // SessionId is always DBID plus 1000, so slot 5 carries session 1005, as
                // UpdateAppointmentStatusMovesTheSlotAndGivesItsSession expects. Date and Time are
                // written separately to the minute, so seconds are lost.
                booked += $"<Booked><Appointment><ID><DBID>{slot.Item1}</DBID></ID><SessionId>{slot.Item1 + 1000}</SessionId>" +
                          $"<Date>{slot.Item2:yyyy-MM-dd}</Date><Time>{slot.Item2:HH:mm}</Time></Appointment></Booked>";
            }
            // Every reply has one session holder with DBID 9 named "Dr Who". Its DBID is why
            // SlotIds has to filter by parent element.
            return "<BookedPatients xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"><BookedList>" + booked +
                   "</BookedList><SessionHolderList><SessionHolder><DBID>9</DBID><Name>Dr Who</Name></SessionHolder></SessionHolderList></BookedPatients>";
        }

        private static Tuple<int, DateTime> Slot(int id, double minutesFromNow)
        {
            // Times are relative to local DateTime.Now. A slot 30 minutes out therefore stays
            // inside a 60-minute window for the length of the test.
            return Tuple.Create(id, DateTime.Now.AddMinutes(minutesFromNow));
        }

        private static XmlDocument Build(AltatecWebAppointmentCache cache, AppointmentType type)
        {
            var doc = new XmlDocument();
            // With 60 and 60, the first test shows which slots are kept: slots 30 minutes before
            // and after now appear, and slots 120 minutes away do not.
            doc.LoadXml(cache.BuildAppointmentCacheXML(type, 60, 60));
            return doc;
        }

        private static string[] SlotIds(XmlDocument doc)
        {
            var ids = doc.GetElementsByTagName("DBID");
            var result = new System.Collections.Generic.List<string>();
            foreach (XmlNode id in ids)
            {
                // DBID also appears under SessionHolder, so only DBIDs whose parent is ID count as
                // slot ids.
                if (id.ParentNode.Name == "ID") result.Add(id.InnerText);
            }
            return result.ToArray();
        }

        /// <summary>
        /// This polls every 50 ms and gives up after 5 seconds without failing. The assertion that
        /// follows reports a timeout.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(50);
        }

        [Fact]
        public void RefreshedBookingsInTheTimeWindowAreBuiltWithTheSessionHolders()
        {
            var cache = NewCache();
            // Slots 1 and 2 lie 30 minutes either side of now, inside the window. Slots 3 and 4
            // lie 120 minutes away, outside it. Outcome 1 is expected when slots are found.
            cache.RefeshBookedPatientsCache(Bookings(Slot(1, -30), Slot(2, 30), Slot(3, -120), Slot(4, 120)), 60);

            var doc = Build(cache, AppointmentType.BookedAppointments);

            Assert.Equal(new[] { "1", "2" }, SlotIds(doc));
            Assert.Equal("1", doc.GetElementsByTagName("Outcome")[0].InnerText);
            Assert.Equal("Dr Who", doc.GetElementsByTagName("Name")[1].InnerText);
        }

        [Fact]
        public void WrappedReplyGivesItsSessionHolders()
        {
            var cache = NewCache();
            // The same bookings, wrapped in EWDS/ResponseBody/Content, must still give the session
            // holder's name.
            cache.RefeshBookedPatientsCache("<EWDS><ResponseBody><Content>" + Bookings(Slot(1, 0)) + "</Content></ResponseBody></EWDS>", 60);

            Assert.Equal("Dr Who", Build(cache, AppointmentType.BookedAppointments).GetElementsByTagName("Name")[1].InnerText);
        }

        [Fact]
        public void StatusChangesArrivingWhileTheCacheIsBuiltAreAllKept()
        {
            var cache = NewCache();
            cache.RefeshBookedPatientsCache(Bookings(Enumerable.Range(1, 100).Select(id => Slot(id, 0)).ToArray()), 60);

            // Each message sets status 2 on one slot, which this test expects to move it to
            // arrived. A 1 ms pause spreads the 100 messages over the builds.
            var sender = new Thread(() => { for (var id = 1; id <= 100; id++) { cache.SendMessage(new ChangeSlotStatusMessage(1, id, 2, null, 0).Send()); Thread.Sleep(1); } });
            sender.Start();
            while (sender.IsAlive) Build(cache, AppointmentType.BookedAppointments);

            WaitFor(() => SlotIds(Build(cache, AppointmentType.ArrivedAppointment)).Length == 100);
            Assert.Equal(100, SlotIds(Build(cache, AppointmentType.ArrivedAppointment)).Length);
        }

        [Fact]
        public void EmptyWindowGivesOutcomeThreeAndNoSessionHolders()
        {
            var cache = NewCache();
            // A slot 300 minutes out lies outside the window. The build then gives Outcome 3 and
            // leaves out SessionHolderList entirely.
            cache.RefeshBookedPatientsCache(Bookings(Slot(1, 300)), 60);

            var doc = Build(cache, AppointmentType.BookedAppointments);

            Assert.Empty(SlotIds(doc));
            Assert.Equal("3", doc.GetElementsByTagName("Outcome")[0].InnerText);
            Assert.Empty(doc.GetElementsByTagName("SessionHolderList"));
        }

        [Fact]
        public void RefreshReplacesOnlyTheBookingsOfItsOwnType()
        {
            var cache = NewCache();
            cache.RefeshBookedPatientsCache(Bookings(Slot(1, 0)), 60);
            cache.RefeshArrivedPatientsCache(Bookings(Slot(2, 0)), 60);
            cache.RefeshBookedPatientsCache(Bookings(Slot(3, 0)), 60);
            // A null reply for sent-in must leave that list empty, without touching booked or
            // arrived.
            cache.RefeshSentInPatientsCache(null, 60);

            Assert.Equal(new[] { "3" }, SlotIds(Build(cache, AppointmentType.BookedAppointments)));
            Assert.Equal(new[] { "2" }, SlotIds(Build(cache, AppointmentType.ArrivedAppointment)));
            Assert.Empty(SlotIds(Build(cache, AppointmentType.SentInApppointments)));
        }

        [Fact]
        public void ForceCacheRefreshFollowsTheMarkerOfEachType()
        {
            var cache = NewCache();
            // A type that has never been refreshed always needs a refresh, even with 0.
            Assert.True(cache.ForceCacheRefresh(AppointmentType.BookedAppointments, 0));

            cache.RefeshBookedPatientsCache(Bookings(Slot(1, 0)), 60);

            // After a refresh with 60, asking with 30 gives false and asking with 90 gives true.
            // Arrived was never refreshed, so it still gives true. The undefined type 9 must throw
            // SystemException.
            Assert.False(cache.ForceCacheRefresh(AppointmentType.BookedAppointments, 30));
            Assert.True(cache.ForceCacheRefresh(AppointmentType.BookedAppointments, 90));
            Assert.True(cache.ForceCacheRefresh(AppointmentType.ArrivedAppointment, 0));
            Assert.Throws<SystemException>(() => cache.ForceCacheRefresh((AppointmentType)9, 0));
        }

        [Fact]
        public void UpdateAppointmentStatusMovesTheSlotAndGivesItsSession()
        {
            var cache = NewCache();
            cache.RefeshBookedPatientsCache(Bookings(Slot(5, 0)), 60);

            cache.UpdateAppointmentStatus(5, 3, out long sessionId);
            // Slot 6 is not cached, so it gives session 0 without throwing.
            cache.UpdateAppointmentStatus(6, 2, out long unknownSession);

            Assert.Equal(1005, sessionId);
            Assert.Equal(0, unknownSession);
            Assert.Empty(SlotIds(Build(cache, AppointmentType.BookedAppointments)));
            // Status 3 moves slot 5 out of booked and into sent-in.
            Assert.Equal(new[] { "5" }, SlotIds(Build(cache, AppointmentType.SentInApppointments)));
        }

        [Theory]
        [InlineData(30, 60)]
        [InlineData(300, 540)]
        public void GetMinutesWithinDoublesUpToFourHoursMore(int minutes, int expected)
        {
            Assert.Equal(expected, NewCache().GetMinutesWithin(minutes));
        }

        [Fact]
        public void CancelSentOnLoopbackRemovesTheSlot()
        {
            var cache = NewCache();
            cache.RefeshBookedPatientsCache(Bookings(Slot(7, 0), Slot(8, 0)), 60);

            // Send() turns the message into the text that SendMessage delivers to the cache's
            // port. Slot 7 should disappear and slot 8 should remain.
            cache.SendMessage(new CancelSlotMessage(1, 7, 1, DateTime.Now, 0).Send());

            WaitFor(() => SlotIds(Build(cache, AppointmentType.BookedAppointments)).Length == 1);
            Assert.Equal(new[] { "8" }, SlotIds(Build(cache, AppointmentType.BookedAppointments)));
        }

        [Fact]
        public void StatusChangeSentOnLoopbackMovesTheSlot()
        {
            var cache = NewCache();
            cache.RefeshBookedPatientsCache(Bookings(Slot(7, 0)), 60);

            // Status 12 is expected to move the slot to sent-in, as status 3 does through
            // UpdateAppointmentStatus.
            cache.SendMessage(new ChangeSlotStatusMessage(1, 7, 12, null, 0).Send());

            WaitFor(() => SlotIds(Build(cache, AppointmentType.SentInApppointments)).Length == 1);
            Assert.Equal(new[] { "7" }, SlotIds(Build(cache, AppointmentType.SentInApppointments)));
        }

        [Fact]
        public void BookingSentOnLoopbackForcesAnEarlierRefresh()
        {
            var cache = NewCache();
            cache.RefeshBookedPatientsCache(Bookings(Slot(7, 0)), 60);
            var start = DateTime.Now.AddMinutes(10);

            // Without this booking, ForceCacheRefresh with 30 would give false just after a
            // refresh with 60, as the earlier test shows. A booking 10 minutes ahead must make it
            // give true.
            cache.SendMessage(new BookSlotMessage(1, 44, "Ada", "Cough", null, new SlotInfo(9, start, start.AddMinutes(10)), 44, "", null, false, null, null, null, 0).Send());

            WaitFor(() => cache.ForceCacheRefresh(AppointmentType.BookedAppointments, 30));
            Assert.True(cache.ForceCacheRefresh(AppointmentType.BookedAppointments, 30));
        }

        [Fact]
        public void ReceiverChecksTheSenderUnlessTold()
        {
            var port = Interlocked.Increment(ref nextPort);
            var received = "";
            var receiver = new MessageReceiver(port, "127.0.0.2");
            receiver.MessageReceived += (sender, e) => received += e.Message;
            receiver.Start();

            new MessageSender(port, "127.0.0.1").SendMessage("first");
            // The pause lets "first" arrive and be rejected before the checks are switched off.
            // Otherwise a slow delivery could be let through and received would become
            // "firstsecond".
            Thread.Sleep(300);
            receiver.IgnoreAppServerChecks = true;
            new MessageSender(port, "127.0.0.1").SendMessage("second");

            WaitFor(() => received.Length > 0);
            Assert.Equal("second", received);
        }
    }
}
