/*
 * Unit tests for helper code that need no server: the Zoom JWT signer and checker, the saved text
 * form of a Zoom connection, the enum and XML helpers, and the merging of Zimbra address lists.
 * Each test builds its objects directly and checks the results with xUnit asserts, and none of
 * them takes the StandIn fixture.
 */
using System;
using System.Buffers.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;
using Email = DravoFen.ZimbraAPI.EMailMessageInfo.email;

namespace DravoFen.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Turns one base64url JWT segment, which carries no '=' padding, back into its UTF-8 JSON
        /// text.
        /// </summary>
        private static string Decode(string part)
        {
            return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(part));
        }

        [Fact]
        public void ZoomJWTGenerator_SignsHS256TokensAndChecksThem()
        {
            ZoomJWTGenerator generator = new ZoomJWTGenerator("key1", "secret1");
            string token = generator.GetToken();
            string[] parts = token.Split('.');

            // A JWT is header, payload and signature joined by two dots, and base64url leaves out
            // the padding, so no '=' may appear anywhere in the token.
            Assert.Equal(3, parts.Length);
            Assert.DoesNotContain("=", token);
            JObject header = JObject.Parse(Decode(parts[0]));
            Assert.Equal("HS256", (string)header["alg"]);
            Assert.Equal("JWT", (string)header["typ"]);
            JObject payload = JObject.Parse(Decode(parts[1]));
            Assert.Equal("key1", (string)payload["iss"]);
            // exp must lie two hours ahead of now. The 60-second slack covers the time between
            // signing and this line: a token made at t with exp t+7200 and read one second later
            // gives 7199, which is inside the range.
            Assert.InRange((long)payload["exp"] - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 7200 - 60, 7200);

            Assert.True(generator.IsValidToken(token));
            // A token signed with another secret must fail even though its key and payload are the
            // same.
            Assert.False(generator.IsValidToken(new ZoomJWTGenerator("key1", "secret2").GetToken()));
            // The header and signature stay as they were while the payload now names key2, so the
            // signature no longer covers what the token says and the check must fail.
            string otherPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"iss\":\"key2\",\"exp\":" + payload["exp"] + "}"));
            Assert.False(generator.IsValidToken(parts[0] + "." + otherPayload + "." + parts[2]));
            // A token with only two segments must be rejected.
            Assert.False(generator.IsValidToken(parts[0] + "." + parts[1]));

            string expired = parts[0] + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"iss\":\"key1\",\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60) + "}"));
            Assert.False(generator.IsValidToken(expired + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret1"), Encoding.UTF8.GetBytes(expired)))));
        }

        [Fact]
        public void ZoomAPI_SavedConnection_RoundTrips()
        {
            ZoomAPI api = new ZoomAPI(new ZoomAPI.APIInfo { apiSite = "https://zoom.test/", apiKey = "k1", apiSecret = "s1", HostUserId = "h1" });
            string saved = api.getSecurityContext();
            // The saved form drops the trailing slash of apiSite and writes data_type=XML even
            // though the test never sets it.
            Assert.Equal("api_site=https://zoom.test&api_key=k1&api_secret=s1&data_type=XML&host_id=h1", saved);

            // Building from the saved string must give the same string back, and ChangeHostUserID
            // must change only host_id.
            ZoomAPI restored = new ZoomAPI(saved);
            Assert.Equal(saved, restored.getSecurityContext());
            restored.ChangeHostUserID("h2");
            Assert.Equal("api_site=https://zoom.test&api_key=k1&api_secret=s1&data_type=XML&host_id=h2", restored.getSecurityContext());
        }

        [Fact]
        public void XML_and_Enum_Helpers_ReadEnumsAndParsePrintAndMergeXml()
        {
            // StringValue_FromEnum gives each member's wire value, not its name: Berlin's time
            // zone goes out as "25" and Screen_Share as "screen_share".
            Assert.Equal("25", XML_and_Enum_Helpers.StringValue_FromEnum(WebExAPI.MeetingInfo.Schedule.TimeZone.GMT_pos01_00_Europe_Berlin));
            Assert.Equal("screen_share", XML_and_Enum_Helpers.StringValue_FromEnum(ZoomAPI.StartType.Screen_Share));

            // Two roots do not make one XML document, so StringToXML returns an "error" root that
            // still holds both id elements. Text that is not XML at all ends up in errorMain with
            // its characters unchanged.
            XmlDocument twoRoots = XML_and_Enum_Helpers.StringToXML("<id>1</id><id>2</id>");
            Assert.Equal("error", twoRoots.DocumentElement.Name);
            Assert.Equal(new[] { "1", "2" }, twoRoots.GetElementsByTagName("id").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("a < b & c", XML_and_Enum_Helpers.StringToXML("a < b & c").GetElementsByTagName("errorMain")[0].InnerText);

            // The children of the second document's root are appended after those of the first
            // root, and the first root's name is kept. XMLToString writes an empty element as <c
            // />.
            XmlDocument merged = XML_and_Enum_Helpers.mergeXML(XML_and_Enum_Helpers.StringToXML("<r><a>1</a></r>"), XML_and_Enum_Helpers.StringToXML("<s><b>2</b><c/></s>"));
            Assert.Equal("<r><a>1</a><b>2</b><c /></r>", XML_and_Enum_Helpers.XMLToString(merged));
        }

        [Fact]
        public void merge_emailLists_KeepsBothListsInOrder()
        {
            ZimbraAPI.ZimbraHelpers helpers = new ZimbraAPI.ZimbraHelpers("http://mail.test", "http://mail.test");
            Email[] first = { new Email { address = "a@mail.test" } };
            Email[] second = { new Email { address = "b@mail.test" }, new Email { address = "c@mail.test", addressType = Email.AddressType.cc } };

            // The expected result is a plain concatenation: the first list, then the second, in
            // order and with each addressType kept, as the cc on c shows.
            Email[] merged = helpers.merge_emailLists(first, second);

            Assert.Equal(new[] { "a@mail.test", "b@mail.test", "c@mail.test" }, merged.Select(e => e.address));
            Assert.Equal(Email.AddressType.cc, merged[2].addressType);
        }
    }
}
