/*
 * Round-trips each appointments message type through its Send method and
 * MessageProcessor.GetMessage, and checks that every field comes back. GetMessageAction maps the
 * numeric Action attribute to an AppointmentsAction. Text that is not an AptsMsg, or whose
 * children fail to parse, yields Invalid or null instead of an exception.
 */
using System;
using System.Xml;
using AlnoLor;
using Xunit;

namespace AlnoLor.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// The Action attribute numbers 1 to 4 map to these four actions in this order.
        /// </summary>
        [Theory]
        [InlineData(1, AppointmentsAction.BookSlot)]
        [InlineData(2, AppointmentsAction.CancelSlot)]
        [InlineData(3, AppointmentsAction.ChangeSlotStatus)]
        [InlineData(4, AppointmentsAction.AppendSlot)]
        public void IncomingMessageIsParsedToItsAction(int number, AppointmentsAction action)
        {
            Assert.Equal(action, MessageProcessor.GetMessageAction($"<AptsMsg SessionId=\"1\" Action=\"{number}\" ClientIP=\"127.0.0.1\"><Slot Id=\"5\" /></AptsMsg>"));
        }

        [Fact]
        public void TextThatIsNotAnAppointmentsMessageIsInvalid()
        {
            // A root element other than AptsMsg is rejected both by the action lookup and by the
            // full parse.
            Assert.Equal(AppointmentsAction.Invalid, MessageProcessor.GetMessageAction("<Other />"));
            Assert.Null(MessageProcessor.GetMessage("<Other />"));
        }

        [Fact]
        public void MalformedMessageOfAKnownActionGivesNull()
        {
            // Action 3 is a status change. A non-numeric NewId makes the parse return null instead
            // of throwing.
            Assert.Null(MessageProcessor.GetMessage("<AptsMsg SessionId=\"1\" Action=\"3\" ClientIP=\"127.0.0.1\"><Slot Id=\"5\"><NewId>x</NewId></Slot></AptsMsg>"));
        }

        [Fact]
        public void BookingRoundTripsWithItsPatientAndSlots()
        {
            var start = new DateTime(2026, 3, 4, 9, 30, 0);
            // Only the arguments checked below are known to round-trip. The null notes argument
            // comes back as an empty string.
            var sent = new BookSlotMessage(12, 44, "Ada Lovelace", "Cough", null,
                new SlotInfo(900, start, start.AddMinutes(10)), 45, "LED", new DateTime(1980, 5, 6), true, null, 3, null, 0);

            // Send produces the message text, and GetMessage must return the concrete
            // BookSlotMessage type for the cast to succeed.
            var received = (BookSlotMessage)MessageProcessor.GetMessage(sent.Send());

            Assert.Equal(12, received.SessionId);
            Assert.Equal(44, received.PatientId);
            Assert.Equal(45, received.PatientNumber);
            Assert.Equal("Ada Lovelace", received.PatientName);
            Assert.Equal(new DateTime(1980, 5, 6), received.PatientDateOfBirth);
            Assert.True(received.PatientHasWarnings);
            Assert.Equal(3, received.NewSlotTypeId);
            Assert.Equal("", received.BookingNotes);
            var slot = Assert.Single(received.Slots);
            Assert.Equal(900, slot.SlotId);
            Assert.Equal(start, slot.StartDateTime);
            Assert.Equal(start.AddMinutes(10), slot.EndDateTime);
        }

        [Fact]
        public void BookingWithoutPatientHasNoPatientNumber()
        {
            var start = new DateTime(2026, 3, 4, 9, 30, 0);
            // A null patient id goes with a null patient number. The assignment-list and
            // list-entry ids, absent in the first booking test, are carried here.
            var sent = new BookSlotMessage(12, null, "Reserved", "Meeting", "notes", new SlotInfo(900, start, start), null, "", null, false, 7, null, 8, 0);

            var received = (BookSlotMessage)MessageProcessor.GetMessage(sent.Send());

            Assert.Null(received.PatientId);
            Assert.Null(received.PatientNumber);
            Assert.Equal(7, received.AssignmentListPatientScheduleId);
            Assert.Equal(8, received.ListEntryId);
            Assert.Equal("notes", received.BookingNotes);
        }

        [Fact]
        public void CancelRoundTripsWithItsSlotAndStartDate()
        {
            var start = new DateTime(2026, 3, 4, 9, 30, 0);

            // The cancel message is read back through its base type SlotMessage, and its one slot
            // keeps the cancelled id and start time.
            var received = (SlotMessage)MessageProcessor.GetMessage(new CancelSlotMessage(3, 77, 2, start, 0).Send());

            Assert.Equal(AppointmentsAction.CancelSlot, received.MessageAction);
            Assert.Equal(77, received.SlotId);
            var slot = Assert.Single(received.Slots);
            Assert.Equal(77, slot.SlotId);
            Assert.Equal(start, slot.StartDateTime);
        }

        [Fact]
        public void StatusChangeRoundTripsWithItsNewStatus()
        {
            var received = (ChangeSlotStatusMessage)MessageProcessor.GetMessage(new ChangeSlotStatusMessage(3, 78, 2, "Arrived", 0).Send());

            Assert.Equal(78, received.SlotId);
            Assert.Equal(2, received.NewStatusId);
            // Status text holding & and < must be escaped by Send, or GetMessage would fail and
            // the cast would throw on a null result.
            Assert.Equal(3, ((ChangeSlotStatusMessage)MessageProcessor.GetMessage(new ChangeSlotStatusMessage(3, 78, 3, "Late & waiting <5 min", 0).Send())).NewStatusId);
        }

        [Fact]
        public void BookingKeepsMarkupCharactersAndAnEmptyReason()
        {
            var start = new DateTime(2026, 3, 4, 9, 30, 0);
            // A null reason comes back as an empty string, while ampersands, angle brackets,
            // apostrophes and quotes survive in the name, notes and led-name fields.
            var sent = new BookSlotMessage(12, 44, "Smith & Jones", null, "BP < 140 & review", new SlotInfo(900, start, start), 44, "O'Neil \"Jo\"", null, false, null, null, null, 0);

            var received = (BookSlotMessage)MessageProcessor.GetMessage(sent.Send());

            Assert.Equal("Smith & Jones", received.PatientName);
            Assert.Equal("", received.Reason);
            Assert.Equal("BP < 140 & review", received.BookingNotes);
            Assert.Equal("O'Neil \"Jo\"", received.PatientLedName);
        }

        [Fact]
        public void AppendRoundTripsWithItsSlotXml()
        {
            // The slot XML has an id and a start but no end attribute.
            const string slotXml = "<SlotEl Id=\"79\" ST=\"2026-03-04 10:00\" />";

            var received = (AppendSlotMessage)MessageProcessor.GetMessage(new AppendSlotMessage(3, 79, slotXml, DateTime.Now).Send());

            Assert.Equal(slotXml, received.SlotXml);
            var slot = Assert.Single(received.Slots);
            Assert.Equal(79, slot.SlotId);
            Assert.Equal(new DateTime(2026, 3, 4, 10, 0, 0), slot.StartDateTime);
            // With no end in the slot XML, the end time is expected to be a fixed early date
            // rather than a copy of the start.
            Assert.Equal(new DateTime(1899, 12, 31), slot.EndDateTime);
        }

        [Fact]
        public void StatusMessageBuiltByTheFormattingHelperParses()
        {
            // String arguments built by the formatting helper must parse as a status change, with
            // the slot and status taken from the last two values.
            var received = (ChangeSlotStatusMessage)MessageProcessor.GetMessage(BelnoRaFormattingHelper.AppointmentMessage("4", "3", "80", "5"));

            Assert.Equal(80, received.SlotId);
            Assert.Equal(5, received.NewStatusId);
        }
    }
}
