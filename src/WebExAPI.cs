/*
 * Builds XML request messages for a WebEx XML service, posts them over HTTP and returns the reply
 * parsed as an XmlDocument. The constructor escapes the site credentials once into a
 * securityContext fragment, which createMeeting places in the header of its message. createMeeting
 * turns a MeetingInfo into a CreateMeeting body, escaping free text and converting enum fields
 * through their StringValue attributes, then passes the string to POST_XML. POST_XML sends the
 * message as UTF-8. If a WebException occurs, it parses the exception text in place of a server
 * reply. The nested types carry the meeting, schedule and site data that feed the message.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;
using System.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Security;


namespace DravoFen
{
    public class WebExAPI
    {
        /// <summary>
        /// Kept for XMLServiceURL, which POST_XML reads on every call. SiteInfo is a struct, so
        /// this is a copy, and later changes to the caller's value are not seen here.
        /// </summary>
        private SiteInfo _siteInfo;
        /// <summary>
        /// Built once in the constructor, so the credentials stay fixed for the object's lifetime.
        /// </summary>
        private string _securityContext;

        public WebExAPI(SiteInfo siteInfo)
        {
            _siteInfo = siteInfo;
            // Each value goes through SecurityElement.Escape, so characters such as < or & in a
            // password become entities instead of breaking the XML structure.
            _securityContext = "<securityContext>" +
                    "<webExID>" + SecurityElement.Escape(siteInfo.webExID) + "</webExID>" +
                    "<password>" + SecurityElement.Escape(siteInfo.webExIDPassword) + "</password>" +
                    "<siteName>" + SecurityElement.Escape(siteInfo.siteName) + "</siteName>" +
                    "<partnerID>" + SecurityElement.Escape(siteInfo.partnerID) + "</partnerID>" +
                    "</securityContext>";

        }
        public XmlDocument createMeeting(MeetingInfo meetingInfo)
        {
            // Accumulates one attendee fragment per accepted entry. If nothing is accepted, it
            // stays empty and the message carries an empty attendees element.
            string attendees = "";
            
            // A null attendeeList is allowed and simply produces no attendee entries.
            if (meetingInfo.attendeeList != null)
            {
                foreach (MeetingInfo.attendee attendee in meetingInfo.attendeeList)
                {
                    // Entries with a null or empty email address are skipped, while the name is
                    // not checked. For example, three attendees where one email is "" produce two
                    // attendee elements.
                    if (attendee.emailaddress != null)
                    {
                        if (attendee.emailaddress != "")
                        {
                            attendees = attendees +
                                    "<attendee>" +
                                        "<person>" +
                                            "<name>" + SecurityElement.Escape(attendee.name) + "</name>" +
                                            "<email>" + SecurityElement.Escape(attendee.emailaddress) + "</email>" +
                                        "</person>" +
                                    "</attendee>";
                        }
                    }

                    
                }
            }

            
           // Booleans are lowered because bool.ToString gives "True" or "False", and the lowered
           // forms are "true" and "false". startDate uses the string already formatted by
           // WebExDateTime. openTime and timeZone send their StringValue text: Five_Minutes gives
           // "300" and GMT_pos01_00_Europe_Berlin gives "25". schedule.startDateTime is a class
           // reference, so a null there throws NullReferenceException before anything is sent.
           string xml =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"+
                    "<serv:message xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                        "<header>" + _securityContext + "</header>" +
                        "<body>" +
                            "<bodyContent xsi:type=\"java:com.webex.service.binding.meeting.CreateMeeting\">" +
                                "<accessControl>" +
                                    "<meetingPassword>" + SecurityElement.Escape(meetingInfo.meetingPassword) + "</meetingPassword>" +
                                "</accessControl>" +
                                "<metaData>" +
                                    "<confName>" + SecurityElement.Escape(meetingInfo.meetingName) + "</confName>" +
                                    "<agenda>" + SecurityElement.Escape(meetingInfo.agenda) + "</agenda>" +
                                "</metaData>" +
                                "<participants>" +
                                    "<maxUserNumber>" + meetingInfo.maxusernumber.ToString()  + "</maxUserNumber>" +
                                    "<attendees>" + attendees + "</attendees>" +
                                "</participants>" +
                                "<enableOptions>" +
                                    "<chat>" + meetingInfo.enableOptions.chat.ToString().ToLower()  + "</chat>" +
                                    "<poll>" +  meetingInfo.enableOptions.poll.ToString().ToLower()  + "</poll>" +
                                    "<audioVideo>" + meetingInfo.enableOptions.audiovideo.ToString().ToLower() +  "</audioVideo>" +
                                "</enableOptions>" +
                                "<schedule>" +
                                    "<startDate>" + meetingInfo.schedule.startDateTime.Datetime  + "</startDate>" +
                                    "<openTime>" + XML_and_Enum_Helpers.StringValue_FromEnum(meetingInfo.schedule.openTime)  + "</openTime>"+
                                    "<duration>" + meetingInfo.schedule.duration.ToString() + "</duration>" +
                                    "<timeZoneID>" + XML_and_Enum_Helpers.StringValue_FromEnum(meetingInfo.schedule.timeZone) + "</timeZoneID>" +
                                "</schedule>" +
                    "</bodyContent>" +
                    "</body>" +
                "</serv:message>";
            return POST_XML(xml);
        }

        /// <summary>
        /// Sends any message string as the request body and returns the reply parsed by
        /// StringToXML. Only WebException is caught, so other exceptions, including any thrown
        /// while parsing, reach the caller.
        /// </summary>
        public XmlDocument POST_XML(string XMLMessage)
        {
            XmlDocument xmlDocument;

            try
            {

                //Create an HttpWebRequest object that references the XML Web service
                HttpWebRequest xmlServiceRequest = (HttpWebRequest)WebRequest.Create(_siteInfo.XMLServiceURL);

                // Create a UTF-8 character encoding string object, the encoding the message declares
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                // Convert the message into a byte array
                byte[] postData = encoding.GetBytes(XMLMessage);

                // The method and the headers must be set before GetRequestStream, because the
                // request cannot be changed once its body stream is opened.
                xmlServiceRequest.Method = "POST";
                // Uses the byte count rather than the string length, because a character such as é
                // takes two bytes in UTF-8. A character count would truncate the body.
                xmlServiceRequest.ContentLength = postData.Length;
                // The body is sent as raw XML under this content type, with no form encoding
                // applied to it.
                xmlServiceRequest.ContentType = "application/x-www-form-urlencoded";

                // Get the request stream from the WebMethod so you can write to it
                using Stream requestStream = xmlServiceRequest.GetRequestStream();

                // Write post data to the request stream
                requestStream.Write(postData, 0, postData.Length);
                // Closing the stream ends the request body before GetResponse is called. The later
                // dispose from the using declaration does nothing more on a stream that is already
                // closed.
                requestStream.Close();

                // Create an HttpWebResponse object that represents the HTTP response to the XML Web service
                using HttpWebResponse xmlServiceResponse = (HttpWebResponse)xmlServiceRequest.GetResponse();
                using Stream streamResponse = xmlServiceResponse.GetResponseStream();

                using StreamReader streamRead = new StreamReader(streamResponse);
                // Reads the whole reply into memory before parsing, so a large reply is held as
                // one string.
                string XMLServiceResult = streamRead.ReadToEnd();
                xmlDocument = XML_and_Enum_Helpers.StringToXML(XMLServiceResult);

            }
            catch (WebException ex)
            {
                // ex.Response is null when no HTTP reply arrived, for example when the connection
                // fails. When it is present, disposing it releases the connection.
                ex.Response?.Dispose();
                // The exception's text, not a server reply, is passed to StringToXML. A transport
                // or HTTP error therefore reaches the caller through the return value instead of
                // as an exception.
                xmlDocument = XML_and_Enum_Helpers.StringToXML(ex.ToString());
            }

            return xmlDocument;
        }

        #region public structs and enums


        /// <summary>
        /// Holds a start time already converted to the text form that createMeeting writes into
        /// startDate.
        /// </summary>
        public class WebExDateTime
        {
            public string Datetime;

            public WebExDateTime(DateTime datetime)
            {
                // The invariant culture keeps "/" and ":" from being replaced by locale
                // separators. HH gives 24-hour time. The DateTime is written as it is, with no
                // zone conversion, because the zone travels separately in timeZoneID.
                this.Datetime = datetime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

            }

            /// <summary>
            /// Leaves Datetime null. createMeeting then concatenates a null string, which produces
            /// an empty startDate element.
            /// </summary>
            public WebExDateTime()
            { }
        }

        /// <summary>
        /// A default MeetingInfo has null strings, a null attendeeList and a null startDateTime. Of
        /// these, createMeeting tolerates all but the null startDateTime.
        /// </summary>
        public struct MeetingInfo
        {
            public string meetingPassword;
            public string meetingName;
            public string agenda;
            /// <summary>
            /// Written with int.ToString and no range check.
            /// </summary>
            public int maxusernumber;
            public attendee[] attendeeList;
            public EnableOptions enableOptions;
            public Schedule schedule;

            public struct EnableOptions
            {
                public bool chat;
                public bool poll;
                public bool audiovideo;
            }
            public struct Schedule
            {
                public WebExDateTime startDateTime;
                public OpenTime openTime;
                public int duration;
                public TimeZone timeZone;

                /// <summary>
                /// Each member's underlying value matches its StringValue text, but only the
                /// attribute text is sent. For example, Ten_Minutes sends "600".
                /// </summary>
                public enum OpenTime
                {
                    [StringValue("0")]
                    Zero = 0,
                    [StringValue("300")]
                    Five_Minutes = 300,
                    [StringValue("600")]
                    Ten_Minutes = 600,
                    [StringValue("900")]
                    Fifteen_Minutes = 900,

                }
                
                /// <summary>
                /// The first 24 members take implicit values 0 to 23, which match their StringValue
                /// text. The explicit assignments keep that match after the gaps at 24 and 27. Only
                /// the attribute text is sent, so the two must be edited together.
                /// </summary>
                public enum TimeZone
                {
                    [StringValue("0")]
                    GMT_neg12_00_Dateline_Eniwetok,
                    [StringValue("1")]
                    GMT_neg11_00_Samoa_Samoa,
                    [StringValue("2")]
                    GMT_neg10_00_Hawaii_Honolulu,
                    [StringValue("3")]
                    GMT_neg09_00_Alaska_Anchorage,
                    [StringValue("4")]
                    GMT_neg08_00_Pacific_San_Jose,
                    [StringValue("5")]
                    GMT_neg07_00_Mountain_Arizona,
                    [StringValue("6")]
                    GMT_neg07_00_Mountain_Denver,
                    [StringValue("7")]
                    GMT_neg06_00_Central_Chicago,
                    [StringValue("8")]
                    GMT_neg06_00_Mexico_Mexico_City_Tegucigalpa,
                    [StringValue("9")]
                    GMT_neg06_00_Central_Regina,
                    [StringValue("10")]
                    GMT_neg05_00_S_America_Pacific_Bogota,
                    [StringValue("11")]
                    GMT_neg05_00_Eastern_New_York,
                    [StringValue("12")]
                    GMT_neg05_00_Eastern_Indiana,
                    [StringValue("13")]
                    GMT_neg04_00_Atlantic_Halifax,
                    [StringValue("14")]
                    GMT_neg04_00_S_America_Western_Caracas,
                    [StringValue("15")]
                    GMT_neg03_30_Newfoundland_Newfoundland,
                    [StringValue("16")]
                    GMT_neg03_00_S_America_Eastern_Brasilia,
                    [StringValue("17")]
                    GMT_neg03_00_S_America_Eastern_Buenos_Aires,
                    [StringValue("18")]
                    GMT_neg02_00_MidnegAtlantic_MidnegAtlantic,
                    [StringValue("19")]
                    GMT_neg01_00_Azores_Azores,
                    [StringValue("20")]
                    GMT_pos00_00_Greenwich_Casablanca,
                    [StringValue("21")]
                    GMT_pos00_00_GMT_London,
                    [StringValue("22")]
                    GMT_pos01_00_Europe_Amsterdam,
                    [StringValue("23")]
                    GMT_pos01_00_Europe_Paris,
                    /// <summary>
                    /// Without = 25 this member would be 24, while its attribute would still send
                    /// "25". Every member after it would then be numbered one lower than the code
                    /// it sends.
                    /// </summary>
                    [StringValue("25")]
                    GMT_pos01_00_Europe_Berlin = 25,
                    [StringValue("26")]
                    GMT_pos02_00_Greece_Athens,
                    /// <summary>
                    /// Skips 27 in the same way. The members after it continue from 28, which keeps
                    /// their values equal to their attribute codes up to 61.
                    /// </summary>
                    [StringValue("28")]
                    GMT_pos02_00_Egypt_Cairo = 28,
                    [StringValue("29")]
                    GMT_pos02_00_South_Africa_Pretoria,
                    [StringValue("30")]
                    GMT_pos02_00_Northern_Europe_Helsinki,
                    [StringValue("31")]
                    GMT_pos02_00_Israel_Tel_Aviv,
                    [StringValue("32")]
                    GMT_pos03_00_Saudi_Arabia_Baghdad,
                    [StringValue("33")]
                    GMT_pos03_00_Russian_Moscow,
                    [StringValue("34")]
                    GMT_pos03_00_Nairobi_Nairobi,
                    [StringValue("35")]
                    GMT_pos03_30_Iran_Tehran,
                    [StringValue("36")]
                    GMT_pos04_00_Arabian_Abu_Dhabi_Muscat,
                    [StringValue("37")]
                    GMT_pos04_00_Baku_Baku,
                    [StringValue("38")]
                    GMT_pos04_30_Afghanistan_Kabul,
                    [StringValue("39")]
                    GMT_pos05_00_West_Asia_Ekaterinburg,
                    [StringValue("40")]
                    GMT_pos05_00_West_Asia_Islamabad,
                    [StringValue("41")]
                    GMT_pos05_30_India_Bombay,
                    [StringValue("42")]
                    GMT_pos06_00_Columbo_Columbo,
                    [StringValue("43")]
                    GMT_pos06_00_Central_Asia_Almaty,
                    [StringValue("44")]
                    GMT_pos07_00_Bangkok_Bangkok,
                    [StringValue("45")]
                    GMT_pos08_00_China_Beijing,
                    [StringValue("46")]
                    GMT_pos08_00_Australia_Western_Perth,
                    [StringValue("47")]
                    GMT_pos08_00_Singapore_Singapore,
                    [StringValue("48")]
                    GMT_pos08_00_Taipei_Hong_Kong,
                    [StringValue("49")]
                    GMT_pos09_00_Tokyo_Tokyo,
                    [StringValue("50")]
                    GMT_pos09_00_Korea_Seoul,
                    [StringValue("51")]
                    GMT_pos09_00_Yakutsk_Yakutsk,
                    [StringValue("52")]
                    GMT_pos09_30_Australia_Central_Adelaide,
                    [StringValue("53")]
                    GMT_pos09_30_Australia_Central_Darwin,
                    [StringValue("54")]
                    GMT_pos10_00_Australia_Eastern_Brisbane,
                    [StringValue("55")]
                    GMT_pos10_00_Australia_Eastern_Sydney,
                    [StringValue("56")]
                    GMT_pos10_00_West_Pacific_Guam,
                    [StringValue("57")]
                    GMT_pos10_00_Tasmania_Hobart,
                    [StringValue("58")]
                    GMT_pos10_00_Vladivostok_Vladivostok,
                    [StringValue("59")]
                    GMT_pos11_00_Central_Pacific_Solomon_Is,
                    [StringValue("60")]
                    GMT_pos12_00_New_Zealand_Wellington,
                    [StringValue("61")]
                    GMT_pos12_00_Fiji_Fiji,
                }
            }

            /// <summary>
            /// An entry is included only when emailaddress is neither null nor empty. Both fields
            /// are escaped before they are written.
            /// </summary>
            public struct attendee
            {
                public string emailaddress;
                public string name;
            }
        }

        /// <summary>
        /// Copied into WebExAPI by the constructor. The credential fields are read only at
        /// construction, while XMLServiceURL is read on every post.
        /// </summary>
        public struct SiteInfo
        {
            public string siteName;

            public string siteID;

            public string partnerID;

            /// <summary>
            /// The endpoint that POST_XML creates its request for on every call.
            /// </summary>
            public string XMLServiceURL;

            public string webExID;

            /// <summary>
            /// Escaped into the security context, which createMeeting places in the header of each
            /// message it sends.
            /// </summary>
            public string webExIDPassword;
        }
        #endregion
    }

}
