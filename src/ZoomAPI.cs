/*
 * Wraps a meetings-and-users web API under /v2 in one class that builds request URLs, sends JSON
 * bodies and reads XML replies. Each public method appends an access token from a new
 * ZoomJWTGenerator to a URL rooted at the configured api site. Where the call needs a body, it
 * serializes a request object with Newtonsoft.Json. It then hands URL and body to
 * getZoomResponse_v2, which asks for XML and resends on status 429. The returned XmlDocument is
 * searched by tag name to fill small response structs, with an Error string taken from any message
 * element. The only shared state is the APIInfo held by the instance, which a constructor sets and
 * ChangeHostUserID later edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Serialization;

namespace DravoFen
{
    /// <summary>
    /// Every call builds its own HttpWebRequest, so an instance holds nothing between calls except
    /// its APIInfo.
    /// </summary>
    public class ZoomAPI
    {

        /// <summary>
        /// HTTP verbs for getZoomResponse_v2; for POST, PATCH and DELETE the StringValue text
        /// becomes the request method, while GET is set from a literal.
        /// </summary>
        public enum RequestMethodVerb
        {
            [StringValue("GET")]
            GET,
            [StringValue("POST")]
            POST,
            [StringValue("PATCH")]
            PATCH,
            [StringValue("DELETE")]
            DELETE
        }

        /// <summary>
        /// Values for the option_start_type field of meeting requests; only the StringValue text
        /// goes into the body.
        /// </summary>
        public enum StartType
        {
            [StringValue("video")]
            Video,
            [StringValue("screen_share")]
            Screen_Share
        }

        /// <summary>
        /// Time zone labels whose StringValue text becomes the timezone field. Numbering runs from
        /// 0 with two explicit jumps: GMT+5:45 is 23, GMT+6:00 is 25, GMT+6:30 is 26 and GMT+7:00
        /// is 28. No member has the value 24 or 27, which matters only where the integer is stored
        /// or cast back.
        /// </summary>
        public enum TimeZone
        {
            [StringValue("GMT-12:00")]
            GMT_neg12_00,
            [StringValue("GMT-11:00")]
            GMT_neg11_00,
            [StringValue("GMT-10:00")]
            GMT_neg10_00,
            [StringValue("GMT-9:00")]
            GMT_neg09_00,
            [StringValue("GMT-8:00")]
            GMT_neg08_00,
            [StringValue("GMT-7:00")]
            GMT_neg07_00,
            [StringValue("GMT-6:00")]
            GMT_neg06_00,
            [StringValue("GMT-5:00")]
            GMT_neg05_00,
            [StringValue("GMT-4:30")]
            GMT_neg04_30,
            [StringValue("GMT-4:00")]
            GMT_neg04_00,
            [StringValue("GMT-3:30")]
            GMT_neg03_30,
            [StringValue("GMT-3:00")]
            GMT_neg03_00,
            [StringValue("GMT-2:00")]
            GMT_neg02_00,
            [StringValue("GMT-1:00")]
            GMT_neg01_00,
            [StringValue("GMT-0:00")]
            GMT_00_00,
            [StringValue("GMT+1:00")]
            GMT_pos01_00,
            [StringValue("GMT+2:00")]
            GMT_pos02_00,
            [StringValue("GMT+3:00")]
            GMT_pos03_00,
            [StringValue("GMT+3:30")]
            GMT_pos03_30,
            [StringValue("GMT+4:00")]
            GMT_pos04_00,
            [StringValue("GMT+4:30")]
            GMT_pos04_30,
            [StringValue("GMT+5:00")]
            GMT_pos05_00,
            [StringValue("GMT+5:30")]
            GMT_pos05_30,
            [StringValue("GMT+5:45")]
            GMT_pos05_45,
            [StringValue("GMT+6:00")]
            GMT_pos06_00 = 25,
            [StringValue("GMT+6:30")]
            GMT_pos06_30,
            [StringValue("GMT+7:00")]
            GMT_pos07_00 = 28,
            [StringValue("GMT+8:00")]
            GMT_pos08_00,
            [StringValue("GMT+9:00")]
            GMT_pos09_00,
            [StringValue("GMT+9:30")]
            GMT_pos09_30,
            [StringValue("GMT+10:00")]
            GMT_pos10_00,
            [StringValue("GMT+11:00")]
            GMT_pos11_00,
            [StringValue("GMT+12:00")]
            GMT_pos12_00,
            [StringValue("GMT+13:00")]
            GMT_pos13_00
        }

        /// <summary>
        /// User_Create_Auto casts the chosen member to int for user_info.type, so Pro goes out as
        /// 2.
        /// </summary>
        public enum UserType
        {
            Basic = 1,
            Pro = 2,
            Corp = 3
        }

        /// <summary>
        /// apiSite is the root every request path is appended to, and apiKey and apiSecret feed the
        /// token generator and the security-context string. HostUserId picks the user under whose
        /// /v2/users path meetings are created and listed.
        /// </summary>
        public struct APIInfo
        {
            public string apiSite;
            public string apiKey;
            public string apiSecret;
            public string HostUserId;
        }
        
        /// <summary>
        /// Result of the create, update and delete calls. A property stays null when the reply
        /// lacks its element, and Error holds the text of the first message element.
        /// </summary>
        public struct CreateMeetingResponse
        {
            string _StartURL;
            string _JoinURL;
            string _Id;
            string _Error;

            public string StartURL { get { return _StartURL; } set { _StartURL = value; } }

            public string JoinURL { get { return _JoinURL; } set { _JoinURL = value; } }

            public string Id { get { return _Id; } set { _Id = value; } }

            public string Error { get { return _Error; } set { _Error = value; } }
        }



        /// <summary>
        /// Holds a timestamp already formatted as text for the start_time field of meeting
        /// requests.
        /// </summary>
        public class ZoomDateTime
        {
            public string Datetime;

            public ZoomDateTime(DateTime datetime)
            {
                // The pattern writes seconds as a literal 00 and appends a literal Z without
                // converting, so callers must pass UTC; 14:37:52 UTC becomes T14:37:00Z. The
                // invariant culture keeps digits and calendar independent of the machine's
                // settings.
                Datetime = datetime.ToString("yyyy-MM-ddTHH:mm:00Z", System.Globalization.CultureInfo.InvariantCulture);
            }

            public ZoomDateTime()
            {

            }
        }
       
        /// <summary>
        /// Meetings is assigned a list by both methods that return this type, empty when no
        /// matching element was found.
        /// </summary>
        public struct ListMeetingResponse
        {
            List<Meeting> _Meetings;
            string _Error;

            public List<Meeting> Meetings { get { return _Meetings; } set { _Meetings = value; } }

            public string Error { get { return _Error; } set { _Error = value; } }
        }

        /// <summary>
        /// List result for the report-style queries, carrying the wider ReportMeeting records.
        /// </summary>
        public struct ListReportMeetingResponse
        {
            List<ReportMeeting> _Meetings;
            string _Error;

            public List<ReportMeeting> Meetings { get { return _Meetings; } set { _Meetings = value; } }

            public string Error { get { return _Error; } set { _Error = value; } }
        }

        /// <summary>
        /// Values are raw element text, so duration is a string that callers must parse themselves.
        /// </summary>
        public struct Meeting
        {
            string _start_time;
            string _duration;
            string _id;

            public string start_time { get { return _start_time; } set { _start_time = value; } }

            public string duration { get { return _duration; } set { _duration = value; } }

            public string id { get { return _id; } set { _id = value; } }
        }

        /// <summary>
        /// The participants field depends on the caller: metrics_meeting_list stores the inner XML
        /// of the first participants element, and Report_User stores a count of participants
        /// elements.
        /// </summary>
        public struct ReportMeeting
        {
            string _start_time;
            string _end_time;
            string _topic;
            string _duration;
            string _id;
            string _participants;
            string _email;

            public string start_time { get { return _start_time; } set { _start_time = value; } }

            public string end_time { get { return _end_time; } set { _end_time = value; } }

            public string topic { get { return _topic; } set { _topic = value; } }

            public string duration { get { return _duration; } set { _duration = value; } }

            public string id { get { return _id; } set { _id = value; } }

            public string participants { get { return _participants; } set { _participants = value; } }

            public string email { get { return _email; } set { _email = value; } }
        }

        /// <summary>
        /// Result of User_List; Users is assigned a list there, empty if the reply has no users
        /// elements.
        /// </summary>
        public struct UsersResponse
        {
            string _Error;
            List<UserResponse> _Users;

            public string Error { get { return _Error; } set { _Error = value; } }

            public List<UserResponse> Users { get { return _Users; } set { _Users = value; } }
        }

        /// <summary>
        /// Holds one listed user or the outcome of a user creation, with Error taken from a message
        /// element.
        /// </summary>
        public struct UserResponse
        {
            string _Error;
            string _UserID;
            string _Email;

            public string Error { get { return _Error; } set { _Error = value; } }

            public string UserID { get { return _UserID; } set { _UserID = value; } }

            public string Email { get { return _Email; } set { _Email = value; } }
        }

        /// <summary>
        /// JSON body for user creation. The constructor pre-creates user_info so its properties can
        /// be set without a null check, though User_Create_Auto replaces it with its own object.
        /// </summary>
        public class UserInfoParent
        {
            string _action;
            UserInfo _user_info;

            public string action { get { return _action; } set { _action = value; } }

            public UserInfo user_info { get { return _user_info; } set { _user_info = value; } }

            public UserInfoParent()
            {
                _user_info = new UserInfo();
            }
        }

        /// <summary>
        /// Serialized as JSON with null values written out, so fields left unset, such as
        /// first_name and last_name, appear as null.
        /// </summary>
        public class UserInfo
        {
            string _email;
            int _type;
            string _first_name;
            string _last_name;
            string _password;

            public string email { get { return _email; } set { _email = value; } }

            public int type { get { return _type; } set { _type = value; } }

            public string first_name { get { return _first_name; } set { _first_name = value; } }

            public string last_name { get { return _last_name; } set { _last_name = value; } }

            public string password { get { return _password; } set { _password = value; } }
        }

        /// <summary>
        /// JSON body for creating and updating meetings; the default contract uses these property
        /// names unchanged, so they must match the wire field names.
        /// </summary>
        public class MeetingRequest
        {

            String _topic;
            string _password;
            string _option_start_type;
            string _start_time;
            int _duration;
            string _timezone;
            string _type;
            MeetingRequestSettings _settings;


            public string topic { get { return _topic; } set { _topic = value; } }

            public string password { get { return _password; } set { _password = value; } }

            public string option_start_type { get { return _option_start_type; } set { _option_start_type = value; } }

            public string start_time { get { return _start_time; } set { _start_time = value; } }

            public int duration { get { return _duration; } set { _duration = value; } } // 1440 minutes == 24 hours

            public string timezone { get { return _timezone; } set { _timezone = value; } }

            /// <summary>
            /// Sent as a string. Meeting_Create_Instant sets "1", while the scheduled create and
            /// the update leave it null, so their bodies carry "type": null.
            /// </summary>
            public string type { get { return _type; } set { _type = value; } }

            public MeetingRequestSettings settings { get { return _settings; } set { _settings = value; } }
        }

        /// <summary>
        /// join_before_host is the lowercase text "true" or "false", produced from a bool with
        /// ToString().ToLower().
        /// </summary>
        public class MeetingRequestSettings
        {
            string _join_before_host;

            public string join_before_host { get { return _join_before_host; } set { _join_before_host = value; } }
        }

        /// <summary>
        /// APIInfo is a struct, so the constructor stores a copy. Changes the caller makes
        /// afterwards don't reach this instance, and ChangeHostUserID edits only this copy.
        /// </summary>
        private ZoomAPI.APIInfo _apiInfo = new APIInfo();

        /// <summary>
        /// Nothing in this class assigns it again, so the security context reports XML.
        /// </summary>
        private string _dataType = "XML";

        /// <summary>
        /// Builds the key, secret, data-type and host pairs. getSecurityContext puts api_site in
        /// front, giving the exact order the string constructor parses.
        /// </summary>
        private string _securityContext
        {
            get
            {
                return "api_key=" + _apiInfo.apiKey
                    + "&api_secret=" + _apiInfo.apiSecret
                    + "&data_type=" + _dataType
                    + "&host_id=" + _apiInfo.HostUserId;
            }
        }

        //Constructors
        public ZoomAPI(ZoomAPI.APIInfo apiInfo)
        {
            _apiInfo = apiInfo;
            // Removes a single trailing slash so paths such as /v2/users join cleanly; a site
            // ending in two slashes keeps one. apiSite must not be null, or EndsWith throws
            // NullReferenceException.
            if (apiInfo.apiSite.EndsWith("/"))
                _apiInfo.apiSite = apiInfo.apiSite.Remove(apiInfo.apiSite.Length - 1);
        }
        /// <summary>
        /// Rebuilds settings from text in the getSecurityContext format. For
        /// "api_site=S&amp;api_key=K&amp;api_secret=P&amp;data_type=XML&amp;host_id=H" it reads S,
        /// K, P and H. data_type is ignored, a missing pair leaves that setting null, and unlike
        /// the other constructor no trailing slash is trimmed.
        /// </summary>
        public ZoomAPI(string securityContext)
        {
            // api_site=api_site&
            Regex regData = new Regex("api_site=.+?&");
            // The lazy .+? stops at the first & after at least one character, so a value can't
            // contain an & of its own.
            Match match = regData.Match(securityContext);
            if (match.Length > 0)
            {
                _apiInfo.apiSite = match.Value.Replace("api_site=", "").Replace("&", "");
                // Cutting the matched site segment out first means the later patterns search only
                // the remaining text, not the site URL.
                securityContext = securityContext.Replace(match.Value, "");
            }

            // api_key=api_key&
            regData = new Regex("api_key=.+?&");
            match = regData.Match(securityContext);
            if (match.Length > 0)
            {
                _apiInfo.apiKey = match.Value.Replace("api_key=", "").Replace("&", "");
            }

            // api_secret=api_secret&
            regData = new Regex("api_secret=.+?&");
            match = regData.Match(securityContext);
            if (match.Length > 0)
            {
                _apiInfo.apiSecret = match.Value.Replace("api_secret=", "").Replace("&", "");
            }

            // host_id=host_id
            regData = new Regex("host_id=.*");
            // host_id comes last, so its pattern takes everything to the end of the line and needs
            // no trailing &.
            match = regData.Match(securityContext);
            if (match.Length > 0)
            {
                _apiInfo.HostUserId = match.Value.Replace("host_id=", "");                
            }
        }

        public string getSecurityContext()
        {
            // Output round-trips through the string constructor and includes the api secret.
            return "api_site=" + _apiInfo.apiSite + "&" + _securityContext;
        }

        public void ChangeHostUserID(string HostUserID)
        {
            // Later calls build their /v2/users/{id} URLs and the security context from this
            // value; tokens depend only on key and secret.
            _apiInfo.HostUserId = HostUserID;
        }

        #region HTTP Requests
        //HTTP Requests
        private XmlDocument getZoomResponse(string requestURI)
        {
            // Sends a POST with an empty form-urlencoded body, so every parameter has to travel in
            // requestURI.
            String response = "";

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestURI);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                // Opening and closing the stream without writing sends the POST with a zero-length
                // body.
                httpWebRequest.GetRequestStream().Close();

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                Stream responseStream = httpWebResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);
                response = streamReader.ReadToEnd();
            }
            catch (WebException webEx)
            {
                // On status 429 it sleeps one second and calls itself with the same URI, repeating
                // for as long as 429 comes back.
                if (webEx.Response != null && ((HttpWebResponse)webEx.Response).StatusCode + "" == "429")
                {
                    Thread.Sleep(1000);
                    return getZoomResponse(requestURI);
                }

                // Any other failure, including one with no response, is rethrown as a new
                // Exception with the WebException as inner exception.
                throw new Exception("Could not recover from error", webEx);
            }

            // The body text goes to StringToXML unchanged.
            return XML_and_Enum_Helpers.StringToXML(response);
        }
        #endregion
        #region Meeting_Methods
        /// <summary>
        /// Creates a meeting for the host that starts now, with a fixed duration of 60 minutes,
        /// type "1", time zone GMT-8:00 and join before host on. The caller chooses only topic,
        /// password and start type.
        /// </summary>
        public ZoomAPI.CreateMeetingResponse Meeting_Create_Instant(string topic, string password, StartType startType)
        {
            // Converted to UTC first because ZoomDateTime appends Z without converting.
            ZoomDateTime zoomDateTime = new ZoomDateTime(DateTime.Now.ToUniversalTime());

            // Meetings are created under the current HostUserId. The token travels as the
            // access_token query parameter, and the meeting data goes in the JSON body.
            string requestURI = _apiInfo.apiSite + "/v2/users/"
                + _apiInfo.HostUserId
                + "/meetings?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken();


            MeetingRequest meetingRequest = new MeetingRequest
            {
                topic = topic,
                duration = 60,
                option_start_type = XML_and_Enum_Helpers.StringValue_FromEnum(startType),
                password = password,
                start_time = zoomDateTime.Datetime,
                timezone = XML_and_Enum_Helpers.StringValue_FromEnum(TimeZone.GMT_neg08_00),
                type = "1",
                settings = new MeetingRequestSettings {
                    join_before_host = "true"
                }
                
            };

            // With default values and nulls included, every MeetingRequest property appears in the
            // body, with null for those left unset.
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(meetingRequest
                , new Newtonsoft.Json.JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });


            // An HTTP error other than 429 throws out of this call instead of filling Error.
            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.POST, body);

            CreateMeetingResponse createMeetingResponse = new CreateMeetingResponse();

            // XmlNodeList indexing returns null past the end, so [0] != null just asks whether any
            // id element exists; the first in document order wins.
            XmlNodeList id = xdocResponse.GetElementsByTagName("id");
            if (id[0] != null)
                createMeetingResponse.Id = id[0].InnerXml;

            XmlNodeList join_url = xdocResponse.GetElementsByTagName("join_url");
            if (join_url[0] != null)
                createMeetingResponse.JoinURL = join_url[0].InnerXml;

            XmlNodeList start_url = xdocResponse.GetElementsByTagName("start_url");
            if (start_url[0] != null)
                createMeetingResponse.StartURL = start_url[0].InnerXml;

            // Error is set only when a successful reply carries a message element.
            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                createMeetingResponse.Error = message[0].InnerXml;

            return createMeetingResponse;
        }

        /// <summary>
        /// Creates a user whose address is invented under the domain of an existing user. It makes
        /// a User_List call first, and the generated password is sent but not returned in the
        /// result.
        /// </summary>
        public ZoomAPI.UserResponse User_Create_Auto(UserType userType)
        {
            #region get last emailaddress to emulate the user domain name
            string userDomain = "";
            // If the listing has no users, or none whose Email contains an @, userDomain stays
            // empty and the address ends in a bare @. A user with a null Email makes Contains
            // throw.
            ZoomAPI.UsersResponse existingUserList = this.User_List();

            foreach (UserResponse testuser in existingUserList.Users)
            {
                if (string.IsNullOrEmpty(userDomain))
                {
                    if (testuser.Email.Contains("@"))
                    {
                        userDomain = testuser.Email.Split('@')[1];
                        //we have the user domain name
                        break;
                    }
                }
            }
            #endregion
            #region build the new user infomation
            // Guid format N gives 32 hex digits without hyphens, so the address is soe- followed
            // by 32 hex characters.
            string generatedEmail = "soe-" + Guid.NewGuid().ToString("N") + "@" + userDomain;
            // Uses a second Guid, independent of the one in the address.
            string temppassword = Guid.NewGuid().ToString("N");

            #endregion
            #region Create the user
            // User creation posts to the users collection itself, not under HostUserId.
            string requestURI = _apiInfo.apiSite + "/v2/users?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken();

            // first_name and last_name are left unset and are sent as null.
            UserInfoParent userInfoParent = new UserInfoParent
            {
                action = "autoCreate",
                user_info = new UserInfo
                {
                    password = temppassword,
                    type = (int)userType,
                    email = generatedEmail
                }
            };

            string body = Newtonsoft.Json.JsonConvert.SerializeObject(userInfoParent
                , new Newtonsoft.Json.JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });

            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.POST, body);

            UserResponse createUserResponse = new UserResponse();

            // id and email are taken from the first elements of those names anywhere in the reply.
            XmlNodeList id = xdocResponse.GetElementsByTagName("id");
            if (id[0] != null)
                createUserResponse.UserID = id[0].InnerXml;

            XmlNodeList email = xdocResponse.GetElementsByTagName("email");
            if (email[0] != null)
                createUserResponse.Email = email[0].InnerXml;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                createUserResponse.Error = message[0].InnerXml;

            return createUserResponse;
            #endregion
        }

        /// <summary>
        /// Deletes a meeting by id, and the result echoes the id that was passed in. A 204 reply
        /// gives an empty document, so only a message element in a non-empty success body sets
        /// Error.
        /// </summary>
        public ZoomAPI.CreateMeetingResponse Meeting_Delete_Scheduled(string id)
        {
            string requestURI = _apiInfo.apiSite + "/v2/meetings/"
                + id
                + "?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken();

            // DELETE still goes through the body branch, but writing the empty string puts zero
            // bytes on the request stream.
            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.DELETE, "");

            CreateMeetingResponse createMeetingResponse = new CreateMeetingResponse();
            createMeetingResponse.Id = id;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                createMeetingResponse.Error = message[0].InnerXml;

            return createMeetingResponse;
        }

        /// <summary>
        /// Sends a PATCH with every MeetingRequest field. Arguments passed as null go out as null,
        /// and type is null here.
        /// </summary>
        public ZoomAPI.CreateMeetingResponse Meeting_Update_Scheduled(string id, 
            string topic, string password, StartType startType, DateTime startDateTime, 
            int duration, TimeZone timeZone, bool JoinBeforeHost)
        {
            // ToUniversalTime treats a value of Unspecified kind as local time and leaves one of
            // Utc kind unchanged.
            ZoomDateTime zoomDateTime = new ZoomDateTime(startDateTime.ToUniversalTime());

            string patchURI = _apiInfo.apiSite + "/v2/meetings/" 
                + id
                + "?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken();


            MeetingRequest meetingRequest = new MeetingRequest
            {
                topic = topic,
                duration = duration,
                option_start_type = XML_and_Enum_Helpers.StringValue_FromEnum(startType),
                password = password,
                start_time = zoomDateTime.Datetime,
                timezone = XML_and_Enum_Helpers.StringValue_FromEnum(timeZone),
                settings = new MeetingRequestSettings
                {
                    join_before_host = JoinBeforeHost.ToString().ToLower()
                }
            };

            string body = Newtonsoft.Json.JsonConvert.SerializeObject(meetingRequest
                , new Newtonsoft.Json.JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });

            // A 204 reply yields an empty document, so a successful update normally leaves Error
            // null.
            XmlDocument xdocResponse = getZoomResponse_v2(patchURI, RequestMethodVerb.PATCH, body);

            CreateMeetingResponse messageResponse = new CreateMeetingResponse();
            // The update reply isn't searched for an id; the result reuses the one passed in.
            messageResponse.Id = id;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                messageResponse.Error = message[0].InnerXml;

            return messageResponse;
        }

        /// <summary>
        /// Builds the same body shape as the update but posts it under the current HostUserId. The
        /// reply's id, join_url and start_url fill the result.
        /// </summary>
        public ZoomAPI.CreateMeetingResponse Meeting_Create_Scheduled(string topic, string password, StartType startType, DateTime startDateTime, int duration, TimeZone timeZone, bool JoinBeforeHost)
        {
            // Same UTC conversion as the update, since the formatted text is labelled Z.
            ZoomDateTime zoomDateTime = new ZoomDateTime(startDateTime.ToUniversalTime());

            string postURI= _apiInfo.apiSite + "/v2/users/"
                + _apiInfo.HostUserId
                + "/meetings?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken();
               
            MeetingRequest meetingRequest = new MeetingRequest
            {
                topic = topic,
                duration = duration,
                option_start_type = XML_and_Enum_Helpers.StringValue_FromEnum(startType),
                password = password,
                start_time = zoomDateTime.Datetime,
                timezone = XML_and_Enum_Helpers.StringValue_FromEnum(timeZone),
                settings = new MeetingRequestSettings {
                    join_before_host = JoinBeforeHost.ToString().ToLower()
                }
            };

            string body = Newtonsoft.Json.JsonConvert.SerializeObject(meetingRequest
                , new Newtonsoft.Json.JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });


            XmlDocument xdocResponse = getZoomResponse_v2(postURI, RequestMethodVerb.POST, body);

            CreateMeetingResponse createMeetingResponse = new CreateMeetingResponse();

            XmlNodeList id = xdocResponse.GetElementsByTagName("id");
            if (id[0] != null)
                createMeetingResponse.Id = id[0].InnerXml;

            XmlNodeList join_url = xdocResponse.GetElementsByTagName("join_url");
            if (join_url[0] != null)
                createMeetingResponse.JoinURL = join_url[0].InnerXml;

            XmlNodeList start_url = xdocResponse.GetElementsByTagName("start_url");
            if (start_url[0] != null)
                createMeetingResponse.StartURL = start_url[0].InnerXml;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                createMeetingResponse.Error = message[0].InnerXml;

            return createMeetingResponse;
        }



        /// <summary>
        /// Reads past meetings in the date range from the metrics endpoint in one request with
        /// page_size=300, so only the first page is read.
        /// </summary>
        public ZoomAPI.ListReportMeetingResponse metrics_meeting_list(DateTime dateFrom, DateTime dateTo)
        {

            // Dates are formatted with the current culture and drop the time of day, so any time
            // on a given day sends the same value.
            string reportParamters = "&page_size=300&from=" + dateFrom.ToString("yyyy-MM-dd")
                + "&to=" + dateTo.ToString("yyyy-MM-dd") + "&type=past";

            string requestURI = _apiInfo.apiSite + "/v2/metrics/meetings?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken()
                + reportParamters;

            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.GET, "");

            ListReportMeetingResponse listMeetingResponse = new ListReportMeetingResponse();
            List<ReportMeeting> meetings = new List<ReportMeeting>();

            // Each element named meetings is treated as one meeting record.
            XmlNodeList meetingNodes = xdocResponse.GetElementsByTagName("meetings");
            ReportMeeting newMeeting;
            foreach (XmlNode meetingNode in meetingNodes)
            {
                newMeeting = new ReportMeeting();
                if (meetingNode != null)
                {
                    // Re-parsing this node's inner XML scopes the following lookups to one
                    // meeting, so the first id found belongs to it and not to an earlier meeting.
                    XmlDocument xdocMeetingInfo = XML_and_Enum_Helpers.StringToXML(meetingNode.InnerXml);

                    XmlNodeList start_time = xdocMeetingInfo.GetElementsByTagName("start_time");
                    if (start_time[0] != null)
                        newMeeting.start_time = start_time[0].InnerXml;

                    XmlNodeList end_time = xdocMeetingInfo.GetElementsByTagName("end_time");
                    if (end_time[0] != null)
                        newMeeting.end_time = end_time[0].InnerXml;

                    XmlNodeList duration = xdocMeetingInfo.GetElementsByTagName("duration");
                    if (duration[0] != null)
                        newMeeting.duration = duration[0].InnerXml;

                    XmlNodeList id = xdocMeetingInfo.GetElementsByTagName("id");
                    if (id[0] != null)
                        newMeeting.id = id[0].InnerXml;

                    // Keeps the raw inner XML of the first participants element, not a count.
                    XmlNodeList participants = xdocMeetingInfo.GetElementsByTagName("participants");


                    if (participants[0] != null)
                        newMeeting.participants = participants[0].InnerXml;

                    XmlNodeList email = xdocMeetingInfo.GetElementsByTagName("email");
                    if (email[0] != null)
                        newMeeting.email = email[0].InnerXml;
                }
                // Each record is added even when none of its elements were found, so the list
                // length equals the number of meetings elements.
                meetings.Add(newMeeting);
            }

            listMeetingResponse.Meetings = meetings;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                listMeetingResponse.Error = message[0].InnerXml;


            return listMeetingResponse;
        }

        /// <summary>
        /// Reports meetings for the UserId argument rather than HostUserId, in one page of up to
        /// 300, without the type=past parameter.
        /// </summary>
        public ZoomAPI.ListReportMeetingResponse Report_User(string UserId, DateTime dateFrom, DateTime dateTo)
        {

            string reportParamters = "&page_size=300&from=" + dateFrom.ToString("yyyy-MM-dd")
                + "&to=" + dateTo.ToString("yyyy-MM-dd");

            string requestURI = _apiInfo.apiSite + "/v2/report/users/"
                + UserId
                + "/meetings?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken()
                + reportParamters;

            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.GET, "");

            ListReportMeetingResponse listMeetingResponse = new ListReportMeetingResponse();
            List<ReportMeeting> meetings = new List<ReportMeeting>();

            XmlNodeList meetingNodes = xdocResponse.GetElementsByTagName("meetings");
            ReportMeeting newMeeting;
            foreach (XmlNode meetingNode in meetingNodes)
            {
                newMeeting = new ReportMeeting();
                if (meetingNode != null)
                {
                    XmlDocument xdocMeetingInfo = XML_and_Enum_Helpers.StringToXML(meetingNode.InnerXml);

                    XmlNodeList start_time = xdocMeetingInfo.GetElementsByTagName("start_time");
                    if (start_time[0] != null)
                        newMeeting.start_time = start_time[0].InnerXml;

                    XmlNodeList end_time = xdocMeetingInfo.GetElementsByTagName("end_time");
                    if (end_time[0] != null)
                        newMeeting.end_time = end_time[0].InnerXml;

                    XmlNodeList topic = xdocMeetingInfo.GetElementsByTagName("topic");
                    if (topic[0] != null)
                        newMeeting.topic = topic[0].InnerXml;

                    XmlNodeList duration = xdocMeetingInfo.GetElementsByTagName("duration");
                    if (duration[0] != null)
                        newMeeting.duration = duration[0].InnerXml;

                    XmlNodeList id = xdocMeetingInfo.GetElementsByTagName("id");
                    if (id[0] != null)
                        newMeeting.id = id[0].InnerXml;

                    XmlNodeList participants = xdocMeetingInfo.GetElementsByTagName("participants");
                    // Here participants is a count as text: "0" when the meeting has no
                    // participants elements, "3" when it has three.
                    newMeeting.participants = participants.Count.ToString();
                }
                meetings.Add(newMeeting);
            }

            listMeetingResponse.Meetings = meetings;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                listMeetingResponse.Error = message[0].InnerXml;


            return listMeetingResponse;
        }

        /// <summary>
        /// Looks up one meeting by id and returns it in list form. It collects elements named
        /// meeting, singular, and Meetings is empty if the reply has none.
        /// </summary>
        public ZoomAPI.ListMeetingResponse Meeting_Info(string meetingID)
        {

            string requestURI = _apiInfo.apiSite + "/v2/meetings/"
                + meetingID
                + "?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken();
            // GET sends no body, so the meeting id travels only in the path.
            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.GET, "");

            ListMeetingResponse listMeetingResponse = new ListMeetingResponse();
            List<Meeting> meetings = new List<Meeting>();

            // Each match is re-parsed alone below, as in the list methods, before its fields are
            // read.
            XmlNodeList meetingNodes = xdocResponse.GetElementsByTagName("meeting");
            Meeting newMeeting;
            foreach (XmlNode meetingNode in meetingNodes)
            {
                newMeeting = new Meeting();
                if (meetingNode != null)
                {
                    XmlDocument xdocMeetingInfo = XML_and_Enum_Helpers.StringToXML(meetingNode.InnerXml);

                    XmlNodeList start_time = xdocMeetingInfo.GetElementsByTagName("start_time");
                    if (start_time[0] != null)
                        newMeeting.start_time = start_time[0].InnerXml;

                    XmlNodeList duration = xdocMeetingInfo.GetElementsByTagName("duration");
                    if (duration[0] != null)
                        newMeeting.duration = duration[0].InnerXml;

                    XmlNodeList id = xdocMeetingInfo.GetElementsByTagName("id");
                    if (id[0] != null)
                        newMeeting.id = id[0].InnerXml;   
                }
                meetings.Add(newMeeting);
            }

            listMeetingResponse.Meetings = meetings;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                listMeetingResponse.Error = message[0].InnerXml;


            return listMeetingResponse;
        }

        /// <summary>
        /// Lists scheduled meetings of the current HostUserId, one page of up to 300.
        /// </summary>
        public ZoomAPI.ListMeetingResponse Meeting_List()
        {

            string reportParamters = "&page_size=300&type=scheduled";

            string requestURI = _apiInfo.apiSite + "/v2/users/"
                + _apiInfo.HostUserId
                + "/meetings?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken()
                + reportParamters;
            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.GET, "");

            ListMeetingResponse listMeetingResponse = new ListMeetingResponse();
            List<Meeting> meetings = new List<Meeting>();

            // Each meetings element becomes one Meeting, filled only with start_time, duration and
            // id.
            XmlNodeList meetingNodes = xdocResponse.GetElementsByTagName("meetings");
            Meeting newMeeting;
            foreach (XmlNode meetingNode in meetingNodes)
            {
                newMeeting = new Meeting();
                if (meetingNode != null)
                {
                    XmlDocument xdocMeetingInfo = XML_and_Enum_Helpers.StringToXML(meetingNode.InnerXml);

                    XmlNodeList start_time = xdocMeetingInfo.GetElementsByTagName("start_time");
                    if (start_time[0] != null)
                        newMeeting.start_time = start_time[0].InnerXml;

                    XmlNodeList duration = xdocMeetingInfo.GetElementsByTagName("duration");
                    if (duration[0] != null)
                        newMeeting.duration = duration[0].InnerXml;

                    XmlNodeList id = xdocMeetingInfo.GetElementsByTagName("id");
                    if (id[0] != null)
                        newMeeting.id = id[0].InnerXml;
                }
                meetings.Add(newMeeting);
            }

            listMeetingResponse.Meetings = meetings;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                listMeetingResponse.Error = message[0].InnerXml;


            return listMeetingResponse;
        }

        #endregion
        #region User_Methods

        /// <summary>
        /// Lists account users in a single page of up to 300. User_Create_Auto depends on the Email
        /// values filled here.
        /// </summary>
        public ZoomAPI.UsersResponse User_List()
        {

            string reportParamters = "&page_size=300";

            string requestURI = _apiInfo.apiSite + "/v2/users?"
                + "access_token="
                + new ZoomJWTGenerator(this._apiInfo.apiKey, this._apiInfo.apiSecret).GetToken()
                + reportParamters;
            // Writes the URL to debug output with the token replaced by ***.
            System.Diagnostics.Debug.WriteLine(_apiInfo.apiSite + "/v2/users?access_token=***" + reportParamters);
            XmlDocument xdocResponse = getZoomResponse_v2(requestURI, RequestMethodVerb.GET, "");

            UsersResponse usersResponse = new UsersResponse();
            List<UserResponse> users = new List<UserResponse>();

            // Each users element becomes one UserResponse; elements that lack id or email leave
            // those fields null.
            XmlNodeList userNodes = xdocResponse.GetElementsByTagName("users");
            UserResponse newUser;
            foreach (XmlNode userNode in userNodes)
            {
                newUser = new UserResponse();
                if (userNode != null)
                {
                    XmlDocument xdocUserInfo = XML_and_Enum_Helpers.StringToXML(userNode.InnerXml);

                    XmlNodeList id = xdocUserInfo.GetElementsByTagName("id");
                    if (id[0] != null)
                        newUser.UserID = id[0].InnerXml;

                    XmlNodeList email = xdocUserInfo.GetElementsByTagName("email");
                    if (email[0] != null)
                        newUser.Email = email[0].InnerXml;
                }
                users.Add(newUser);
            }

            usersResponse.Users = users;

            XmlNodeList message = xdocResponse.GetElementsByTagName("message");
            if (message[0] != null)
                usersResponse.Error = message[0].InnerXml;


            return usersResponse;
        }
        #endregion

        /// <summary>
        /// Common request path for every public method: it sends JSON, asks for XML, and turns the
        /// reply text into an XmlDocument.
        /// </summary>
        private XmlDocument getZoomResponse_v2(string requestURI, RequestMethodVerb verb, string body="")
        {
            String response = "";

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestURI);

                // Set for every verb, GET included, though GET writes no body.
                httpWebRequest.ContentType = "application/json;charset=UTF-8";

                // Asking for XML lets callers read replies with GetElementsByTagName.
                httpWebRequest.Accept = "application/xml";

                // GET writes no body, while POST, PATCH and DELETE always open the request stream,
                // even for an empty body.
                if (verb == RequestMethodVerb.GET)
                {
                    httpWebRequest.Method = "GET";
                }
                else if (verb == RequestMethodVerb.POST || verb == RequestMethodVerb.PATCH || verb == RequestMethodVerb.DELETE)
                {
                    
                    httpWebRequest.Method = XML_and_Enum_Helpers.StringValue_FromEnum(verb);
                    
                    // Method and headers are set before this point because HttpWebRequest rejects
                    // changes once the request stream is open.
                    Stream postStream = httpWebRequest.GetRequestStream();

                    // Encoded as UTF-8 to match the charset declared in ContentType.
                    byte[] byteArray = Encoding.UTF8.GetBytes(body);

                    postStream.Write(byteArray, 0, byteArray.Length);
                    postStream.Close();
                }
                // Error statuses make GetResponse throw WebException, which lands in the catch
                // below.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                Stream responseStream = httpWebResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);
                response = streamReader.ReadToEnd();

                // A 204 from PATCH or DELETE has no body. An empty XmlDocument is returned, so
                // callers' tag lookups find nothing and the empty string never reaches
                // StringToXML.
                if (verb == RequestMethodVerb.PATCH || verb == RequestMethodVerb.DELETE) {
                    if (httpWebResponse.StatusCode == HttpStatusCode.NoContent)
                        return new XmlDocument();
                }
            }
            catch (WebException webEx)
            {
                // On status 429 it waits one second and resends with the same URI and body, so the
                // same access token is reused. Retries continue as long as 429 comes back.
                if (webEx.Response != null && ((HttpWebResponse)webEx.Response).StatusCode + "" == "429")
                {
                    Thread.Sleep(1000);
                    return getZoomResponse_v2(requestURI, verb, body);
                }

                // Any other WebException, including one without a response, is wrapped with the
                // original as inner exception.
                throw new Exception("Could not recover from error", webEx);
            }

            // GET replies and POST replies, plus PATCH or DELETE replies with content, are parsed
            // from the full body text.
            return XML_and_Enum_Helpers.StringToXML(response);
        }
    }
}
