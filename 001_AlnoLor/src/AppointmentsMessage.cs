using System;
using System.Xml;

namespace AlnoLor
{
    /// <summary>
    /// Base of all appointments messages. On the wire it is an AptsMsg root with SessionId, Action
    /// and ClientIP attributes, with the subtype body inside.
    /// </summary>
    public abstract class AppointmentsMessage
    {
        #region Class Fields
        private Int64 sessionId;
        private string sourceId;

        public const string ROOT_NODE_NAME = "AptsMsg";
        protected XmlElement rootNode;
        #endregion

        #region Class Constructors
        /// <summary>
        /// Called by the reciever constructor - sets up the root node field.
        /// </summary>
        /// <param name="messageXml"></param>
        protected AppointmentsMessage(XmlDocument messageXml)
        {
            // The root must be AptsMsg with SessionId and ClientIP, or this throws. The sender
            // constructor leaves sourceId null.
            this.rootNode = messageXml[ROOT_NODE_NAME];
            this.sessionId = Int64.Parse(this.rootNode.Attributes["SessionId"].Value);
            this.sourceId = this.rootNode.Attributes["ClientIP"].Value;
        }

        /// <summary>
        /// Called by the sender constructor to set up the fields from external values.
        /// </summary>
        /// <param name="sessionId"></param>
        protected AppointmentsMessage(Int64 sessionId)
        {
            this.sessionId = sessionId;
        }
        #endregion

        #region Class Performers
        /// <summary>
        /// Gets the session ID of this message. This is included by the sender constructor, and used for managing the
        /// requesting workstation locks at the server.
        /// </summary>
        public Int64 SessionId
        {
            get { return this.sessionId; }
        }

        /// <summary>
        /// Gets the action this message is intended for.
        /// </summary>
        /// <returns></returns>
        public static AppointmentsAction GetAction(XmlDocument messageXml)
        {
            // Action is the enum's integer value. An unlisted number still casts without error,
            // which is why GetMessage has a default case.
            return (AppointmentsAction)int.Parse(messageXml[ROOT_NODE_NAME].Attributes["Action"].Value);

        }

        /// <summary>
        /// Gets the action of this message. This must be set by the implementation class.
        /// </summary>
        public abstract AppointmentsAction MessageAction { get; }

        // returns the message with the sender machine IP
        public string Send()
        {
            // ClientIP is the first address DNS returns for the local host name, which may be IPv6
            // or loopback. The body from GetMessageXml is inserted unescaped.
            return String.Format("<{0} SessionId=\"{1}\" Action=\"{2}\" ClientIP=\"{3}\">{4}</{0}>", ROOT_NODE_NAME, sessionId.ToString(), ((int)MessageAction).ToString(), System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())[0].ToString(), GetMessageXml());
        }

        /// <summary>
        /// Gets the message XML to be sent to the server. This is the part that is specific to the message sub-type.
        /// </summary>
        /// <returns></returns>
        public abstract string GetMessageXml();
        #endregion
    }
}
