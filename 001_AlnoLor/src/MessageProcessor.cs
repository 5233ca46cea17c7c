/*
 * Turns received message text into the matching typed message by reading the root element's Action
 * attribute and calling that type's receiving constructor.
 */
using System;
using System.Xml;

namespace AlnoLor
{
    public static class MessageProcessor
    {
        /// <summary>
        /// Builds the appointments message matching the action of the received XML.
        /// </summary>
        /// <param name="messageXml"></param>
        /// <returns></returns>
        public static AppointmentsMessage GetMessage(string messageXml)
        {
            // The prefix check is exact and case-sensitive, so text that starts with an XML
            // declaration or whitespace returns null.
            if (!messageXml.StartsWith("<AptsMsg")) return null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // Malformed XML here, or a missing or non-numeric Action in GetAction, throws to the
            // caller, because only the constructor calls below sit inside the try.
            xmlDoc.LoadXml(messageXml);
            AppointmentsAction action = AppointmentsMessage.GetAction(xmlDoc);

            try
            {
                switch (action)
                {
                    case AppointmentsAction.BookSlot:
                        return new BookSlotMessage(xmlDoc);
                    case AppointmentsAction.CancelSlot:
                        return new CancelSlotMessage(xmlDoc);
                    case AppointmentsAction.ChangeSlotStatus:
                        return new ChangeSlotStatusMessage(xmlDoc);
                    case AppointmentsAction.AppendSlot:
                        return new AppendSlotMessage(xmlDoc);
                    default:
                        return null;
                }
            }
            catch
            {
                // Any failure while building the message, such as a missing element or an
                // unparsable date, yields null.
                return null;
            }
        }

        public static AppointmentsAction GetMessageAction(string messageXml)
        {
            if (!messageXml.StartsWith("<AptsMsg")) return AppointmentsAction.Invalid;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(messageXml);
            return AppointmentsMessage.GetAction(xmlDoc);
        }
    }
}
