// Stand-in for a WebEx XML API service (POST /WBXService/XMLService). It is not WebEx: it answers the CreateMeeting
// message that WebExAPI sends, checks its security context and keeps the meetings in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace DravoFen.Stubs
{
    public class WebExStub
    {
        public class Meeting
        {
            public string Key;
            public string Name;
            public string Password;
            public string Agenda;
            public int MaxUserNumber;
            public List<string[]> Attendees = new List<string[]>();
            public Dictionary<string, bool> EnableOptions = new Dictionary<string, bool>();
            public DateTime StartDate;
            public int OpenTime;
            public int Duration;
            public string TimeZoneID;
        }

        public Dictionary<string, Meeting> Meetings = new Dictionary<string, Meeting>();
        private JObject settings;
        private long nextMeetingKey = 480000001;
        private object sync = new object();

        public WebExStub(JObject settings)
        {
            this.settings = settings;
        }

        public void Handle(HttpListenerContext context)
        {
            XmlDocument request = StubServer.ReadXml(context);
            string reply;
            lock (sync)
            {
                reply = Answer(request, StubServer.Site(context));
            }
            StubServer.Reply(context, 200, "text/xml", reply);
        }

        private string Answer(XmlDocument request, string site)
        {
            foreach (string name in new string[] { "webExID", "password", "siteName", "partnerID" })
                if (StubServer.Text(request, "/*/header/securityContext/" + name) != (string)settings[name])
                    return Failure("Incorrect user or password", "030002");

            XmlElement body = (XmlElement)request.SelectSingleNode("/*/body/bodyContent");
            string type = body == null ? "" : body.GetAttribute("xsi:type");
            if (type != "java:com.webex.service.binding.meeting.CreateMeeting")
                return Failure("The request " + type + " is not supported", null);
            if (string.IsNullOrEmpty(StubServer.Text(body, "metaData/confName")))
                return Failure("confName is required", null);

            Meeting meeting = new Meeting
            {
                Key = (nextMeetingKey++).ToString(),
                Name = StubServer.Text(body, "metaData/confName"),
                Password = StubServer.Text(body, "accessControl/meetingPassword"),
                Agenda = StubServer.Text(body, "metaData/agenda"),
                MaxUserNumber = int.Parse(StubServer.Text(body, "participants/maxUserNumber")),
                StartDate = DateTime.ParseExact(StubServer.Text(body, "schedule/startDate"), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                OpenTime = int.Parse(StubServer.Text(body, "schedule/openTime")),
                Duration = int.Parse(StubServer.Text(body, "schedule/duration")),
                TimeZoneID = StubServer.Text(body, "schedule/timeZoneID")
            };
            foreach (XmlNode person in body.SelectNodes("participants/attendees/attendee/person"))
                meeting.Attendees.Add(new string[] { StubServer.Text(person, "name"), StubServer.Text(person, "email") });
            foreach (XmlNode option in body.SelectNodes("enableOptions/*"))
                meeting.EnableOptions[option.Name] = option.InnerText == "true";
            Meetings[meeting.Key] = meeting;
            Console.WriteLine("WebEx: meeting " + meeting.Key + " \"" + meeting.Name + "\" on " + meeting.StartDate.ToString("yyyy-MM-dd HH:mm") + " (time zone " + meeting.TimeZoneID + ") for " + meeting.Duration + " minutes, attendees: " + string.Join(", ", meeting.Attendees.Select(a => a[0] + " <" + a[1] + ">")));

            // The iCalendar links point at /meeting/... paths, which StubServer answers with 404,
            // unlike WebEx, whose links serve the calendar files.
            return Message("SUCCESS", "", "<serv:bodyContent xsi:type=\"meet:createMeetingResponse\"><meet:meetingkey>" + meeting.Key + "</meet:meetingkey><meet:iCalendarURL>"
                + "<serv:host>" + SecurityElement.Escape(site + "/meeting/" + meeting.Key + "/host.ics") + "</serv:host>"
                + "<serv:attendee>" + SecurityElement.Escape(site + "/meeting/" + meeting.Key + "/attendee.ics") + "</serv:attendee>"
                + "</meet:iCalendarURL></serv:bodyContent>");
        }

        private static string Failure(string reason, string exceptionID)
        {
            return Message("FAILURE", "<serv:reason>" + SecurityElement.Escape(reason) + "</serv:reason>" + (exceptionID == null ? "" : "<serv:exceptionID>" + exceptionID + "</serv:exceptionID>"), "<serv:bodyContent/>");
        }

        private static string Message(string result, string detail, string bodyContent)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><serv:message xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xmlns:meet=\"http://www.webex.com/schemas/2002/06/service/meeting\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<serv:header><serv:response><serv:result>" + result + "</serv:result>" + detail + "<serv:gsbStatus>PRIMARY</serv:gsbStatus></serv:response></serv:header>"
                + "<serv:body>" + bodyContent + "</serv:body></serv:message>";
        }
    }
}
