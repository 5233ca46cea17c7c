/*
 * Carries one received message's raw text, fixed at construction, to MessageReceived handlers such
 * as the cache's, which parses it with MessageProcessor.
 */
using System;

namespace AlnoLor
{
    public sealed class MessageReceivedEventArgs : EventArgs
    {
        #region Class Fields
        private readonly string message;
        #endregion

        #region Class Performers
        public MessageReceivedEventArgs(string message)
        {
            this.message = message;
        }
        #endregion

        public string Message
        {
            get { return message; }
        }
    }
}
