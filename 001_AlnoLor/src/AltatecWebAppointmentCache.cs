/*
 * Keeps an in-memory cache of appointment slots, split into booked, arrived and sent-in types,
 * that callers fill from appointment XML and read back as a filtered response document. Each
 * Refesh method drops the cached slots of one type, parses fresh XML into the shared slot and
 * session-holder dictionaries, and stamps that type's marker. ForceCacheRefresh then compares the
 * marker with a time window to tell the caller when to refresh again. Between refreshes, messages
 * from the receiver keep the cache current: a booking pulls the booked marker earlier, a
 * cancellation drops the slot and a status change moves the slot to another type. Every entry
 * point that reads or writes the dictionaries or markers is marked Synchronized, so these calls
 * lock this instance and never interleave.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace AlnoLor
{
    public class AltatecWebAppointmentCache
    {
        /// <summary>
        /// Source of the incoming messages handled by MessageReceivedHandler; it is subscribed to
        /// and started in the constructor.
        /// </summary>
        MessageReceiver _messageReceiver;
        MessageSender _messageSender;

        #region Instance Fields
        /// <summary>
        /// Each cached slot stores one of these values, which picks the list a refresh replaces and
        /// the slots a response includes.
        /// </summary>
        public enum AppointmentType
        {
            BookedAppointments, ArrivedAppointment, SentInApppointments
        }

        /// <summary>
        /// Per-type refresh deadlines. Each refresh sets its marker to the refresh time plus
        /// minuteswithin, ForceDataRefresh can move the booked one earlier, and ForceCacheRefresh
        /// compares them against a window.
        /// </summary>
        private DateTime bookedMarker;
        private DateTime arrivedMarker;
        private DateTime sentInMarker;
        public string cacheFilename;

        /// <summary>
        /// One cached slot. BookedXML holds the inner XML of the parsed Booked element and is
        /// wrapped in a new Booked element on output; slottime is the appointment's date and time
        /// and is used for window filtering.
        /// </summary>
        public struct AppointmentStuct
        {
            public string BookedXML;
            public AppointmentType Status;
            public Int64 SessionId;
            public DateTime slottime;
        }

        /// <summary>
        /// Keyed by the slot's DBID, so a slot is held once whatever its type; a later parse or a
        /// status change replaces the entry.
        /// </summary>
        private Dictionary<int, AppointmentStuct> AppointmentInformation = new Dictionary<int, AppointmentStuct>();
        /// <summary>
        /// Session-holder inner XML keyed by holder DBID. Refreshes overwrite entries by id but do
        /// not remove them by type, and every entry is written into any non-empty response.
        /// </summary>
        private Dictionary<int, string> SessionHolders = new Dictionary<int, string>();
        #endregion

        public AltatecWebAppointmentCache(string ipAddress, int portId)
        {
            _messageReceiver = new MessageReceiver(portId, ipAddress);
            // The handler is attached before Start, so the cache sees every message the receiver
            // raises once it is listening.
            _messageReceiver.MessageReceived += MessageReceivedHandler;

            // The sender uses the same port and address as the receiver; SendMessage is its only
            // user here.
            _messageSender = new MessageSender(portId, ipAddress); 
            _messageReceiver.IgnoreAppServerChecks = true;
            _messageReceiver.Start();
        }

        /// <summary>
        /// Runs under the instance lock, so an incoming message waits for any refresh or response
        /// build in progress and cannot change the dictionaries while they are being enumerated.
        /// GetMessage returns null for text that does not start with the message root, or for a
        /// message it cannot build. Those messages, and actions other than the three below, are
        /// ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void MessageReceivedHandler(object sender, MessageReceivedEventArgs e)
        {
            var message = MessageProcessor.GetMessage(e.Message);
            if (message != null)
            {
                switch (message.MessageAction) 
                {
                   // A booking does not add the slot to the cache. It only pulls the booked marker
                   // earlier, so the next ForceCacheRefresh check asks for a full reload.
                   case AppointmentsAction.BookSlot:
                        ForceDataRefresh(message);
                        break;
                    case AppointmentsAction.CancelSlot:
                        CancelSlot(message);
                        break;
                    case AppointmentsAction.ChangeSlotStatus:
                        UpdateUDPMessageAppointmentStatus(message);
                        break;
                }
            }
        }
        #region Appointment Cache Refersh Methods
        /// <summary>
        /// Replaces only the booked entries and leaves the other types cached. A null outputXml
        /// still clears the booked entries and sets the marker, while an empty string skips
        /// parsing. Example: a call at 10:00 with minuteswithin 120 sets bookedMarker to 12:00.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RefeshBookedPatientsCache(object outputXml, double minuteswithin)
        {
            if (this.AppointmentInformation.Count > 0)
            {
                this.RemoveAppointments(AppointmentType.BookedAppointments);
            }
            if (outputXml != null)
            {
                this.ParseAppointmentXML(outputXml.ToString(), AppointmentType.BookedAppointments);
            }
            bookedMarker = System.DateTime.Now.AddMinutes(minuteswithin);
        }

        /// <summary>
        /// Same steps as the booked refresh, applied to arrived slots and arrivedMarker.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RefeshArrivedPatientsCache(object outputXml, double minuteswithin)
        {
            if (this.AppointmentInformation.Count > 0)
            {
                this.RemoveAppointments(AppointmentType.ArrivedAppointment);
            }
            if (outputXml != null)
            {
                this.ParseAppointmentXML(outputXml.ToString(), AppointmentType.ArrivedAppointment);
            }
            arrivedMarker = System.DateTime.Now.AddMinutes(minuteswithin);
        }

        /// <summary>
        /// Same steps as the booked refresh, applied to sent-in slots and sentInMarker.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RefeshSentInPatientsCache(object outputXml, double minuteswithin)
        {
            if (this.AppointmentInformation.Count > 0)
            {
                this.RemoveAppointments(AppointmentType.SentInApppointments);
            }
            if (outputXml != null)
            {
                this.ParseAppointmentXML(outputXml.ToString(), AppointmentType.SentInApppointments);
            }
            sentInMarker = System.DateTime.Now.AddMinutes(minuteswithin);
        }

        #endregion
        #region Appointment Cache Parsing Methods

        private void RemoveAppointments(AppointmentType at)
        {
            // Keys are gathered first and removed after the loop, because changing a Dictionary
            // while enumerating it invalidates the enumerator.
            List<int> keys = new List<int>();

            foreach (KeyValuePair<int, AppointmentStuct> aptStruct in AppointmentInformation)
            {
                if (aptStruct.Value.Status == at)
                {
                    keys.Add(aptStruct.Key);
                }
            }
            for (int i = 0; i < keys.Count; i++)
            {
                AppointmentInformation.Remove(keys[i]);
            }
        }
        /// <summary>
        /// Precondition: xml is not null, since its Length is read first. Each Booked element must
        /// carry Appointment/ID/DBID, SessionId, Date and Time. If one is missing, SelectSingleNode
        /// yields null and the dereference throws, leaving the entries parsed so far in the cache.
        /// </summary>
        private void ParseAppointmentXML(string xml, AppointmentType at)
        {
            if (xml.Length == 0)
            {
                return;
            }
            
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the input are not fetched.
            xmldoc.XmlResolver = null;

            // Removing the default namespace declaration puts the elements in no namespace, so the
            // unprefixed XPath paths below can match them.
            xml = xml.Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", "");
            xmldoc.LoadXml(xml);

            XPathNavigator xnav = xmldoc.CreateNavigator();

            foreach (XPathNavigator booking in xnav.Select("//BookedPatients/BookedList/Booked"))
            {
                var slotId = booking.SelectSingleNode("Appointment/ID/DBID").ValueAsInt;
                var sessId = booking.SelectSingleNode("Appointment/SessionId").ValueAsLong;
                
                string date  = booking.SelectSingleNode("Appointment/Date").Value;
                string slottime = booking.SelectSingleNode("Appointment/Time").Value;
               
                AppointmentStuct st = new AppointmentStuct();
                st.BookedXML = booking.InnerXml;
                st.Status = at;
                st.SessionId = sessId;
                // Date and time text are joined with a space and parsed with the current culture;
                // a Time of 09:30 gives a DateTime at 09:30 on the given Date.
                st.slottime = DateTime.Parse(date + " " + slottime);
                // An existing entry with the same DBID is replaced whatever its type, so the type
                // of the latest parse wins.
                if (AppointmentInformation.ContainsKey(slotId))
                {
                    AppointmentInformation.Remove(slotId);
                }
                AppointmentInformation.Add(slotId, st);
            }
            foreach (XPathNavigator sesHolder in xnav.Select("//BookedPatients/SessionHolderList/SessionHolder"))
            {
                int id = sesHolder.SelectSingleNode("DBID").ValueAsInt;

                // Indexer assignment overwrites a holder already seen instead of throwing on a
                // duplicate id.
                SessionHolders[id] = sesHolder.InnerXml;
            }

        }

        #endregion
        #region cache check and output XML methods
        /// <summary>
        /// Returns true when the cache is wholly empty, or when the type's marker falls before now
        /// plus minutesWithIn. Example: a booked refresh at 10:00 with 120 sets the marker to
        /// 12:00. A check at 10:30 with 60 tests 12:00 &lt; 11:30 and returns false; a check at
        /// 11:10 tests 12:00 &lt; 12:10 and returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ForceCacheRefresh(AppointmentType at, double minutesWithIn)
        {
            if (AppointmentInformation.Count == 0)
            {
                return true;
            }

            switch (at)
            {
                case AppointmentType.BookedAppointments:
                    return bookedMarker < System.DateTime.Now.AddMinutes(minutesWithIn);
                case AppointmentType.ArrivedAppointment:
                    return arrivedMarker < System.DateTime.Now.AddMinutes(minutesWithIn);
                case AppointmentType.SentInApppointments:
                    return sentInMarker < System.DateTime.Now.AddMinutes(minutesWithIn);

            }
            // Reached only for an AppointmentType value outside the three named members, such as a
            // cast integer.
            throw new SystemException("Invalid Appointment Status");
            
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public string BuildAppointmentCacheXML(AppointmentType at, double minutesbefore, double minuteswithin)
        {
            // Builds the response envelope EWDS/ResponseBody/ResponseMethod. It holds an empty
            // Name, a fixed Version, a success result and a Content element, and BookedPatients
            // goes inside Content with the namespace attributes.
            XmlDocument xmldoc = new XmlDocument();
            XmlElement ewNode = xmldoc.CreateElement("EWDS");
            XmlAttribute xsi = xmldoc.CreateAttribute("xmlns:xsi");
            xsi.Value = "http://www.w3.org/2001/XMLSchema-instance";
            XmlAttribute xs = xmldoc.CreateAttribute("xmlns:xs");
            xs.Value = "http://www.w3.org/2001/XMLSchema";
            XmlAttribute xmlns = xmldoc.CreateAttribute("xmlns");
            xmlns.Value = "http://www.e-mis.com/emisopen/MedicalRecord";

            XmlElement ResponseBody= xmldoc.CreateElement("ResponseBody");
            XmlElement ResponseMethod = xmldoc.CreateElement("ResponseMethod");
            XmlElement MethodDefinition = xmldoc.CreateElement("MethodDefinition");
            XmlElement Name = xmldoc.CreateElement("Name");
            XmlElement Version = xmldoc.CreateElement("Version");
            Version.InnerText = "1.0.0.0";
            XmlElement ResponseResult = xmldoc.CreateElement("ResponseResult");
            XmlElement Success = xmldoc.CreateElement("Success");
            Success.InnerText = "true";
            XmlElement ExtendedDetail = xmldoc.CreateElement("ExtendedDetail");
            ExtendedDetail.InnerText = "No Error";
            XmlElement Content = xmldoc.CreateElement("Content");
            MethodDefinition.AppendChild(Name);
            MethodDefinition.AppendChild(Version);
            ResponseMethod.AppendChild(MethodDefinition);
            ResponseResult.AppendChild(Success);
            ResponseResult.AppendChild(ExtendedDetail);
            ResponseMethod.AppendChild(ResponseResult);
            ResponseMethod.AppendChild(Content);
            ResponseBody.AppendChild(ResponseMethod);
            ewNode.AppendChild(ResponseBody);


            XmlElement appts = xmldoc.CreateElement("BookedPatients");
            Content.AppendChild(appts);
            appts.Attributes.Append(xs);
            appts.Attributes.Append(xsi);
            appts.Attributes.Append(xmlns);

 
            // The window around now is inclusive at both ends: with minutesbefore 30 and
            // minuteswithin 60 at 10:00, slots from 09:30 to 11:00 are listed.
            DateTime earliest = System.DateTime.Now.AddMinutes(minutesbefore * -1);
            DateTime latest = System.DateTime.Now.AddMinutes(minuteswithin);

            xmldoc.AppendChild(ewNode);
            XmlElement bookedList = xmldoc.CreateElement("BookedList");
            appts.AppendChild(bookedList);
            // Only entries of the requested type whose slottime falls in the window are copied, in
            // dictionary order.
            foreach (KeyValuePair<int, AppointmentStuct> AppStruct in AppointmentInformation)
            {
                AppointmentStuct app = new AppointmentStuct();
                app = AppStruct.Value;
                if (app.Status == at)
                {
                    if ((app.slottime >= earliest) && (latest >= app.slottime))
                    {
                        XmlElement booked = xmldoc.CreateElement("Booked");
                        booked.InnerXml = app.BookedXML;
                        bookedList.AppendChild(booked);

                    }
                }
            }


            // With at least one Booked element, every cached session holder is added unfiltered
            // and Outcome is 1. With none, no holder list is written and Outcome is 3. Outcome is
            // appended after Content inside ResponseMethod.
            if (bookedList.HasChildNodes)
            {
                XmlElement slist = xmldoc.CreateElement("SessionHolderList");
                appts.AppendChild(slist);
                foreach (KeyValuePair<int, string> items in SessionHolders)
                {
                    XmlElement sessionHolder = xmldoc.CreateElement("SessionHolder");
                    sessionHolder.InnerXml = items.Value;
                    slist.AppendChild(sessionHolder);
                }

                XmlElement Outcome = xmldoc.CreateElement("Outcome");
                Outcome.InnerText = "1";
                ResponseMethod.AppendChild(Outcome);
            }
            else
            {
                XmlElement Outcome = xmldoc.CreateElement("Outcome");
                Outcome.InnerText = "3";
                ResponseMethod.AppendChild(Outcome);
            }

            return xmldoc.OuterXml;
        }

        #endregion

        #region cache status info methods

        /// <summary>
        /// Moves a cached slot to another type by status code 1, 2 or 3; any other code keeps its
        /// type. The struct comes out as a copy, so it is removed and re-added to store the change.
        /// sessionId returns that slot's SessionId, or 0 when the slot is not cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateAppointmentStatus(int slotId, int status, out Int64 sessionId)
        {
            AppointmentStuct appointmentOId;
            sessionId = 0;
            if (AppointmentInformation.TryGetValue(slotId, out appointmentOId))
            {
                AppointmentInformation.Remove(slotId);
                switch (status)
                {
                    case 1: appointmentOId.Status = AppointmentType.BookedAppointments; break;
                    case 2: appointmentOId.Status = AppointmentType.ArrivedAppointment; break;
                    case 3: appointmentOId.Status = AppointmentType.SentInApppointments; break;
                }
                sessionId = appointmentOId.SessionId;
                AppointmentInformation.Add(slotId, appointmentOId);
            }
        }

        /// <summary>
        /// Only the first slot starting before bookedMarker is used: the marker moves to that start
        /// time and the loop stops. Example: a marker of 11:00 with slots at 11:30 then 10:15 gives
        /// a marker of 10:15.
        /// </summary>
        private void ForceDataRefresh(AppointmentsMessage am)
        {
            foreach (SlotInfo slot in ((SlotMessage)am).Slots)
            {
                if (bookedMarker > slot.StartDateTime)
                {
                    bookedMarker = slot.StartDateTime;
                    return;
                }
            }

        }

        private void UpdateUDPMessageAppointmentStatus(AppointmentsMessage msg)
        {
            ChangeSlotStatusMessage ssm = (ChangeSlotStatusMessage)msg;
            // Slot and status ids go through their text form into int, and a value outside the int
            // range makes int.Parse throw.
            int oId = int.Parse(ssm.SlotId.ToString());
            int status = int.Parse(ssm.NewStatusId.ToString());

            if (AppointmentInformation.ContainsKey(oId))
            {
                AppointmentStuct appointmentOId;
                appointmentOId = new AppointmentStuct();
                AppointmentInformation.TryGetValue(oId, out appointmentOId);
                if (appointmentOId.BookedXML!=null)
                {
                    AppointmentInformation.Remove(oId);
                    // Codes 1 to 3 map as in UpdateAppointmentStatus, and 12 also maps to sent-in.
                    // Any other code re-adds the slot with its type unchanged.
                    switch (status)
                    {
                        case 3: appointmentOId.Status = AppointmentType.SentInApppointments;
                            break;
                        case 2: appointmentOId.Status = AppointmentType.ArrivedAppointment;
                            break;
                        case 1: appointmentOId.Status = AppointmentType.BookedAppointments;
                            break;
                        default:
                            if (status == 12)
                            {
                                appointmentOId.Status = AppointmentType.SentInApppointments;
                            }
                            break;

                    }
                    AppointmentInformation.Add(oId, appointmentOId);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns true whatever the sender does; a failure inside SendMessage surfaces as an
        /// exception, not as false.
        /// </summary>
        public bool SendMessage(string xml)
        {
            _messageSender.SendMessage(xml);
            return true;
        }

        /// <summary>
        /// Removing a slot id that is not cached does nothing, because Dictionary.Remove just
        /// returns false.
        /// </summary>
        private void CancelSlot(AppointmentsMessage am)
        {
            SlotMessage bsm = (SlotMessage)am;
            AppointmentInformation.Remove((int)bsm.SlotId);
        }

        /// <summary>
        /// Doubles the value but caps the increase at 240 minutes: 100 gives 200, and 300 gives 540
        /// because 600 exceeds 540. It takes no lock and touches no cached state.
        /// </summary>
        public int GetMinutesWithin(int minutesWithIn)
        {
            if ((minutesWithIn * 2) > (minutesWithIn + 240))
                minutesWithIn = minutesWithIn + 240;
            else
                minutesWithIn = minutesWithIn * 2;

            return minutesWithIn;
        }
    }
}
