// Uses DravoFen the way a caller would, against the address given (default: the stand-ins on http://localhost:8089/),
// with the credentials in stubs/stubs.json.
using System;
using System.Xml;
using DravoFen;

namespace DravoFen.Example
{
    class Program
    {
        /// <summary>
        /// Nothing here catches exceptions, so a call that throws ends the run before any of the
        /// later services are tried.
        /// </summary>
        static void Main(string[] args)
        {
            // A first argument replaces the default base address, which is shared by all three
            // services below.
            string address = args.Length > 0 ? args[0] : "http://localhost:8089/";
            if (!address.EndsWith("/")) { address += "/"; }

            // Zimbra: sign a user in and send an email
            ZimbraAPI zimbra = new ZimbraAPI(address, address, "7b3c0f2e9a41d85c6e2f1a0b9d8c7e6f5a4b3c2d1e0f9a8b7c6d5e4f3a2b1c0d");
            // The token returned here is passed along with the message to send_Email, so this
            // sign-in has to come before the send.
            ZimbraAPI.authTokenInfo alice = zimbra.generate_UserAuthToken("alice@mailhost.example", "alicepass");
            Console.WriteLine("Zimbra sign-in token: " + alice.authToken);
            // An empty attachmentIds array sends no files, and each recipient is one email entry
            // in emailList.
            ZimbraAPI.EMailMessageInfo message = new ZimbraAPI.EMailMessageInfo
            {
                subject = "Hello from DravoFen",
                body = "The review is tomorrow.",
                attachmentIds = new string[0],
                emailList = new[] { new ZimbraAPI.EMailMessageInfo.email { address = "bob@mailhost.example" } }
            };
            Console.WriteLine("Zimbra email to bob@mailhost.example sent: " + zimbra.send_Email(message, alice));

            // Zoom: schedule a meeting and list the host's meetings
            ZoomAPI zoom = new ZoomAPI(new ZoomAPI.APIInfo { apiSite = address, apiKey = "stand-in-api-key", apiSecret = "stand-in-api-secret", HostUserId = "me" });
            ZoomAPI.CreateMeetingResponse meeting = zoom.Meeting_Create_Scheduled("Project review", "review1", ZoomAPI.StartType.Video, DateTime.Now.AddDays(1), 45, ZoomAPI.TimeZone.GMT_pos01_00, false);
            Console.WriteLine("Zoom meeting " + meeting.Id + ": join " + meeting.JoinURL + " start " + meeting.StartURL);
            // Each meeting in the host's list prints one line with the start_time and duration it
            // came back with; an empty list prints nothing.
            foreach (ZoomAPI.Meeting listed in zoom.Meeting_List().Meetings)
            {
                Console.WriteLine("Zoom scheduled meeting " + listed.id + " at " + listed.start_time + ", " + listed.duration + " minutes");
            }

            // WebEx: create a meeting with an attendee
            WebExAPI webEx = new WebExAPI(new WebExAPI.SiteInfo { siteName = "standin", partnerID = "partner1", webExID = "webexhost", webExIDPassword = "webexpass", XMLServiceURL = address + "WBXService/XMLService" });
            WebExAPI.MeetingInfo info = new WebExAPI.MeetingInfo { meetingName = "Kick-off", meetingPassword = "kick1", agenda = "Plans for the year", maxusernumber = 10 };
            info.attendeeList = new[] { new WebExAPI.MeetingInfo.attendee { name = "Bob", emailaddress = "bob@mailhost.example" } };
            info.schedule.startDateTime = new WebExAPI.WebExDateTime(DateTime.Now.AddDays(2));
            info.schedule.duration = 60;
            info.schedule.timeZone = WebExAPI.MeetingInfo.Schedule.TimeZone.GMT_pos01_00_Europe_Berlin;
            // createMeeting hands back the whole XML reply, and the result and meeting key are
            // then read out of it by their prefixed tag names.
            XmlDocument reply = webEx.createMeeting(info);
            // GetElementsByTagName matches the qualified name, prefix included, so a reply that
            // uses another prefix finds nothing; the indexer then gives null, and key?.InnerText
            // prints as empty text.
            XmlNode key = reply.GetElementsByTagName("meet:meetingkey")[0];
            // serv:result is handled with the same null check, so an unexpected reply prints
            // blanks instead of throwing.
            Console.WriteLine("WebEx " + reply.GetElementsByTagName("serv:result")[0]?.InnerText + ": meeting key " + key?.InnerText);
        }
    }
}
