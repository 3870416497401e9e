/*
 * Tests ZoomAPI against the StandIn fixture's server. Results are checked both through the
 * client's own read calls and through the meetings and users the server records at
 * standIn.Server.Zoom. Each test instance gets a client signed with "test-secret" for host "me".
 * Connect builds clients with other secrets or hosts, and Schedule fixes the password, video
 * start, GMT zone and join-before-host off. Meetings and users persist across the tests sharing
 * the fixture, so checks filter by id or email rather than counting everything.
 */
using System;
using System.Linq;
using System.Net.Http;
using DravoFen.Stubs;
using Xunit;

namespace DravoFen.Tests
{
    public class ZoomTests : IClassFixture<StandIn>
    {
        private StandIn standIn;
        private ZoomAPI zoom;

        public ZoomTests(StandIn standIn)
        {
            this.standIn = standIn;
            zoom = Connect("test-secret");
        }

        private ZoomAPI Connect(string secret)
        {
            // Only the secret varies; the site is the fixture's address and the key is fixed.
            return new ZoomAPI(new ZoomAPI.APIInfo { apiSite = standIn.Address, apiKey = "test-key", apiSecret = secret, HostUserId = "me" });
        }

        private ZoomAPI.CreateMeetingResponse Schedule(string topic, DateTime start, int duration)
        {
            // The final false becomes join_before_host false on the server, as
            // MeetingCreateScheduled_SendsJoinBeforeHost checks.
            return zoom.Meeting_Create_Scheduled(topic, "pw1", ZoomAPI.StartType.Video, start, duration, ZoomAPI.TimeZone.GMT_00_00, false);
        }

        [Fact]
        public void MeetingCreateInstant_GivesIdAndLinks()
        {
            ZoomAPI.CreateMeetingResponse meeting = zoom.Meeting_Create_Instant("Stand-up", "pw1", ZoomAPI.StartType.Screen_Share);

            Assert.Null(meeting.Error);
            Assert.True(long.TryParse(meeting.Id, out _));
            // The join link is the site, then j/ and the meeting id, then the password as pwd.
            // StartsWith allows more query text after it.
            Assert.StartsWith(standIn.Address + "j/" + meeting.Id + "?pwd=pw1", meeting.JoinURL);
            Assert.StartsWith(standIn.Address + "s/" + meeting.Id, meeting.StartURL);
        }

        [Fact]
        public void MeetingCreateScheduled_SendsJoinBeforeHost()
        {
            ZoomAPI.CreateMeetingResponse meeting = Schedule("Planning", DateTime.UtcNow.AddDays(1), 30);

            Assert.Equal("false", (string)standIn.Server.Zoom.Meetings[meeting.Id].Data["settings"]["join_before_host"]);
        }

        [Fact]
        public void MeetingUpdateScheduled_ThenMeetingInfoShowsIt()
        {
            ZoomAPI.CreateMeetingResponse meeting = Schedule("Review", DateTime.UtcNow.AddDays(1), 30);
            DateTime moved = new DateTime(2027, 2, 3, 14, 30, 0, DateTimeKind.Utc);

            // Running the update under another culture checks that the start time is sent in a
            // culture-independent ISO 8601 UTC form, which Meeting_Info then returns.
            StandIn.InCulture("da-DK", () => zoom.Meeting_Update_Scheduled(meeting.Id, "Review", "pw1", ZoomAPI.StartType.Video, moved, 45, ZoomAPI.TimeZone.GMT_00_00, true));

            ZoomAPI.Meeting info = Assert.Single(zoom.Meeting_Info(meeting.Id).Meetings);
            Assert.Equal(meeting.Id, info.id);
            Assert.Equal("2027-02-03T14:30:00Z", info.start_time);
            Assert.Equal("45", info.duration);
            Assert.Equal("true", (string)standIn.Server.Zoom.Meetings[meeting.Id].Data["settings"]["join_before_host"]);
        }

        [Fact]
        public void MeetingDeleteScheduled_ThenMeetingInfoThrows()
        {
            ZoomAPI.CreateMeetingResponse meeting = Schedule("Cancelled", DateTime.UtcNow.AddDays(1), 30);

            zoom.Meeting_Delete_Scheduled(meeting.Id);

            // Assert.Throws needs exactly Exception, so Meeting_Info must throw that type with
            // this message for a deleted meeting.
            Exception error = Assert.Throws<Exception>(() => zoom.Meeting_Info(meeting.Id));
            Assert.Equal("Could not recover from error", error.Message);
        }

        [Fact]
        public void MeetingList_HasTheScheduledMeetingsOnly()
        {
            string scheduled = Schedule("Weekly", DateTime.UtcNow.AddDays(2), 60).Id;
            string instant = zoom.Meeting_Create_Instant("Now", "pw1", ZoomAPI.StartType.Video).Id;

            // The instant meeting must not appear, so the list holds scheduled meetings only.
            string[] listed = zoom.Meeting_List().Meetings.Select(m => m.id).ToArray();

            Assert.Contains(scheduled, listed);
            Assert.DoesNotContain(instant, listed);
        }

        [Fact]
        public void UserList_And_UserCreateAuto_InTheOwnersDomain()
        {
            // Only the first two users are compared, because User_Create_Auto in other tests
            // appends more.
            Assert.Equal(new[] { "owner@zoom.test", "host@zoom.test" }, zoom.User_List().Users.Take(2).Select(u => u.Email));

            ZoomAPI.UserResponse created = zoom.User_Create_Auto(ZoomAPI.UserType.Corp);

            Assert.Null(created.Error);
            Assert.EndsWith("@zoom.test", created.Email);
            // The assertion expects the server to record UserType.Corp as type 3.
            Assert.Equal(3, (int)standIn.Server.Zoom.Users.Single(u => (string)u["id"] == created.UserID)["type"]);
            Assert.Contains(created.Email, zoom.User_List().Users.Select(u => u.Email));
        }

        [Fact]
        public void WrongSecret_Throws()
        {
            // A client signed with the wrong secret throws on its first request.
            Assert.Throws<Exception>(() => Connect("wrong-secret").User_List());
        }

        [Fact]
        public void EndedMeeting_JoinedByTwo_ShowsInMetricsAndReport()
        {
            ZoomAPI host = Connect("test-secret");
            // A separate client hosts these meetings, so Report_User for that host sees only them.
            host.ChangeHostUserID("host@zoom.test");
            // It starts two hours ago and lasts 60 minutes, so it has already ended; the second
            // meeting starts two hours from now.
            ZoomAPI.CreateMeetingResponse ended = host.Meeting_Create_Scheduled("Retro", "pw2", ZoomAPI.StartType.Video, DateTime.UtcNow.AddHours(-2), 60, ZoomAPI.TimeZone.GMT_00_00, true);
            string coming = host.Meeting_Create_Scheduled("Later", "pw2", ZoomAPI.StartType.Video, DateTime.UtcNow.AddHours(2), 60, ZoomAPI.TimeZone.GMT_00_00, true).Id;
            using (HttpClient browser = new HttpClient())
            {
                // Each request to the join link, with a name and email added, counts as one
                // participant.
                browser.GetStringAsync(ended.JoinURL + "&name=Ann&email=ann@zoom.test").Wait();
                browser.GetStringAsync(ended.JoinURL + "&name=Ben&email=ben@zoom.test").Wait();
            }
            DateTime today = DateTime.UtcNow;

            // Metrics are queried through the default client, so they must include meetings of
            // other hosts, labelled with that host's email.
            ZoomAPI.ReportMeeting metrics = Assert.Single(zoom.metrics_meeting_list(today.AddDays(-1), today.AddDays(1)).Meetings, m => m.id == ended.Id);
            // Assert.Single holds only if the upcoming meeting in the same window is left out of
            // the report.
            ZoomAPI.ReportMeeting report = Assert.Single(zoom.Report_User("host@zoom.test", today.AddDays(-1), today.AddDays(1)).Meetings);

            Assert.Equal("2", metrics.participants);
            Assert.Equal("host@zoom.test", metrics.email);
            Assert.Equal(ended.Id, report.id);
            Assert.Equal("2", report.participants);
            Assert.Equal("60", report.duration);
            Assert.DoesNotContain(zoom.metrics_meeting_list(today.AddDays(-1), today.AddDays(1)).Meetings, m => m.id == coming);
        }
    }
}
