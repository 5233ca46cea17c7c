using System;
using System.Collections.Generic;
using System.Xml;

namespace AlnoLor
{
    /// <summary>
    /// Base of the messages that act on one slot: the slot's details travel inside a Slot element.
    /// </summary>
    public abstract class SlotMessage : AppointmentsMessage
    {
        #region Class Fields
        public const string SLOT_NODE_NAME = "Slot";
        protected XmlElement slotNode;
        private Int64 slotId;
        private DateTime? slotDateTime;
        #endregion

        #region Class Constructors
        /// <summary>
        /// Receiver constructor - reads the slot node and its ID.
        /// </summary>
        protected SlotMessage(XmlDocument messageXml)
            : base(messageXml)
        {
            this.slotNode = this.rootNode[SLOT_NODE_NAME];
            this.slotId = Int64.Parse(this.slotNode.Attributes["Id"].Value);
        }

        /// <summary>
        /// Sender constructor.
        /// </summary>
        protected SlotMessage(Int64 sessionId, Int64 slotId, DateTime? slotDateTime)
            : base(sessionId)
        {
            this.slotId = slotId;
            this.slotDateTime = slotDateTime;
        }

        /// <summary>
        /// Sender constructor for actions performed on behalf of another record.
        /// </summary>
        protected SlotMessage(Int64 sessionId, Int64 slotId, DateTime? slotDateTime, Int64 actionPerformedOn)
            : this(sessionId, slotId, slotDateTime)
        {
        }
        #endregion

        #region Class Performers
        /// <summary>
        /// Gets the ID of the slot this message is for.
        /// </summary>
        public Int64 SlotId
        {
            get { return this.slotId; }
        }

        /// <summary>
        /// Gets the date and time of the slot given to the sender constructor.
        /// </summary>
        protected DateTime? SlotDateTime
        {
            get { return this.slotDateTime; }
        }

        /// <summary>
        /// Gets or sets the slots this message carries.
        /// </summary>
        public List<SlotInfo> Slots { get; protected set; }

        public override string GetMessageXml()
        {
            return String.Format("<{0} Id=\"{1}\">{2}</{0}>", SLOT_NODE_NAME, this.slotId, GetMessageDetails());
        }

        /// <summary>
        /// Gets the XML inside the Slot element, specific to the message sub-type.
        /// </summary>
        protected abstract string GetMessageDetails();
        #endregion
    }
}
