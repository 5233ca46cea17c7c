/*
 * Builds the XML request strings sent to the partner API. The first FormatMessage overload turns a
 * PatientApiFormatter into its PatientAPI fragment, adding the compression flag if asked, and
 * passes the result to the second overload. The second wraps that fragment in an EWDS envelope: a
 * RequestHeader with the database, user, hashed product key, version, machine and optional
 * credentials, then a RequestBody naming the function. AppointmentMessage separately builds an
 * AptsMsg element tagged with a local IP address.
 */
using System;
using System.Net;
using System.Text;

namespace AlnoLor
{
    internal static class BelnoRaFormattingHelper
    {
        /// <summary>
        /// Builds the request message.
        /// This class is accessed from a static context in the Class PAtientService by all threads
        /// </summary>
        /// <param name="formatter"></param>
        /// <param name="CompressData"></param>
        /// <returns></returns>
      public static string FormatMessage( int cdb, string externalUserName, string interopFunction, PatientApiFormatter formatter, Guid ProductId, string username, string password, bool CompressData, string FileVersion, string MachineName)
        {
            // This adds the key to the caller's own formatter, where it stays after the call. A
            // second call with the same formatter and true throws on the duplicate key.
            if (CompressData && formatter != null) // If true then add compression argument
                formatter.Add(BelnoRaConstants.Compress, CompressData.ToString());

            // A null formatter gives an empty Content element and skips compression.
            string formattedParameters = formatter == null ? string.Empty : formatter.FormattedItems;

            return FormatMessage(cdb.ToString(), externalUserName, interopFunction, formattedParameters, ProductId, username, password, FileVersion, MachineName);
        }

        public static string FormatMessage(string CDB, string externalUserName, string interopFunction, string messageContent, Guid ProductId, string username, string password, string FileVersion, string MachineName)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<EWDS>");
            sb.Append("<RequestHeader>");
            sb.AppendFormat("<CDB>{0}</CDB>", CDB);
            sb.AppendFormat("<ExternalUserName>{0}</ExternalUserName>", externalUserName);
            // The key sent is InsecureHash of the lower-cased ProductId text, not the Guid itself.
            sb.AppendFormat("<ExternalPartyKey>{0}</ExternalPartyKey>", MD5Helper.InsecureHash(ProductId.ToString().ToLower()));
            // Only null becomes UnKnown; an empty string is written as an empty element.
            sb.AppendFormat("<APIVersion>{0}</APIVersion>", FileVersion ?? "UnKnown");
            sb.AppendFormat("<MachineName>{0}</MachineName>", MachineName ?? "UnKnown");

            // null is not equal to string.Empty, so null credentials still write a Credentials
            // block with empty elements. Only an empty username or password leaves the block out.
            if (username != string.Empty && password != string.Empty) {
                sb.Append("<Credentials>");
                sb.AppendFormat("<UserName>{0}</UserName>", username);
                sb.AppendFormat("<Password>{0}</Password>", password);
                sb.Append("</Credentials>");
            }

            sb.AppendFormat("<Service>{0}</Service>", "altatec:interop:partnerapi");
            sb.Append("</RequestHeader>");
            sb.Append("<RequestBody>");
            sb.Append("<RequestMethod>");
            sb.Append("<MethodDefinition>");
            sb.AppendFormat("<Name>{0}</Name>", interopFunction);
            sb.Append("<Version>1.0.0.0</Version>");
            sb.Append("</MethodDefinition>");
            sb.Append("<Content>");
            // messageContent is inserted as raw markup, so it must already be well-formed XML,
            // such as FormattedItems.
            sb.Append(messageContent);
            sb.Append("</Content>");
            sb.Append("</RequestMethod>");
            sb.Append("</RequestBody>");
            sb.Append("</EWDS>");
            return sb.ToString();
        }

        internal static string AppointmentMessage(string sessionId, string action, string slotId, string newId)
        {
            // Takes the first address the host name resolves to, whichever address family it is.
            // An empty address list throws IndexOutOfRangeException.
            string ipaddress = Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();
            return string.Format("<AptsMsg SessionId=\"{0}\" Action=\"{1}\" ClientIP=\"{2}\"><Slot Id=\"{3}\"><NewId>{4}</NewId></Slot></AptsMsg>", sessionId, action, ipaddress, slotId, newId);
        }
    }
}
