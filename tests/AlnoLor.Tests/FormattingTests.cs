/*
 * Checks the XML that BelnoRaFormattingHelper.FormatMessage builds around a PatientApiFormatter:
 * header fields, credentials, the request method name and the escaped content. It also drives the
 * password dialog's private event handlers through reflection, so that the OK button and mismatch
 * label rules can be checked without real keyboard input.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using AlnoLor;
using Xunit;

namespace AlnoLor.Tests
{
    public class FormattingTests
    {
        /// <summary>
        /// Fixed product key given to every formatted message. The header test expects its MD5 hash
        /// rather than the key itself.
        /// </summary>
        private static readonly Guid Product = new Guid("0F8FAD5B-D9CB-469F-A165-70867728950E");

        /// <summary>
        /// Every test uses the same call number, method name and trailing arguments, so only the
        /// formatter, credentials and compression flag vary. LoadXml throws on malformed output, so
        /// each test also shows that the result is well-formed XML that XPath can query.
        /// </summary>
        private static XmlDocument Format(PatientApiFormatter formatter, string username, string password, bool compress)
        {
            var doc = new XmlDocument();
            doc.LoadXml(BelnoRaFormattingHelper.FormatMessage(1234, "ext", BelnoRaConstants.GetBookedPatients, formatter, Product, username, password, compress, null, "PC1"));
            return doc;
        }

        [Fact]
        public void RequestCarriesHeaderCredentialsAndContent()
        {
            var formatter = new PatientApiFormatter();
            formatter.Add(BelnoRaConstants.MinutesWithin, 30);

            var doc = Format(formatter, "user", "pass", false);

            Assert.Equal("1234", doc.SelectSingleNode("EWDS/RequestHeader/CDB").InnerText);
            // Guid.ToString() gives the lowercase hyphenated form, so the key is expected to be
            // the hash of that text and not of the mixed-case constructor literal.
            Assert.Equal(MD5("0f8fad5b-d9cb-469f-a165-70867728950e"), doc.SelectSingleNode("EWDS/RequestHeader/ExternalPartyKey").InnerText);
            Assert.Equal("UnKnown", doc.SelectSingleNode("EWDS/RequestHeader/APIVersion").InnerText);
            Assert.Equal("user", doc.SelectSingleNode("EWDS/RequestHeader/Credentials/UserName").InnerText);
            Assert.Equal(BelnoRaConstants.GetBookedPatients, doc.SelectSingleNode("EWDS/RequestBody/RequestMethod/MethodDefinition/Name").InnerText);
            Assert.Equal("30", doc.SelectSingleNode("EWDS/RequestBody/RequestMethod/Content/PatientAPI/MinutesWithin").InnerText);
        }

        /// <summary>
        /// Builds lowercase hex with no separators. For example, hash bytes 0x0F and 0xA0 become
        /// "0F-A0" from BitConverter, then "0fa0" once the dashes are removed and the text is
        /// lowercased.
        /// </summary>
        private static string MD5(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        [Fact]
        public void EmptyUsernameLeavesCredentialsOut()
        {
            // A password is still supplied here, so an empty username alone is enough to drop the
            // whole Credentials element.
            Assert.Null(Format(new PatientApiFormatter(), "", "pass", false).SelectSingleNode("EWDS/RequestHeader/Credentials"));
        }

        [Fact]
        public void CompressionAddsItsFlagToTheContent()
        {
            var doc = Format(new PatientApiFormatter(), "user", "pass", true);

            // The flag is written with bool.ToString() casing ("True") inside the PatientAPI
            // content, next to any formatter items.
            Assert.Equal("True", doc.SelectSingleNode("EWDS/RequestBody/RequestMethod/Content/PatientAPI/CompressData").InnerText);
        }

        [Fact]
        public void NullFormatterGivesEmptyContent()
        {
            // The Content element must still exist, because otherwise SelectSingleNode returns
            // null and the test fails with a NullReferenceException instead of an assertion.
            Assert.Equal("", Format(null, "user", "pass", true).SelectSingleNode("EWDS/RequestBody/RequestMethod/Content").InnerXml);
        }

        [Fact]
        public void FormatterEncodesValuesAndRefusesADuplicateKey()
        {
            var formatter = new PatientApiFormatter();
            formatter.Add(BelnoRaConstants.Notes, "a<b & \"c\"");

            // The element name comes from the key constant, and the value has <, & and " replaced
            // by XML entities.
            Assert.Equal("<PatientAPI><Notes>a&lt;b &amp; &quot;c&quot;</Notes></PatientAPI>", formatter.FormattedItems);
            // A second Add with the same key throws even though the value type differs, so keys
            // are unique per formatter.
            Assert.Throws<ArgumentException>(() => formatter.Add(BelnoRaConstants.Notes, 1));
        }
    }

    public class SetPasswordTests
    {
        /// <summary>
        /// The sender is the dialog itself. If the handler is renamed, GetMethod returns null and
        /// the test fails with a NullReferenceException.
        /// </summary>
        private static void Raise(fnSetPassword dialog, string handler, EventArgs e)
        {
            typeof(fnSetPassword).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { dialog, e });
        }

        private static Control Field(fnSetPassword dialog, string name)
        {
            return (Control)typeof(fnSetPassword).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        /// <summary>
        /// Assigning Text raises no KeyUp, so the handler is invoked by hand. The key passed is
        /// arbitrary.
        /// </summary>
        private static void Retype(fnSetPassword dialog, string text)
        {
            dialog.tbRetypePassword.Text = text;
            Raise(dialog, "tbRetypePassword_KeyUp", new KeyEventArgs(Keys.A));
        }

        [Fact]
        public void RetypedPasswordMustMatchAValidPassword()
        {
            using (var dialog = new fnSetPassword())
            {
                // Show is needed because a WinForms control reports Visible as false while its
                // parent form is hidden, which would make the label assertions meaningless.
                dialog.Show();
                var ok = Field(dialog, "btnOk");
                var mismatch = Field(dialog, "lblInvalidPassword");
                dialog.tbPassword.Text = "Secret123";

                Retype(dialog, "Secret123");
                // A matching retype is not enough on its own: OK stays disabled until
                // tbPassword_Leave has accepted the first password.
                Assert.False(ok.Enabled);

                Raise(dialog, "tbPassword_Leave", EventArgs.Empty);
                Retype(dialog, "Secret12");
                Assert.False(ok.Enabled);
                Assert.True(mismatch.Visible);

                Retype(dialog, "Secret123");
                Assert.True(ok.Enabled);
                Assert.False(mismatch.Visible);

                // Changing the first password after a successful match must disable OK again once
                // the field is left, because the retype no longer matches.
                dialog.tbPassword.Text = "Secret456";
                Raise(dialog, "tbPassword_Leave", EventArgs.Empty);
                Assert.False(ok.Enabled);
                Assert.True(mismatch.Visible);
            }
        }
    }
}
