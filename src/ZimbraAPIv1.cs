/*
 * Wraps a mail server's SOAP API. Each public operation builds an XML request body by string
 * concatenation, wraps it in a SOAP envelope carrying the caller's auth token and session, and
 * posts it through ZimbraHelpers.POST_SOAP, which picks the admin or user endpoint from the
 * request's namespace. Callers first get an authTokenInfo from generate_UserAuthToken or
 * generate_AdminAuthToken and pass it to every later call. Replies are read by tag name from the
 * returned XmlDocument, and any element named error turns into false, an empty list or the string
 * "Error" rather than an exception. Uploaded file ids feed the attachment lists of drafts and sent
 * mail.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.Xml;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace DravoFen
{
    public class ZimbraAPI
    {

        #region zimbraStructs
        /// <summary>
        /// Carries the credentials that buildSOAPEnvelope writes into every request header after
        /// authentication.
        /// </summary>
        public struct authTokenInfo
        {
            /// <summary>
            /// Taken from the first authToken element of the auth reply; it stays null if the reply
            /// has none, which then produces an empty authToken header element.
            /// </summary>
            public string authToken;
            /// <summary>
            /// Taken from the first session element of the auth reply and written as the session id
            /// attribute; it is also sent as the JSESSIONID cookie on uploads.
            /// </summary>
            public string sessionId;

        }

        /// <summary>
        /// Input for create_UserAccount, where each field becomes either the account name, the
        /// password or one named account attribute.
        /// </summary>
        public struct UserInfo
        {
            /// <summary>
            /// Supplies the account name (emailaddress), the password and the name, description and
            /// notes attributes.
            /// </summary>
            public generalInfo GeneralInfo;
            /// <summary>
            /// Supplies phone, company, title and postal attributes; null fields are sent as empty
            /// elements.
            /// </summary>
            public contactInfo ContactInfo;
            public struct contactInfo
            {
                public string phone;
                public string homephone;
                public string mobilephone;
                public string pagernumber;
                public string faxnumber;
                public string company;
                public string jobtitle;
                public string address;
                public string city;
                public string state;
                public string postalcode;
                public string country;
            }
            public struct generalInfo
            {
                public string emailaddress;
                public string password;
                public string firstname;
                public string initials;
                public string lastname;
                public string description;
                public string notes;
            }
        }

        /// <summary>
        /// Input for save_Draft and send_Email: a plain-text subject and body, recipients, and
        /// upload ids to attach.
        /// </summary>
        public struct EMailMessageInfo
        {
            public string subject;
            public string body;
            /// <summary>
            /// Ids returned by upload_File; null or empty entries are skipped, and the rest are
            /// joined with commas into one aid attribute.
            /// </summary>
            public string[] attachmentIds;
            /// <summary>
            /// Recipients; send_Email refuses a null list, and entries with a null address are left
            /// out of the request.
            /// </summary>
            public email[] emailList;
            public struct email
            {
                public string address;
                /// <summary>
                /// Written as the t attribute of the recipient element through its StringValue
                /// code; a default-initialised struct has the value to.
                /// </summary>
                public AddressType addressType;
                public enum AddressType
                {
                    [StringValue("t")]
                    to,
                    [StringValue("c")]
                    cc
                }
            }
        }

        /// <summary>
        /// One contact as read by get_UserContacts or written by create_UserContact. The so fields
        /// are stored as custom attributes with spaced names, and sosrcsiteid plus sofldid together
        /// act as the key for finding an existing contact.
        /// </summary>
        public struct ContactInfo
        {
            /// <summary>
            /// Server-assigned id kept as a string; matchContact parses it to an int, and an
            /// unparsable id reads as 0, meaning no match.
            /// </summary>
            public string contactid;
            public string firstname;
            public string lastname;
            public string middlename;
            public string email;
            public string jobtitle;
            public string company;
            public string notes;
            public string sovisibleid;
            public string sofldid;
            public string sosrcsitename;
            public string sosrcsiteid;



        }
        /// <summary>
        /// Input for create_CalendarAppointment; the enum members map to the codes that request
        /// uses through their StringValue attributes.
        /// </summary>
        public struct CalendarAppointmentInfo
        {
            /// <summary>
            /// Free/busy state, sent as the fb attribute of the appointment component.
            /// </summary>
            public enum Display
            {
                [StringValue("F")]
                free,
                [StringValue("T")]
                tentative,
                [StringValue("B")]
                busy,
                [StringValue("O")]
                outofoffice
            }
            public string subject;
            public string body;
            public string location;
            /// <summary>
            /// Start and end are sent as the d attribute with a fixed time-zone id, so the
            /// wall-clock value is read in that zone.
            /// </summary>
            public ZimbraDateTime startdatetime;
            public ZimbraDateTime enddatetime;
            /// <summary>
            /// Sent as allDay="1" when true and "0" otherwise.
            /// </summary>
            public bool allday;
            /// <summary>
            /// Minutes before the start at which the display alarm fires; it is sent as a relative
            /// trigger with neg="1".
            /// </summary>
            public int reminder;
            public string organizer;
            public Display display;
            /// <summary>
            /// Each attendee with a non-empty address is listed both as an invitee and as a To
            /// recipient; a null list makes create_CalendarAppointment return false.
            /// </summary>
            public attendee[] attendeeList;
            public struct attendee
            {
                public string emailaddress;
                /// <summary>
                /// Sent as the role attribute, REQ or OPT.
                /// </summary>
                public AttendeeImportance attendeeimportance;
                public enum AttendeeImportance
                {
                    [StringValue("REQ")]
                    required,
                    [StringValue("OPT")]
                    optional
                }
            }


        }
        /// <summary>
        /// Holds a date and time already formatted as the compact string the appointment request
        /// expects.
        /// </summary>
        public class ZimbraDateTime
        {
            public string Datetime;
            public ZimbraDateTime(DateTime datetime)
            {
                // The T is copied literally and the seconds are always 00, so a time of 14:35:59
                // becomes ...T143500 and the seconds are dropped. The invariant culture keeps the
                // digits Western regardless of the thread's locale.
                Datetime = datetime.ToString(@"yyyyMMddTHHmm00", CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Leaves Datetime null, which XmlText passes through, so the request's d attribute
            /// ends up empty.
            /// </summary>
            public ZimbraDateTime()
            {
            }
        }
        #endregion
        #region zimbraClasses
        /// <summary>
        /// WebClient that attaches one CookieContainer to every request it creates, so the upload
        /// carries the auth cookies.
        /// </summary>
        class WebClientWithCookies : WebClient
        {
            CookieContainer _cookies = null;

            public WebClientWithCookies(CookieContainer cookies)
            {
                _cookies = cookies;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address) as HttpWebRequest;
                // The cast yields an HttpWebRequest for the http and https addresses used here,
                // and the container's cookies go out only where their domain matches the request
                // host.
                request.CookieContainer = _cookies;
                return request;
            }
        }


        #endregion

        #region ZimbraAPI
        /// <summary>
        /// Base address for user SOAP calls and uploads; the constructor guarantees the trailing
        /// slash.
        /// </summary>
        private string ZimbraWebAddress;
        private string ZimbraAdminWebAddress;
        /// <summary>
        /// Shared secret for preauth HMACs; the ZimbraHelpers copy is the one that is actually
        /// used.
        /// </summary>
        private string preAuthKey;

        /// <summary>
        /// Owns the endpoints and preauth key; every request in this class goes through its
        /// buildSOAPEnvelope and POST_SOAP.
        /// </summary>
        public ZimbraHelpers HelperMethods;

        /// <summary>
        /// Escapes the five XML special characters for text and attribute values, so "A&amp;B"
        /// becomes "A&amp;amp;B". Null is returned as null, and string concatenation then turns it
        /// into nothing.
        /// </summary>
        private static string XmlText(string value)
        {
            return value == null ? null : SecurityElement.Escape(value);
        }

        //Class Constructor
        public ZimbraAPI(string ZimbraWebAddress, string ZimbraAdminWebAddress, string preAuthKey = "")
        {
            // A base address without a trailing slash gets one, so appending "service/soap/" or
            // "service/upload" forms a valid path. ZimbraHelpers receives the raw arguments and
            // normalises them itself.
            if (!ZimbraWebAddress.EndsWith("/")) { ZimbraWebAddress += "/"; }
            if (!ZimbraAdminWebAddress.EndsWith("/")) { ZimbraAdminWebAddress += "/"; }
            this.ZimbraWebAddress = ZimbraWebAddress;
            this.ZimbraAdminWebAddress = ZimbraAdminWebAddress;
            this.preAuthKey = preAuthKey;

            HelperMethods = new ZimbraHelpers(ZimbraWebAddress, ZimbraAdminWebAddress, preAuthKey);
        }

        /// <summary>
        /// With the default empty password it authenticates by preauth: a current millisecond
        /// timestamp plus an HMAC of the user and that timestamp under preAuthKey. Any other
        /// password, including null, uses password authentication. A failed login yields a struct
        /// whose fields are null, not an exception.
        /// </summary>
        public authTokenInfo generate_UserAuthToken(string user, string password = "")
        {
            // The same timestamp has to appear in both the preauth attribute and the HMAC input,
            // or the server cannot verify the value.
            string CurrentTimeStamp = HelperMethods.generate_TimeStamp();
            string SOAPMessage;
            if (password == "")
            {
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<AuthRequest xmlns=\"urn:zimbraAccount\"><account by=\"name\">" + XmlText(user) + "</account><preauth timestamp=\"" + CurrentTimeStamp + "\">" + HelperMethods.generate_preAuthVal(user, CurrentTimeStamp) + "</preauth></AuthRequest>");
            }
            else
            {
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<AuthRequest xmlns=\"urn:zimbraAccount\"><account by=\"name\">" + XmlText(user) + "</account><password>" + XmlText(password) + "</password></AuthRequest>");
            }
            XmlDocument responseDoc = HelperMethods.POST_SOAP(SOAPMessage);
            authTokenInfo userAuthInfo = new authTokenInfo();
            // Only the first match of each tag is used; InnerXml returns the element's text
            // content.
            XmlNodeList xmlnodesearch = responseDoc.GetElementsByTagName("authToken");
            if (xmlnodesearch[0] != null)
            {
                userAuthInfo.authToken = xmlnodesearch[0].InnerXml;
            }
            xmlnodesearch = responseDoc.GetElementsByTagName("session");
            if (xmlnodesearch[0] != null)
            {
                userAuthInfo.sessionId = xmlnodesearch[0].InnerXml;
            }
            return userAuthInfo;
        }

        /// <summary>
        /// Admin login; the urn:zimbraAdmin namespace in the body is what makes POST_SOAP send it
        /// to the admin endpoint. No auth header is needed, so the envelope is built with an empty
        /// token.
        /// </summary>
        public authTokenInfo generate_AdminAuthToken(string user, string password)
        {
            string SOAPMessage = HelperMethods.buildSOAPEnvelope("<AuthRequest xmlns=\"urn:zimbraAdmin\"><name>" + XmlText(user) + "</name><password>" + XmlText(password) + "</password></AuthRequest>");
            XmlDocument responseDoc = HelperMethods.POST_SOAP(SOAPMessage);

            XmlNodeList xmlnodesearch = responseDoc.GetElementsByTagName("authToken");
            authTokenInfo adminAuthTokenInfo = new authTokenInfo();
            if (xmlnodesearch[0] != null)
            {
                adminAuthTokenInfo.authToken = xmlnodesearch[0].InnerXml;
            }
            xmlnodesearch = responseDoc.GetElementsByTagName("session");
            if (xmlnodesearch[0] != null)
            {
                adminAuthTokenInfo.sessionId = xmlnodesearch[0].InnerXml;
            }
            return adminAuthTokenInfo;
        }

        /// <summary>
        /// Uploads one file as a multipart form post, sending the token and session as cookies, and
        /// returns the server's upload id or "Error". The call blocks until the upload finishes,
        /// and WebClient errors propagate as exceptions.
        /// </summary>
        public string upload_File(string filePath, authTokenInfo UserAuthToken)
        {

            CookieContainer ZimbraCookieContainer = new CookieContainer();
            Cookie ZimbraAuthCookie = new Cookie("ZM_AUTH_TOKEN", UserAuthToken.authToken);
            ZimbraAuthCookie.Domain = "mailhost.example";
            ZimbraCookieContainer.Add(ZimbraAuthCookie);
            ZimbraAuthCookie = new Cookie("JSESSIONID", UserAuthToken.sessionId);
            ZimbraAuthCookie.Domain = "mailhost.example";
            ZimbraCookieContainer.Add(ZimbraAuthCookie);
            WebClientWithCookies ZimbraWebClient = new WebClientWithCookies(ZimbraCookieContainer);
            // The server returns a short comma-separated script-like reply, and the id is taken
            // from it below.
            byte[] responseBytes = ZimbraWebClient.UploadFile(ZimbraWebAddress + "service/upload", filePath);
            string response = System.Text.Encoding.UTF8.GetString(responseBytes);
            string[] SplitResult = response.Split(',');
            // x is incremented before the test, so when part i matches, x is i+1 and points at the
            // part that follows. For a reply 200,'null','abc-123' the match is at index 1, x is 2,
            // and splitting "'abc-123'" on quotes gives "abc-123" at index 1.
            int x = 0;
            foreach (string part in SplitResult)
            {
                x++;
                if (part.Trim() == "'null'")
                {

                    return SplitResult[x].Split('\'')[1];
                }
            }
            return "Error";

        }
        #region events delegate

        /// <summary>
        /// Raised with the WebClient's percentage, from 0 to 100.
        /// </summary>
        public delegate void AsyncUploadProgressChangedEventHandler(int ProgressPercentage);
        /// <summary>
        /// Raised once per upload with either the upload id or "Error".
        /// </summary>
        public delegate void AsyncUploadCompletedEventHandler(string fileId);
        #endregion


        public event AsyncUploadProgressChangedEventHandler AsyncUploadProgressChanged;
        /// <summary>
        /// Starts an upload and returns at once; the result arrives through AsyncUploadCompleted.
        /// Each call builds its own client, but all of them report through this instance's two
        /// events, so overlapping uploads cannot be told apart by the event arguments.
        /// </summary>
        public void upload_FileAsync(string filePath, authTokenInfo UserAuthToken)
        {

            CookieContainer ZimbraCookieContainer = new CookieContainer();
            Cookie ZimbraAuthCookie = new Cookie("ZM_AUTH_TOKEN", UserAuthToken.authToken);
            ZimbraAuthCookie.Domain = "mailhost.example";
            ZimbraCookieContainer.Add(ZimbraAuthCookie);
            ZimbraAuthCookie = new Cookie("JSESSIONID", UserAuthToken.sessionId);
            ZimbraAuthCookie.Domain = "mailhost.example";
            ZimbraCookieContainer.Add(ZimbraAuthCookie);
            WebClientWithCookies ZimbraWebClient = new WebClientWithCookies(ZimbraCookieContainer);
            ZimbraWebClient.UploadProgressChanged += new UploadProgressChangedEventHandler(WebClientUploadProgressChanged);
            ZimbraWebClient.UploadFileCompleted += new UploadFileCompletedEventHandler(WebClientUploadCompleted);
            ZimbraWebClient.UploadFileAsync(new Uri(ZimbraWebAddress + "service/upload"), filePath);
        }
        private void WebClientUploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            // Does nothing if no handler is subscribed.
            AsyncUploadProgressChanged?.Invoke(e.ProgressPercentage);
        }
        public event AsyncUploadCompletedEventHandler AsyncUploadCompleted;
        private void WebClientUploadCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            // A failed upload leaves e.Result unusable, so an empty string is parsed instead; it
            // contains no 'null' part and ends in the "Error" event.
            string response = e.Error == null ? System.Text.Encoding.UTF8.GetString(e.Result) : "";

            bool Success = false;
            string[] SplitResult = response.Split(',');
            int x = 0;
            // Same parsing as upload_File; break makes sure the event is raised only once even if
            // the marker appears twice.
            foreach (string part in SplitResult)
            {
                x++;
                if (part.Trim() == "'null'")
                {
                    AsyncUploadCompleted?.Invoke(SplitResult[x].Split('\'')[1]);
                    Success = true;
                    break;
                }
            }
            if (!Success)
            {
                AsyncUploadCompleted?.Invoke("Error");
            }

        }


        /// <summary>
        /// Saves a message as a draft and returns a preauth redirect URL that opens it, or "Error".
        /// Recipients are optional here, unlike send_Email.
        /// </summary>
        public string save_Draft(EMailMessageInfo emailMessage, authTokenInfo AuthTokenInfo)
        {

            string EmailsSOAPBlock = "";
            if (emailMessage.emailList != null)
            {
                foreach (EMailMessageInfo.email email in emailMessage.emailList)
                {
                    if (email.address != null)
                    {
                        EmailsSOAPBlock += "<e t=\"" + XML_and_Enum_Helpers.StringValue_FromEnum(email.addressType) + "\" a=\"" + XmlText(email.address) + "\" />";
                    }
                }
            }

            // The trailing comma after the last id is removed below, so ids "a" and "b" give
            // aid="a,b". With no ids this block is never inserted, because haveattachment stays
            // false.
            string AttachmentsSOAPBlock = "<attach aid=\"";

            bool haveattachment = false;
            foreach (string fileId in emailMessage.attachmentIds ?? new string[0])
            {
                if (!(fileId == "" || fileId == null))
                {
                    AttachmentsSOAPBlock += XmlText(fileId) + ",";
                    haveattachment = true;
                }

            }
            AttachmentsSOAPBlock = AttachmentsSOAPBlock.Remove(AttachmentsSOAPBlock.Length - 1) + "\"></attach>";

            string SOAPMessage;
            if (haveattachment)
            {
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<SaveDraftRequest xmlns=\"urn:zimbraMail\"><m>" + EmailsSOAPBlock + "<su>" + XmlText(emailMessage.subject) + "</su><mp ct=\"text/plain\" ><content>" + XmlText(emailMessage.body) + "</content></mp>" + AttachmentsSOAPBlock + "</m></SaveDraftRequest>", AuthTokenInfo);

            }
            else
            {
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<SaveDraftRequest xmlns=\"urn:zimbraMail\"><m>" + EmailsSOAPBlock + "<su>" + XmlText(emailMessage.subject) + "</su><mp ct=\"text/plain\" ><content>" + XmlText(emailMessage.body) + "</content></mp></m></SaveDraftRequest>", AuthTokenInfo);
            }
            XmlDocument responseDoc = HelperMethods.POST_SOAP(SOAPMessage);
            XmlNodeList responseNodes;
            // Any element named error anywhere in the reply counts as failure, which also covers
            // the parsed WebException text from POST_SOAP when it contains such a tag.
            responseNodes = responseDoc.GetElementsByTagName("error");
            string existingid = "";
            if (responseNodes[0] != null)
            {
                return "Error";
            }
            else
            {
                responseNodes = responseDoc.GetElementsByTagName("m");
                // If several m elements are returned, the last id wins.
                foreach (XmlNode node in responseNodes)
                {
                    existingid = node.Attributes["id"].InnerText;
                }
            }
            if (existingid != "")
            {
                // The auth token is placed in the query string unencoded, so the URL carries the
                // caller's credentials.
                return ZimbraWebAddress + "service/preauth?isredirect=1&redirectURL=/?id=" + existingid + "&authtoken=" + AuthTokenInfo.authToken;
            }
            else
                return "Error";
        }

        /// <summary>
        /// Creates an account through the admin API, so AuthTokenInfo has to come from
        /// generate_AdminAuthToken. Every attribute is sent even when empty, and the result is
        /// false only when the reply contains an error element.
        /// </summary>
        public bool create_UserAccount(UserInfo User, authTokenInfo AuthTokenInfo)
        {
            string SOAPMessage = HelperMethods.buildSOAPEnvelope("<CreateAccountRequest xmlns=\"urn:zimbraAdmin\"><name>" + XmlText(User.GeneralInfo.emailaddress) + "</name><password>" + XmlText(User.GeneralInfo.password) + "</password><a n=\"givenName\">" + XmlText(User.GeneralInfo.firstname) + "</a><a n=\"initials\">" + XmlText(User.GeneralInfo.initials) + "</a><a n=\"sn\">" + XmlText(User.GeneralInfo.lastname) + "</a><a n=\"description\">" + XmlText(User.GeneralInfo.description) + "</a><a n=\"zimbraNotes\">" + XmlText(User.GeneralInfo.notes) + "</a><a n=\"telephoneNumber\">" + XmlText(User.ContactInfo.phone) + "</a><a n=\"homePhone\">" + XmlText(User.ContactInfo.homephone) + "</a><a n=\"mobile\">" + XmlText(User.ContactInfo.mobilephone) + "</a><a n=\"pager\">" + XmlText(User.ContactInfo.pagernumber) + "</a><a n=\"facsimileTelephoneNumber\">" + XmlText(User.ContactInfo.faxnumber) + "</a><a n=\"company\">" + XmlText(User.ContactInfo.company) + "</a><a n=\"title\">" + XmlText(User.ContactInfo.jobtitle) + "</a><a n=\"street\">" + XmlText(User.ContactInfo.address) + "</a><a n=\"l\">" + XmlText(User.ContactInfo.city) + "</a><a n=\"st\">" + XmlText(User.ContactInfo.state) + "</a><a n=\"postalCode\">" + XmlText(User.ContactInfo.postalcode) + "</a><a n=\"co\">" + XmlText(User.ContactInfo.country) + "</a></CreateAccountRequest>", AuthTokenInfo);
            XmlDocument responseDoc = HelperMethods.POST_SOAP(SOAPMessage);

            XmlNodeList responseNodesearch = responseDoc.GetElementsByTagName("error");
            if (responseNodesearch[0] != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches every contact of the authenticated user in one request. An error reply gives an
        /// empty list, as does a reply with no cn elements.
        /// </summary>
        public IList<ContactInfo> get_UserContacts(authTokenInfo AuthTokenInfo)
        {
            IList<ContactInfo> contacts = new List<ContactInfo>();
            string SOAPMessage = HelperMethods.buildSOAPEnvelope("<GetContactsRequest xmlns=\"urn:zimbraMail\"></GetContactsRequest>", AuthTokenInfo);
            XmlDocument responseDoc = HelperMethods.POST_SOAP(SOAPMessage);
            XmlNodeList responseNodes;
            responseNodes = responseDoc.GetElementsByTagName("error");
            if (responseNodes[0] != null)
            {
                return contacts;
            }
            else
            {
                responseNodes = responseDoc.GetElementsByTagName("cn");

                if (responseNodes[0] != null)
                {
                    ContactInfo contact;
                    // GetElementsByTagName matches descendants at any depth, so every cn element
                    // in the reply yields one entry.
                    foreach (XmlElement node in responseNodes)
                    {
                        contact = new ContactInfo();
                        contact.contactid = node.Attributes["id"].Value;
                        XmlNodeList fieldNodes = node.GetElementsByTagName("a");
                        foreach (XmlElement x in fieldNodes)
                        {
                            // Attribute names not listed below are ignored; a repeated name keeps
                            // its last value.
                            switch (x.Attributes["n"].Value)
                            {
                                case "firstName":
                                    contact.firstname = x.InnerText;
                                    break;
                                case "middleName":
                                    contact.middlename = x.InnerText;
                                    break;
                                case "lastName":
                                    contact.lastname = x.InnerText;
                                    break;
                                case "email":
                                    contact.email = x.InnerText;
                                    break;
                                case "jobTitle":
                                    contact.jobtitle = x.InnerText;
                                    break;
                                case "company":
                                    contact.company = x.InnerText;
                                    break;
                                case "notes":
                                    contact.notes = x.InnerText;
                                    break;
                                case "SO Src Site Name":
                                    contact.sosrcsitename = x.InnerText;
                                    break;
                                case "SO Src Site Id":
                                    contact.sosrcsiteid = x.InnerText;
                                    break;
                                case "SO Fld Id":
                                    contact.sofldid = x.InnerText;
                                    break;
                                case "SO Visible ID":
                                    contact.sovisibleid = x.InnerText;
                                    break;
                            }
                        }
                        contacts.Add(contact);
                    }
                }
            }
            return contacts;
        }


        //Tries to Match A Zimbra contact with a SO contact and returns the contactid if sucessful & 0 if not found
        private int matchContact(string sosrcsiteid, string sofldid, authTokenInfo AuthTokenInfo)
        {
            // Downloads the full contact list on every call and returns the first contact whose
            // two source ids both match exactly. The result is 0 when nothing matches or when the
            // matched id is not an integer.
            int contactId = 0;
            IList<ContactInfo> contacts = get_UserContacts(AuthTokenInfo);
            foreach (ContactInfo c in contacts)
            {

                if (c.sosrcsiteid == sosrcsiteid && c.sofldid == sofldid)
                {
                    Int32.TryParse(c.contactid,out contactId);
                    break;
                }
            }
            return contactId;
        }

        //Returns true if Zimbra contact was created/modified successfully , false otherwise
        public bool create_UserContact(ContactInfo contactInfo, authTokenInfo AuthTokenInfo)
        {
            // Upserts keyed by the pair sosrcsiteid and sofldid. When both are set and a matching
            // contact exists, it is modified; otherwise a new contact is created, even if an
            // identical one exists without those ids.
            string SOAPMessage;
            int existingContactId = 0;
            if (!String.IsNullOrEmpty(contactInfo.sosrcsiteid) && !String.IsNullOrEmpty(contactInfo.sofldid))
            {
                existingContactId = matchContact(contactInfo.sosrcsiteid, contactInfo.sofldid, AuthTokenInfo);
            }

            // On create, null fields go out as empty attribute elements.
            if (existingContactId == 0)
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<CreateContactRequest xmlns=\"urn:zimbraMail\"><cn><a n=\"firstName\">" + XmlText(contactInfo.firstname) + "</a><a n=\"middleName\">" + XmlText(contactInfo.middlename) + "</a><a n=\"lastName\">" + XmlText(contactInfo.lastname) + "</a><a n=\"email\">" + XmlText(contactInfo.email) + "</a><a n=\"jobTitle\">" + XmlText(contactInfo.jobtitle) + "</a><a n=\"company\">" + XmlText(contactInfo.company) + "</a><a n=\"notes\">" + XmlText(contactInfo.notes) + "</a><a n=\"SO Src Site Name\">" + XmlText(contactInfo.sosrcsitename) + "</a><a n=\"SO Src Site Id\">" + XmlText(contactInfo.sosrcsiteid) + "</a><a n=\"SO Fld Id\">" + XmlText(contactInfo.sofldid) + "</a><a n=\"SO Visible ID\">" + XmlText(contactInfo.sovisibleid) + "</a></cn></CreateContactRequest>", AuthTokenInfo);
            else
            {
                // On modify, empty or null fields are left out of the request entirely, so this
                // path only adds or overwrites the fields that have values.
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<ModifyContactRequest xmlns=\"urn:zimbraMail\"><cn id=\"" + existingContactId.ToString() + "\">"
                + (String.IsNullOrEmpty(contactInfo.firstname) ? "" : "<a n=\"firstName\">" + XmlText(contactInfo.firstname) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.middlename) ? "" : "<a n=\"middleName\">" + XmlText(contactInfo.middlename) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.lastname) ? "" : "<a n=\"lastName\">" + XmlText(contactInfo.lastname) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.email) ? "" : "<a n=\"email\">" + XmlText(contactInfo.email) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.jobtitle) ? "" : "<a n=\"jobTitle\">" + XmlText(contactInfo.jobtitle) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.company) ? "" : "<a n=\"company\">" + XmlText(contactInfo.company) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.notes) ? "" : "<a n=\"notes\">" + XmlText(contactInfo.notes) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.sosrcsitename) ? "" : "<a n=\"SO Src Site Name\">" + XmlText(contactInfo.sosrcsitename) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.sosrcsiteid) ? "" : "<a n=\"SO Src Site Id\">" + XmlText(contactInfo.sosrcsiteid) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.sofldid) ? "" : "<a n=\"SO Fld Id\">" + XmlText(contactInfo.sofldid) + "</a>")
                + (String.IsNullOrEmpty(contactInfo.sovisibleid) ? "" : "<a n=\"SO Visible ID\">" + XmlText(contactInfo.sovisibleid) + "</a>")
                + "</cn></ModifyContactRequest>", AuthTokenInfo);
            }
            XmlDocument xmlresponse = HelperMethods.POST_SOAP(SOAPMessage);


            XmlNodeList responseNodesearch = xmlresponse.GetElementsByTagName("error");
            if (responseNodesearch[0] != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a plain-text message with optional attachments. It returns false without any
        /// network call when emailList is null, and false when the reply contains an error element.
        /// A non-null list whose addresses are all null is still sent.
        /// </summary>
        public bool send_Email(EMailMessageInfo emailMessage, authTokenInfo AuthTokenInfo)
        {

            string EmailsSOAPBlock = "";
            if (emailMessage.emailList != null)
            {
                foreach (EMailMessageInfo.email email in emailMessage.emailList)
                {
                    if (email.address != null)
                    {
                        EmailsSOAPBlock += "<e t=\"" + XML_and_Enum_Helpers.StringValue_FromEnum(email.addressType) + "\" a=\"" + XmlText(email.address) + "\" />";
                    }
                }
            }
            else
            {
                //return error: you cannot send an email without recipients
                return false;
            }

            // Ids are joined and the final comma dropped as in save_Draft; the block is used only
            // when at least one id is non-empty.
            string AttachmentsSOAPBlock = "<attach aid=\"";

            bool haveattachment = false;
            foreach (string fileId in emailMessage.attachmentIds ?? new string[0])
            {
                if (!(fileId == "" || fileId == null))
                {
                    AttachmentsSOAPBlock += XmlText(fileId) + ",";
                    haveattachment = true;
                }

            }
            AttachmentsSOAPBlock = AttachmentsSOAPBlock.Remove(AttachmentsSOAPBlock.Length - 1) + "\"></attach>";

            string SOAPMessage;
            if (haveattachment)
            {
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<SendMsgRequest xmlns=\"urn:zimbraMail\"><m>" + EmailsSOAPBlock + "<su>" + XmlText(emailMessage.subject) + "</su><mp ct=\"text/plain\" ><content>" + XmlText(emailMessage.body) + "</content></mp>" + AttachmentsSOAPBlock + "</m></SendMsgRequest>", AuthTokenInfo);

            }
            else
            {
                SOAPMessage = HelperMethods.buildSOAPEnvelope("<SendMsgRequest xmlns=\"urn:zimbraMail\"><m>" + EmailsSOAPBlock + "<su>" + XmlText(emailMessage.subject) + "</su><mp ct=\"text/plain\" ><content>" + XmlText(emailMessage.body) + "</content></mp></m></SendMsgRequest>", AuthTokenInfo);
            }
            XmlDocument XMLresponse = HelperMethods.POST_SOAP(SOAPMessage);

            var xmlnodeList = XMLresponse.GetElementsByTagName("error");

            if (xmlnodeList[0] != null)
            {

                return false;
            }
            return true;
        }



        /// <summary>
        /// Creates a confirmed, public, opaque appointment with a display reminder and mails an
        /// HTML invitation to every attendee. It returns false at once for a null attendee list.
        /// </summary>
        public bool create_CalendarAppointment(CalendarAppointmentInfo calendarAppointmentInfo, authTokenInfo AuthTokenInfo)
        {//添加会议

            // The request expects the flag as "1" or "0", not as a boolean word.
            string alldayvalue = "0";
            if (calendarAppointmentInfo.allday)
                alldayvalue = "1";

            string EmailsSOAPBlock = "";
            string TOEmailsSOAPBlock = "";
            if (calendarAppointmentInfo.attendeeList != null)
            {
                foreach (CalendarAppointmentInfo.attendee attendee in calendarAppointmentInfo.attendeeList)
                {
                    if (attendee.emailaddress != null)
                    {
                        // Null and empty addresses are both skipped, so a list made only of such
                        // entries still creates the appointment, with no attendees.
                        if (attendee.emailaddress != "")
                        {
                            // Each attendee is marked as needing action with an RSVP request, and
                            // role carries REQ or OPT.
                            EmailsSOAPBlock += "<at role=\"" + XML_and_Enum_Helpers.StringValue_FromEnum(attendee.attendeeimportance) + "\" ptst=\"NE\" rsvp=\"1\" a=\"" + XmlText(attendee.emailaddress) + "\" />";
                            TOEmailsSOAPBlock += "<e a=\"" + XmlText(attendee.emailaddress) + "\" t=\"t\"/>";
                        }
                    }
                }
            }
            else
            {
                //return error: you cannot send an email without recipients
                return false;
            }

            // Subject and location are escaped as XML before they are placed inside the CDATA HTML
            // body, so special characters show up there as HTML entities, which a browser renders
            // as the original characters.
            string SOAPMessage = HelperMethods.buildSOAPEnvelope(
                    "<CreateAppointmentRequest xmlns=\"urn:zimbraMail\" ><m xmlns=\"\"><inv>" +
                        "<comp status=\"CONF\" fb=\"" + XML_and_Enum_Helpers.StringValue_FromEnum(calendarAppointmentInfo.display) + "\" class=\"PUB\" transp=\"O\" draft=\"0\" allDay=\"" + alldayvalue + "\" name=\"" + XmlText(calendarAppointmentInfo.subject) + "\" loc=\"" + XmlText(calendarAppointmentInfo.location) + "\">" +
                            EmailsSOAPBlock +
                            "<s tz=\"America/Los_Angeles\" d=\"" + XmlText(calendarAppointmentInfo.startdatetime.Datetime) + "\"/><e tz=\"America/Los_Angeles\" d=\"" + XmlText(calendarAppointmentInfo.enddatetime.Datetime) + "\"/><or a=\"" + XmlText(calendarAppointmentInfo.organizer) + "\"/>" +
                            "<alarm action=\"DISPLAY\"><trigger><rel m=\"" + calendarAppointmentInfo.reminder.ToString() + "\" related=\"START\" neg=\"1\"/></trigger></alarm>" +
                        "</comp>" +
                    "</inv>" +
                    TOEmailsSOAPBlock +
                "<su>\"" + XmlText(calendarAppointmentInfo.subject) + "\"</su><mp ct=\"multipart/alternative\"><mp ct=\"text/html\"><content><![CDATA[<html><body id='htmlmode'><h3>The following is a new meeting request:</h3><table border='0'><tr><th align='left'>Subject:</th><td>" + XmlText(calendarAppointmentInfo.subject) + "</td></tr><tr><th align='left'>Organizer:</th><td>" + XmlText(calendarAppointmentInfo.organizer) + "</td></tr><tr><th align='left'>Location:</th><td>" + XmlText(calendarAppointmentInfo.location) + "</td></tr></table><br /><div style='font-family: times new roman, new york, times, serif; font-size: 12pt; color: #000000'><DIV>Meeting will be held @ <A href='" + XmlText(calendarAppointmentInfo.location) + "'>" + XmlText(calendarAppointmentInfo.location) + "</A></DIV></div></body></html>]]></content></mp></mp></m></CreateAppointmentRequest>", AuthTokenInfo);

            XmlDocument XMLresponse = HelperMethods.POST_SOAP(SOAPMessage);

            var xmlnodeList = XMLresponse.GetElementsByTagName("error");

            if (xmlnodeList[0] != null)
            {

                return false;
            }
            return true;
        }
        /// <summary>
        /// Searches appointments in pages of 1000 and recurses while the server reports more,
        /// merging each later page into the current one. With both dates left at default, no
        /// expansion range is sent; otherwise the range is sent as milliseconds since the Unix
        /// epoch.
        /// </summary>
        public XmlDocument get_CalendarAppointments(authTokenInfo AuthTokenInfo, DateTime FromDateTime = default(DateTime), DateTime ToDateTime = default(DateTime), int offset = 0)
        {
            string calExpandString;
            // For 2500 appointments the calls use offsets 0, 1000 and 2000, and the third reply
            // reports more="0", which ends the recursion.
            int limit = 1000;
            if (FromDateTime == default(DateTime) && ToDateTime == default(DateTime))
            {
                calExpandString = "types=\"appointment\" offset=\"" + offset + "\" fetch=\"all\" limit=\"" + limit + "\">";

            }
            else
            {
                calExpandString = "types=\"appointment\" calExpandInstStart=\"" + HelperMethods.TimeInMSEC_FromEpoch(FromDateTime) + "\" calExpandInstEnd=\"" + HelperMethods.TimeInMSEC_FromEpoch(ToDateTime) + "\" offset=\"" + offset + "\"  fetch=\"all\" limit=\"" + limit + "\">";
            }
            string SOAPMessage = HelperMethods.buildSOAPEnvelope("<SearchRequest xmlns=\"urn:zimbraMail\" " + calExpandString + "<query>item:all</query></SearchRequest>", AuthTokenInfo);
 
            XmlDocument XMLresponse = HelperMethods.POST_SOAP(SOAPMessage);
            XmlNodeList responseNodes;
            responseNodes = XMLresponse.GetElementsByTagName("SearchResponse");
            string more = "0";
            foreach (XmlNode o in responseNodes)
            {
                // Only the first SearchResponse element is read, and its more attribute decides
                // whether another page is requested.
                more = o.Attributes["more"].InnerText;
                break;
            }
            if (more == "1")
            {
                XmlDocument nextAppointments = get_CalendarAppointments(AuthTokenInfo, FromDateTime, ToDateTime, offset + limit);
                XMLresponse = XML_and_Enum_Helpers.mergeXML(nextAppointments, XMLresponse);

            }

            return XMLresponse;
        }

        #region Helper Methods


        /// <summary>
        /// Expands the contact group whose display name equals groupName into recipient entries,
        /// using two passes over one full contact download. The first pass collects member ids and
        /// the second pass reads the matching contacts' email fields.
        /// </summary>
        public EMailMessageInfo.email[] get_emailListFromGroup(string groupName, authTokenInfo AuthTokenInfo)
        {
            string groupMembersId = "";
            string SOAPMessage = HelperMethods.buildSOAPEnvelope(
                        "<GetContactsRequest xmlns=\"urn:zimbraMail\" ></GetContactsRequest>", AuthTokenInfo);
            XmlDocument responseDoc = HelperMethods.POST_SOAP(SOAPMessage);

            XmlNodeList Nodesearch = responseDoc.GetElementsByTagName("cn");
            foreach (XmlNode node in Nodesearch)
            {
                if (node.Attributes["fileAsStr"].InnerText == groupName)
                {
                    foreach (XmlNode member in node.ChildNodes)
                    {
                        if (member.Name == "m")
                        {
                            // Only member values with exactly one colon count; the part after it
                            // is the contact id. Members "x:12" then "x:34" produce "34;12;".
                            string[] splitId = member.Attributes["value"].InnerText.Split(':');
                            if (splitId.Length == 2)
                            {
                                groupMembersId = splitId[1] + ";" + groupMembersId;
                            }
                        }
                    }
                }



            }
            // Each collected id ends with a semicolon, so the split has one extra empty piece;
            // "34;12;" gives 3 pieces and an array of 2. No members gives length 0.
            string[] emailList = new string[groupMembersId.Split(';').Length - 1];
            int i = 0;
            foreach (XmlNode contactNode in Nodesearch)
            {

                // A semicolon is prepended so that every id is bounded on both sides, which stops
                // id 2 from matching inside "12;".
                if ((";" + groupMembersId).Contains(";" + contactNode.Attributes["id"].InnerText + ";"))
                {
                    foreach (XmlNode field in contactNode.ChildNodes)
                    {


                        if (field.Attributes["n"].InnerText == "email")
                        {
                            // The array is sized by member count, so each member contact is
                            // expected to have exactly one email field.
                            emailList[i] = field.InnerText;
                            i++;
                        }

                    }
                }

            }
            // Only address is set, so each entry keeps the default AddressType, to.
            EMailMessageInfo.email[] email = new EMailMessageInfo.email[emailList.Length];
            for (int i2 = 0; i2 < emailList.Length; i2++)
            {
                email[i2].address = emailList[i2];
            }
            return email;
        }

        #endregion
        #endregion

        #region ZimbraHelpers
        /// <summary>
        /// Holds the two endpoints and the preauth key and performs the low-level work: envelope
        /// building, HTTP posting, preauth hashing and timestamps. ZimbraAPI creates one and sends
        /// every request through it.
        /// </summary>
        public class ZimbraHelpers
        {
            #region fields
            private string ZimbraWebAddress;
            private string ZimbraAdminWebAddress;
            private string preAuthKey;
            #endregion
            /// <summary>
            /// Normalises the trailing slashes itself, so it can be constructed directly with the
            /// same results.
            /// </summary>
            public ZimbraHelpers(string ZimbraWebAddress, string ZimbraAdminWebAddress, string preAuthKey = "")
            {
                if (!ZimbraWebAddress.EndsWith("/")) { ZimbraWebAddress += "/"; }
                if (!ZimbraAdminWebAddress.EndsWith("/")) { ZimbraAdminWebAddress += "/"; }
                this.ZimbraWebAddress = ZimbraWebAddress;
                this.ZimbraAdminWebAddress = ZimbraAdminWebAddress;
                this.preAuthKey = preAuthKey;
            }

            #region EmailMethods
            /// <summary>
            /// Concatenates two recipient arrays with list 1 first; duplicates are kept, and a null
            /// argument throws.
            /// </summary>
            public EMailMessageInfo.email[] merge_emailLists(EMailMessageInfo.email[] emailList1, EMailMessageInfo.email[] emailList2)
            {
                EMailMessageInfo.email[] combined;
                combined = new EMailMessageInfo.email[emailList1.Length + emailList2.Length];
                emailList1.CopyTo(combined, 0);
                emailList2.CopyTo(combined, emailList1.Length);
                return combined;
            }
            #endregion

            #region Helper Methods
            /// <summary>
            /// Whole milliseconds since the Unix epoch, truncated toward zero; the DateTime's Kind
            /// is ignored, so a local time is counted as if it were UTC. For 1.5 seconds after the
            /// epoch it returns "1500".
            /// </summary>
            public string TimeInMSEC_FromEpoch(DateTime datetime)
            {
                return ((long)datetime.Subtract(DateTime.UnixEpoch).TotalMilliseconds).ToString();
            }
            /// <summary>
            /// Returns true only if a TCP connection to the host succeeds within the timeout and a
            /// HEAD request then answers 200. Any exception, including a malformed URL, gives
            /// false.
            /// </summary>
            public static bool IsUrlAlive(string aUrl, int aTimeoutSeconds)
            {
                try
                {
                    if (IsDomainAlive(new Uri(aUrl).Host, aTimeoutSeconds))
                    {
                        var request = WebRequest.Create(aUrl);
                        request.Method = "HEAD";
                        // The timeout is in seconds and is converted to the milliseconds that the
                        // request expects.
                        request.Timeout = aTimeoutSeconds * 1000;

                        using var response = (HttpWebResponse)request.GetResponse();

                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
                catch { }
                return false;
            }
            /// <summary>
            /// Probes TCP port 80 of the host and waits at most aTimeoutSeconds; a timeout returns
            /// false, and disposing the client abandons the pending connect.
            /// </summary>
            private static bool IsDomainAlive(string aDomain, int aTimeoutSeconds)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        var result = client.BeginConnect(aDomain, 80, null, null);

                        var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(aTimeoutSeconds));
                        // A completed wait does not mean the connect succeeded; EndConnect below
                        // throws on a refused connection, and the catch turns that into false.
                        if (!success)
                        {
                            return false;
                        }

                        // we have connected
                        client.EndConnect(result);
                        return true;
                    }
                }
                catch { }
                return false;
            }
            //HttpWebReq function that communicates with service.
            public XmlDocument POST_SOAP(string SOAPMessage)
            {
                // Messages declaring the admin namespace go to service/admin/soap/, and all others
                // go to service/soap/. HTTP failures come back as a WebException and are turned
                // into a document instead of being thrown; any other exception propagates.
                try
                {
                    HttpWebRequest pReq;
                    if (SOAPMessage.Contains("xmlns=\"urn:zimbraAdmin\""))
                    {
                        pReq = (HttpWebRequest)HttpWebRequest.Create(ZimbraAdminWebAddress + "service/admin/soap/");
                    }
                    else
                    {
                        pReq = (HttpWebRequest)HttpWebRequest.Create(ZimbraWebAddress + "service/soap/");
                    }
                    // Escapes bare ampersands that do not start a known entity or a numeric
                    // reference, so "a & b" becomes "a &amp; b" while the "&amp;" already produced
                    // by XmlText is left alone.
                    var soapstr = Regex.Replace(SOAPMessage, "&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                    // UTF-8 without a byte-order mark, so the body starts directly with the
                    // envelope and ContentLength matches the bytes written.
                    System.Text.Encoding encoding = new System.Text.UTF8Encoding(false);
                    byte[] reqBuff = encoding.GetBytes(soapstr);

                    pReq.Method = "POST";
                    // ContentLength has to be set before the request stream is opened.
                    pReq.ContentLength = reqBuff.Length;
                    pReq.ContentType = "application/soap+xml; charset=utf-8";
                    System.IO.Stream strmPost = pReq.GetRequestStream();
                    strmPost.Write(reqBuff, 0, reqBuff.Length);
                    strmPost.Close();
                    using (HttpWebResponse Hresponse = (HttpWebResponse)pReq.GetResponse())
                    {
                        System.Text.Encoding enc = System.Text.Encoding.UTF8;
                        System.IO.Stream responseStream = Hresponse.GetResponseStream();
                        System.IO.StreamReader loResponseStream = new System.IO.StreamReader(responseStream, enc);
                        string responseString = loResponseStream.ReadToEnd();
                        XmlDocument Response = XML_and_Enum_Helpers.StringToXML(responseString);
                        return Response;
                    }


                }
                catch (WebException WE)
                {
                    // The exception's text, not the server's fault body, is handed to the parser,
                    // so callers see whatever document StringToXML makes of it.
                    XmlDocument Response = XML_and_Enum_Helpers.StringToXML(WE.ToString());
                    return Response;
                }


            }
            //Builds the skeleton of any SOAP request.
            public string buildSOAPEnvelope(string Request, authTokenInfo AuthTokenInfo = new authTokenInfo())
            {
                // Session id and token are inserted without escaping; with the default struct both
                // are null, which gives an empty session id and an empty authToken element, as the
                // login requests need.
                string SOAPBaseStart = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Header><context xmlns=\"urn:zimbra\"><session id=\"" + AuthTokenInfo.sessionId + "\"/><authToken>" + AuthTokenInfo.authToken + "</authToken></context></soap:Header><soap:Body>";
                string SOAPBaseEnd = "</soap:Body></soap:Envelope>";

                string SOAPRequest = SOAPBaseStart + Request + SOAPBaseEnd;

                return SOAPRequest;
            }
            //method used to compute the preauth value for user authentication. END RESULT IS A lowercase hex HMAC-SHA1 hash
            public string generate_preAuthVal(string user, string timestamp)
            {

                // The input is user, "name", "0" and the timestamp joined by pipes, and it must
                // match exactly what the server computes for the same key. The key is the UTF-8
                // bytes of preAuthKey.
                string encodageString = user + "|name|0|" + timestamp;

                HMACSHA1 auth = new HMACSHA1();
                auth.Key = System.Text.Encoding.UTF8.GetBytes(preAuthKey);
                Byte[] hash = auth.ComputeHash(System.Text.Encoding.UTF8.GetBytes(encodageString));
                // The 20-byte HMAC-SHA1 becomes 40 lowercase hex characters once the dashes are
                // removed.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
            //Generate time stamp to avoid authentication failure.
            public string generate_TimeStamp()
            {
                // Local time minus the epoch, then minus the local UTC offset, gives UTC
                // milliseconds since the epoch. With a +2 hour offset, the local span is two hours
                // too large and 7,200,000 ms is subtracted.
                DateTime currentTime = DateTime.Now;
                TimeSpan spanTime = new TimeSpan(currentTime.Ticks - DateTime.UnixEpoch.Ticks);
                TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(currentTime);
                return ((long)spanTime.TotalMilliseconds - (long)utcOffset.TotalMilliseconds).ToString();
            }
            #endregion
        }
        #endregion
    }
}
