using System;
using System.Xml;
using System.Collections.Generic;
namespace AlnoLor
{
    
    /// <summary>
    /// Called by the schedule reader when it needs to append an existing slot.
    /// </summary>
    public sealed class AppendSlotMessage : SlotMessage
    {

        #region Class Fields

        private string slotXml;

        #endregion

        #region Class Constructors

        /// <summary>
        /// UDP receiver constructor
        /// </summary>
        /// <param name="messageXml"></param>
        internal AppendSlotMessage(XmlDocument messageXml)
            : base(messageXml)
        {
            // Only the first SlotEl under the slot node is read. If there is none, Item(0) returns
            // null and the Attributes access throws. ST is parsed under the current culture.
            this.slotXml = this.slotNode.InnerXml;
            this.Slots = new List<SlotInfo>();
            var node = this.slotNode.GetElementsByTagName("SlotEl").Item(0);

            this.Slots.Add(new SlotInfo(Int64.Parse(node.Attributes["Id"].Value), DateTime.Parse(node.Attributes["ST"].Value)));
        }

        /// <summary>
        /// UDP sender constructor
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="slotId"></param>
        /// <param name="slotXml"></param>
        /// <param name="slotDateTime"></param>
        public AppendSlotMessage(Int64 sessionId, Int64 slotId, string slotXml, DateTime slotDateTime)
            : base(sessionId, slotId, slotDateTime)
        {
            this.slotXml = slotXml;
        }
        #endregion

        #region performers
        /// <summary>
        /// Gets the action associated with the message being displayed.
        /// </summary>
        public override AppointmentsAction MessageAction
        {
            get
            {
                return AppointmentsAction.AppendSlot;
            }
        }

        /// <summary>
        /// Gets the XML representation of the slot being appended.
        /// </summary>
        public string SlotXml
        {
            get { return this.slotXml; }
        }

        /// <summary>
        /// Returned unescaped, so slotXml must already be a well-formed XML fragment.
        /// </summary>
        protected override string GetMessageDetails()
        {
            return this.slotXml;
        }
        #endregion
    }
}
