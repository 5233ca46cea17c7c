using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Web;

namespace AlnoLor {
    [Serializable]
    public struct SlotInfo {
        private long _slotId;
        private DateTime _startDateTime;
        private DateTime _EndDateTime;
        /// <summary>
        /// The end date is fixed at 31 Dec 1899 when no end is given. A default SlotInfo instead
        /// holds DateTime.MinValue, so code looking for a missing end must allow for both values.
        /// </summary>
        public SlotInfo(long slotId, DateTime startDateTime) {
            _slotId = slotId;
            _startDateTime = startDateTime;
            _EndDateTime = new DateTime(1899, 12, 31);
        }
        public SlotInfo(long slotId, DateTime startDateTime, DateTime endDateTime) {
            _slotId = slotId;
            _startDateTime = startDateTime;
            _EndDateTime = endDateTime;
        }

        /// <summary>
        /// The Slot's unique ID.
        /// </summary>
        public long SlotId {
            get { return _slotId; }
            set { _slotId = value; }
        }

        /// <summary>
        /// The slot's start date and time.
        /// </summary>
        public DateTime StartDateTime {
            get { return _startDateTime; }
            set { _startDateTime = value; }
        }

        /// <summary>
        /// The Slot's end date and time
        /// </summary>
        public DateTime EndDateTime {
            get { return _EndDateTime; }
            set { _EndDateTime = value; }
        }
    }

    /// <summary>
    /// Collects the arguments for one request. Each key becomes an element and each value its
    /// encoded text.
    /// </summary>
    public class PatientApiFormatter {
        private Dictionary<string, string> _items = new Dictionary<string, string>();

        /// <summary>
        /// Adds a string item to the formatter.
        /// </summary>
        /// <param name="key">The name of the xml element.</param>
        /// <param name="value">The value of the xml element.</param>
        public void Add(string key, string value) {
            // Dictionary.Add throws ArgumentException on a duplicate key, so each key can be added
            // only once per formatter.
            _items.Add(key, value);
        }

        /// <summary>
        /// Adds an Int item to the formatter
        /// </summary>
        /// <param name="key">The name of the xml element.</param>
        /// <param name="value">The value of the xml element.</param>
        public void Add(string key, int value) {
            _items.Add(key, value.ToString());
        }

        /// <summary>
        /// Intialises a new instance of the PatientApiFormatter class.
        /// </summary>
        public PatientApiFormatter() { }

        /// <summary>
        /// The collection of key value pairs added to the PatientApiFormatter.
        /// </summary>
        internal Dictionary<string, string> Parameters {
            get { return _items; }
        }

        /// <summary>
        /// Returns the Xml string created from all the key value pairs added to 
        /// the PatientApiFormatter.
        /// </summary>
        public string FormattedItems {
            get {

                StringBuilder sb = new StringBuilder(128);

                sb.Append("<PatientAPI>");
                // Elements follow the dictionary's enumeration order, which Dictionary does not
                // guarantee. Receivers should look elements up by name, not by position.
                foreach (string s in _items.Keys) {
                    // Only the value is HTML-encoded: Add("Notes", "a<b") writes
                    // <Notes>a&lt;b</Notes>. The key is written as it stands.
                    sb.AppendFormat("<{0}>{1}</{0}>", s, HttpUtility.HtmlEncode(_items[s]));
                }
                sb.Append("</PatientAPI>");
                return sb.ToString();
            }
        }
    }
}
