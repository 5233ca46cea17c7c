using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace AlnoLor
{
    /// <summary>
    /// Called when an appointment is cancelled, either normally, or as part of a required unmerge operation.
    /// </summary>
    sealed class CancelSlotMessage : SlotMessage
    {
        #region Instance Fields
        private int slotTypeId;
        private bool slotsUnmerged;
        #endregion

        #region Constructor
        /// <summary>
        /// For receiving. You'll get an XML document containing the slots to cancel.
        /// </summary>
        /// <param name="messageXml"></param>
        internal CancelSlotMessage(XmlDocument messageXml)
            : base(messageXml)
        {
            // Only Id and sd are read per slot. The st written by the sender is ignored, so a
            // received message has SlotTypeId 0.
            this.Slots = new List<SlotInfo>();
            foreach (XmlElement si in this.slotNode["Slots"].ChildNodes)
            {
                SlotInfo slotInfo = new SlotInfo();
                slotInfo.SlotId = Int64.Parse(si.Attributes["Id"].Value);
                slotInfo.StartDateTime = DateTime.Parse(si.Attributes["sd"].Value);

                this.Slots.Add(slotInfo);
            }
        }

        // UDP
        public CancelSlotMessage(long sessionId, long slotId, int slotTypeId, DateTime startDateTime, Int64 actionPerformedOn)
            : base(sessionId, slotId, startDateTime, actionPerformedOn)
        {
            this.slotTypeId = slotTypeId;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the action this message is intended for.
        /// </summary>
        public override AppointmentsAction MessageAction
        {
            get
            {
                return AppointmentsAction.CancelSlot;
            }
        }

        /// <summary>
        /// Gets the ID of the slot type.
        /// </summary>
        public int SlotTypeId
        {
            get { return this.slotTypeId; }
        }
        #endregion
        
        #region Private Methods

        protected override string GetMessageDetails()
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.Append("<Slots>");
            // sd needs SlotDateTime to have a value. The UDP constructor supplies it from
            // startDateTime.
            messageBuilder.AppendFormat("<Slot Id=\"{0}\" st=\"{1}\" su=\"{2}\" sd=\"{3}\" />", this.SlotId, this.slotTypeId, this.slotsUnmerged, this.SlotDateTime.Value.ToString("dd-MMM-yyyy HH:mm:ss"));
            messageBuilder.Append("</Slots>");
            return messageBuilder.ToString();

        }
        #endregion
    }
}
