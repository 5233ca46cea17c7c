/*
 * Carries a slot's new status code, plus an optional reason on the sending side, as elements
 * inside the slot element. The cache's status handler reads NewStatusId to move a cached slot to
 * another type.
 */
using System;
using System.Security;
using System.Text;
using System.Xml;

namespace AlnoLor
{
    /// <summary>
    /// Called when a slot status is changed.
    /// </summary>
    public sealed class ChangeSlotStatusMessage : SlotMessage
    {
        #region Instance Fields
        private int newStatusId;
        private string reason;
        #endregion

        #region Constructor
        /// <summary>
        /// For receiving. You'll get an XML document containing the slot status ID.
        /// </summary>
        /// <param name="messageXml"></param>
        internal ChangeSlotStatusMessage(XmlDocument messageXml)
            : base(messageXml)
        {
            // Reads the NewId text under the root and slot elements. Reason is not read here, so
            // it stays null on received messages.
            this.newStatusId = int.Parse(messageXml[ROOT_NODE_NAME][SLOT_NODE_NAME]["NewId"].InnerText);
        }

        /// <summary>
        /// Sender side: no slot date is passed to the base.
        /// </summary>
        public ChangeSlotStatusMessage(long sessionId, long slotId, int newStatusId, string reason, Int64 actionPerformedOn)
            : base(sessionId, slotId, null, actionPerformedOn)
        {
            this.newStatusId = newStatusId;
            this.reason = reason;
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
                return AppointmentsAction.ChangeSlotStatus;
            }
        }
        #endregion
        #region Private Methods
        protected override string GetMessageDetails()
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.Append(String.Format("<NewId>{0}</NewId>", this.newStatusId.ToString()));
            // Reason is written escaped and only when non-empty, while NewId is always present
            // because the receiver requires it.
            if (!String.IsNullOrEmpty(this.reason))
            {
                messageBuilder.Append(String.Format("<Reason>{0}</Reason>", SecurityElement.Escape(this.reason)));
            }

            return messageBuilder.ToString();
        }

        public int NewStatusId
        {
            get { return this.newStatusId; }
        }
        #endregion
    }
}
