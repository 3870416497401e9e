using System;
using System.Xml;
using DravoFen.Stubs;
using Xunit;
using MeetingInfo = DravoFen.WebExAPI.MeetingInfo;

namespace DravoFen.Tests
{
    public class WebExTests : IClassFixture<StandIn>
    {
        private StandIn standIn;

        public WebExTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private WebExAPI Connect(string password)
        {
            return new WebExAPI(new WebExAPI.SiteInfo { siteName = "testsite", partnerID = "p1", webExID = "host", webExIDPassword = password, XMLServiceURL = standIn.Address + "WBXService/XMLService" });
        }

        private static MeetingInfo Meeting()
        {
            MeetingInfo meeting = new MeetingInfo { meetingName = "Kick-off", meetingPassword = "pw1", agenda = "Plans", maxusernumber = 10 };
            meeting.attendeeList = new[] { new MeetingInfo.attendee { name = "Zdeněk", emailaddress = "zdenek@webex.test" }, new MeetingInfo.attendee { name = "Ben", emailaddress = "" } };
            meeting.schedule.startDateTime = new WebExAPI.WebExDateTime(new DateTime(2027, 4, 5, 10, 30, 0));
            meeting.schedule.openTime = MeetingInfo.Schedule.OpenTime.Ten_Minutes;
            meeting.schedule.duration = 45;
            meeting.schedule.timeZone = MeetingInfo.Schedule.TimeZone.GMT_pos01_00_Europe_Berlin;
            return meeting;
        }

        [Fact]
        public void CreateMeeting_WithAttendees_GivesAMeetingKey()
        {
            XmlDocument reply = null;
            StandIn.InCulture("de-DE", () => reply = Connect("webexpass").createMeeting(Meeting()));

            Assert.Equal("SUCCESS", reply.GetElementsByTagName("serv:result")[0].InnerText);
            WebExStub.Meeting kept = standIn.Server.WebEx.Meetings[reply.GetElementsByTagName("meet:meetingkey")[0].InnerText];
            Assert.Equal(new[] { new[] { "Zdeněk", "zdenek@webex.test" } }, kept.Attendees);
            Assert.Equal(new DateTime(2027, 4, 5, 10, 30, 0), kept.StartDate);
            // The Berlin time zone arrives as "25", and Ten_Minutes arrives as 600, that is, ten
            // minutes in seconds.
            Assert.Equal("25", kept.TimeZoneID);
            Assert.Equal(600, kept.OpenTime);
        }

        [Fact]
        public void CreateMeeting_WithAWrongPassword_Fails()
        {
            XmlDocument reply = Connect("wrong").createMeeting(Meeting());

            Assert.Equal("FAILURE", reply.GetElementsByTagName("serv:result")[0].InnerText);
            Assert.Equal("Incorrect user or password", reply.GetElementsByTagName("serv:reason")[0].InnerText);
        }

        [Fact]
        public void PostXml_WhereNothingListens_GivesAnError()
        {
            // Port 1 on loopback normally has no listener, so the connection is refused.
            WebExAPI webEx = new WebExAPI(new WebExAPI.SiteInfo { XMLServiceURL = "http://127.0.0.1:1/WBXService/XMLService" });

            Assert.NotNull(webEx.POST_XML("<serv:message/>").GetElementsByTagName("error")[0]);
        }
    }
}
