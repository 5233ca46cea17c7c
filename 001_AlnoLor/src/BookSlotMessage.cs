/*
 * Carries a slot booking between machines. One constructor reads the patient, reason, notes,
 * optional ids and slot list out of a received message, and the other takes the same values from a
 * caller. GetMessageDetails writes them back in the element layout the receiving constructor
 * expects. On the wire a patient id of -1 stands for no patient, and null ids and numbers are
 * written as -1 so the round trip restores them. Parsed slots are exposed both through SlotIds and
 * through the base Slots list, which the cache's booking handler reads for start times.
 */
using System;
using System.Xml;
using System.Text;
using System.Security;
using System.Collections.Generic;

namespace AlnoLor
{
    public sealed class BookSlotMessage : SlotMessage
    {
        #region Class Fields
        /// <summary>
        /// On the receiving side this is the same list object that is assigned to the base Slots
        /// property.
        /// </summary>
        private List<SlotInfo> slotIds;

        private int? patientId;
        private string patientName;
        private int? patientNumber;
        private string patientLedName;
        private DateTime? patientDateOfBirth;


        private string bookingNotes;
        private string reason;

        private bool patientHasWarnings;
        private int? newSlotTypeId;
        private int? listEntryId;
        private int? assignmentListPatientScheduleId;
        #endregion

        #region Class Constructors
        /// <summary>
        /// Needs a Patient element with an Id attribute and a Name child, a BookingNotes element
        /// and a Slots element, or the lookups throw. Reason, LED and the three id elements are
        /// optional.
        /// </summary>
        internal BookSlotMessage(XmlDocument messageXml)
            : base(messageXml)
        {
            this.patientId = int.Parse(this.slotNode["Patient"].Attributes["Id"].Value);
            // Id -1 means no patient: the id and number become null, and the PNum, DOB and
            // HasWarnings attributes are ignored.
            if (this.patientId == -1)
            {
                this.patientId = null;
                this.patientNumber = null;
            }
            else
            {
                if (this.slotNode["Patient"].Attributes["PNum"] != null)
                {
                    this.patientNumber = int.Parse(this.slotNode["Patient"].Attributes["PNum"].Value);
                }
                else
                {
                    // Without PNum, the patient number falls back to the patient id; for example,
                    // Id 42 gives number 42.
                    this.patientNumber = this.patientId;
                }
                // An empty DOB attribute leaves the date of birth null instead of reaching
                // DateTime.Parse.
                if (this.slotNode["Patient"].Attributes["DOB"] != null && this.slotNode["Patient"].Attributes["DOB"].Value.Length > 0)
                {
                    this.patientDateOfBirth = DateTime.Parse(this.slotNode["Patient"].Attributes["DOB"].Value);
                }

                if (this.slotNode["Patient"].Attributes["HasWarnings"] != null)
                {
                    // Only the text 1 counts as true; any other value, or a missing attribute,
                    // leaves the flag false.
                    this.patientHasWarnings = this.slotNode["Patient"].Attributes["HasWarnings"].Value == "1";
                }

                if (this.slotNode["Patient"].Attributes["HasWarnings"] != null)
                {
                    this.patientHasWarnings = this.slotNode["Patient"].Attributes["HasWarnings"].Value == "1";
                }


            }
            this.patientName = this.slotNode["Patient"]["Name"].InnerText;
            this.reason = this.slotNode["Reason"] != null ? this.slotNode["Reason"].InnerText : String.Empty;
            this.bookingNotes = this.slotNode["BookingNotes"].InnerText;

            if (this.slotNode["Patient"].Attributes["LED"] != null)
            {
                this.patientLedName = this.slotNode["Patient"].Attributes["LED"].Value;
            }
            else
            {
                this.patientLedName = String.Empty;
            }

            if (this.slotNode["AssignmentListPatientScheduleId"] != null)
            {
                this.assignmentListPatientScheduleId = int.Parse(this.slotNode["AssignmentListPatientScheduleId"].InnerText);
            }

            if (this.slotNode["NewSlotTypeId"] != null)
            {
                this.newSlotTypeId = int.Parse(this.slotNode["NewSlotTypeId"].InnerText);
            }

            if (this.slotNode["ListEntryId"] != null)
            {
                this.listEntryId = int.Parse(this.slotNode["ListEntryId"].InnerText);
            }

            this.slotIds = new List<SlotInfo>();
            // Each child of Slots must be an element with Id, sd and ed attributes, and the
            // child's own name is not checked. Dates are parsed with the current culture.
            foreach (XmlElement slotId in this.slotNode["Slots"].ChildNodes)
            {
                this.slotIds.Add(new SlotInfo(Int64.Parse(slotId.Attributes["Id"].Value), DateTime.Parse(slotId.Attributes["sd"].Value), DateTime.Parse(slotId.Attributes["ed"].Value)));
            }
            this.Slots = this.slotIds;
        }

        /// <summary>
        /// Sender side: the base gets slot id -1 and no slot date, and the single SlotInfo becomes
        /// a one-item list.
        /// </summary>
        public BookSlotMessage(Int64 sessionId, int? patientId, string patientName, string reason, string notes, SlotInfo slotIds, int? patientNumber, string patientLedName, DateTime? patientDateOfBirth, bool patientHasWarnings, int? assignmentListPatientScheduleId, int? newSlotTypeId, int? listEntryId, Int64 actionPerformedOn)
            : base(sessionId, -1, null, actionPerformedOn)
        {
            this.patientId = patientId;
            this.patientName = patientName;
            this.slotIds = new List<SlotInfo> { slotIds };
            this.reason = reason;
            this.bookingNotes = notes;

            this.patientNumber = patientNumber;
            this.patientLedName = patientLedName;
            this.patientDateOfBirth = patientDateOfBirth;
            this.patientHasWarnings = patientHasWarnings;
            this.assignmentListPatientScheduleId = assignmentListPatientScheduleId;
            this.newSlotTypeId = newSlotTypeId;
            this.listEntryId = listEntryId;
        }

        #endregion

        #region Class Performers
        public int? PatientId
        {
            get { return this.patientId; }
        }

        public string PatientName
        {
            get { return this.patientName; }
        }

        /// <summary>
        /// Returns the live list, so changes made by the caller alter what GetMessageDetails
        /// writes.
        /// </summary>
        public List<SlotInfo> SlotIds
        {
            get { return this.slotIds; }
        }

        public string PatientLedName
        {
            get
            {
                return this.patientLedName;
            }
        }

        public string Reason
        {
            get { return this.reason; }
        }

        public string BookingNotes
        {
            get { return this.bookingNotes; }
        }


        public int? NewSlotTypeId
        {
            get { return this.newSlotTypeId; }
        }

        public int? PatientNumber
        {
            get
            {
                return this.patientNumber;
            }
        }

        public DateTime? PatientDateOfBirth
        {
            get
            {
                return this.patientDateOfBirth;
            }
        }

        public bool PatientHasWarnings
        {
            get
            {
                return patientHasWarnings;
            }
        }

        public int? AssignmentListPatientScheduleId
        {
            get { return this.assignmentListPatientScheduleId; }
        }

        public int? ListEntryId
        {
            get { return this.listEntryId; }
        }

        public override AppointmentsAction MessageAction
        {
            get
            {
                return AppointmentsAction.BookSlot;
            }
        }
        #endregion
        
        #region Private Methods
        protected override string GetMessageDetails()
        {
            StringBuilder messageBuilder = new StringBuilder();

            // Null patient id and number are written as -1, which the receiver reads back as no
            // patient. DOB uses the dd-MMM-yyyy form and is left empty when null, which the
            // receiver skips. Free text goes through SecurityElement.Escape, so markup characters
            // in names cannot break the element.
            messageBuilder.AppendFormat("<Patient Id=\"{0}\" LED=\"{4}\" PNum=\"{2}\" DOB=\"{3}\" HasWarnings=\"{5}\"><Name>{1}</Name></Patient>", this.patientId.HasValue ? this.patientId.Value : -1, SecurityElement.Escape(this.patientName), this.patientNumber.HasValue ? this.patientNumber.Value : -1, this.patientDateOfBirth.HasValue ? this.patientDateOfBirth.Value.ToString("dd-MMM-yyyy") : String.Empty, SecurityElement.Escape(this.patientLedName), this.patientHasWarnings ? "1" : "0");
            // Reason is left out when empty, and the receiver then reads it as an empty string.
            if (!String.IsNullOrEmpty(this.reason)) messageBuilder.AppendFormat("<Reason>{0}</Reason>", SecurityElement.Escape(this.reason));

            // BookingNotes is always written, even empty, because the receiving constructor reads
            // its InnerText without a null check.
            if (!String.IsNullOrEmpty(this.bookingNotes))
            {
                messageBuilder.AppendFormat("<BookingNotes>{0}</BookingNotes>", SecurityElement.Escape(this.bookingNotes));
            }
            else
            {
                messageBuilder.AppendFormat("<BookingNotes/>");
            }

            if (this.assignmentListPatientScheduleId.HasValue)
            {
                messageBuilder.AppendFormat("<AssignmentListPatientScheduleId>{0}</AssignmentListPatientScheduleId>", this.assignmentListPatientScheduleId.Value);
            }

            if (this.newSlotTypeId.HasValue)
            {
                messageBuilder.AppendFormat("<NewSlotTypeId>{0}</NewSlotTypeId>", this.newSlotTypeId.Value);
            }

            if (this.listEntryId.HasValue)
            {
                messageBuilder.AppendFormat("<ListEntryId>{0}</ListEntryId>", this.listEntryId.Value);
            }

            messageBuilder.Append("<Slots>");
            foreach (SlotInfo si in this.slotIds)
            {
                // End times are written with seconds forced to 00, so an end of 09:15:30 goes out
                // as 09:15:00, while start times keep their seconds.
                messageBuilder.AppendFormat("<Slot Id=\"{0}\" sd=\"{1}\" ed=\"{2}\" />", si.SlotId, si.StartDateTime.ToString("dd-MMM-yyyy HH:mm:ss"), si.EndDateTime.ToString("dd-MMM-yyyy HH:mm:00"));
            }
            messageBuilder.Append("</Slots>");

            return messageBuilder.ToString();
        }
        #endregion
    }
}
