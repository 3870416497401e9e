/*
 * Tests ZimbraAPI against the server run by the StandIn fixture. Each test reaches the server
 * through standIn.Address, then reads its recorded accounts, inboxes, drafts and uploads through
 * standIn.Server.Zimbra to check what the client sent. IClassFixture shares one StandIn across
 * every test in the class, so data made by one test can be seen by another. For that reason,
 * assertions pick entries by address, id or Last instead of assuming an empty store. The private
 * helpers sign users in, build a message, or build a one-hour meeting that the tests then send
 * through the client.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using DravoFen.Stubs;
using Xunit;
using Appointment = DravoFen.ZimbraAPI.CalendarAppointmentInfo;
using Email = DravoFen.ZimbraAPI.EMailMessageInfo.email;

namespace DravoFen.Tests
{
    public class ZimbraTests : IClassFixture<StandIn>
    {
        private StandIn standIn;
        private ZimbraAPI zimbra;

        public ZimbraTests(StandIn standIn)
        {
            this.standIn = standIn;
            // The fixture address is given for both endpoint arguments, so both go to the one
            // server. StandIn.PreAuthKey must match the key the server checks, or pre-auth sign-in
            // gives a null token. xUnit builds a new class instance per test, so event handlers
            // added to this client never pile up across tests.
            zimbra = new ZimbraAPI(standIn.Address, standIn.Address, StandIn.PreAuthKey);
        }

        private ZimbraAPI.authTokenInfo SignIn(string user)
        {
            // Password rule shared with the server's accounts: the local part before '@' plus
            // "pass". For example, local part busy gives busypass, which is why the paging test
            // creates its account with that password.
            return zimbra.generate_UserAuthToken(user, user.Split('@')[0] + "pass");
        }

        private static ZimbraAPI.EMailMessageInfo Message(string[] attachmentIds, params Email[] emails)
        {
            // attachmentIds may be null or empty. When no emails are passed, params gives an empty
            // recipient list, which send_Email is expected to reject.
            return new ZimbraAPI.EMailMessageInfo { subject = "Report", body = "See the file.", attachmentIds = attachmentIds, emailList = emails };
        }

        private static Appointment Meeting(string subject, DateTime start)
        {
            // The meeting always lasts one hour from start and has one required attendee, so range
            // queries can be reasoned about from start alone.
            return new Appointment
            {
                subject = subject, location = "Room 1", organizer = "carol@mail.test", reminder = 15, display = Appointment.Display.busy,
                startdatetime = new ZimbraAPI.ZimbraDateTime(start), enddatetime = new ZimbraAPI.ZimbraDateTime(start.AddHours(1)),
                attendeeList = new[] { new Appointment.attendee { emailaddress = "bob@mail.test", attendeeimportance = Appointment.attendee.AttendeeImportance.required } }
            };
        }

        [Fact]
        public void UserSignIn_ByPasswordAndByPreAuthKey()
        {
            // The overload without a password signs in through the client's pre-auth key instead.
            ZimbraAPI.authTokenInfo byPassword = zimbra.generate_UserAuthToken("alice@mail.test", "alicepass");
            ZimbraAPI.authTokenInfo byPreAuth = zimbra.generate_UserAuthToken("alice@mail.test");

            Assert.False(string.IsNullOrEmpty(byPassword.authToken));
            Assert.False(string.IsNullOrEmpty(byPassword.sessionId));
            Assert.False(string.IsNullOrEmpty(byPreAuth.authToken));
            // The two sign-in routes must yield different tokens.
            Assert.NotEqual(byPassword.authToken, byPreAuth.authToken);
            // A wrong password, or a client built with a key the server does not know, shows up as
            // a null authToken, not as an exception.
            Assert.Null(zimbra.generate_UserAuthToken("alice@mail.test", "wrong").authToken);
            Assert.Null(new ZimbraAPI(standIn.Address, standIn.Address, "another key").generate_UserAuthToken("alice@mail.test").authToken);
        }

        [Fact]
        public void CreateUserAccount_AsAdmin_ThenSignInAsIt()
        {
            ZimbraAPI.authTokenInfo admin = zimbra.generate_AdminAuthToken("admin@mail.test", "adminpass");
            Assert.False(string.IsNullOrEmpty(admin.authToken));
            ZimbraAPI.UserInfo user = new ZimbraAPI.UserInfo();
            user.GeneralInfo.emailaddress = "erin@mail.test";
            user.GeneralInfo.password = "secret";
            user.GeneralInfo.firstname = "Erin";

            // A user account can only be created with a token from generate_AdminAuthToken.
            Assert.True(zimbra.create_UserAccount(user, admin));
            Assert.False(string.IsNullOrEmpty(zimbra.generate_UserAuthToken("erin@mail.test", "secret").authToken));
            // The first name is stored on the server under the givenName attribute.
            Assert.Equal("Erin", standIn.Server.Zimbra.Accounts["erin@mail.test"].Attributes["givenName"]);
            // Creating the same address a second time returns false.
            Assert.False(zimbra.create_UserAccount(user, admin));
        }

        [Fact]
        public void SendEmail_WithUploadedFile_ReachesRecipientsInbox()
        {
            ZimbraAPI.authTokenInfo alice = SignIn("alice@mail.test");
            // A fresh GUID in the name keeps the file name unique, so the name checked in
            // received.Files can only come from this upload.
            string path = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "figures");
            string fileId = zimbra.upload_File(path, alice);
            // The file is deleted before sending, so the send must rely only on the returned
            // upload id.
            File.Delete(path);

            // The first recipient keeps the default address type; the second is marked cc and must
            // land in the Cc list of the delivered message.
            Assert.True(zimbra.send_Email(Message(new[] { fileId }, new Email { address = "bob@mail.test" }, new Email { address = "carol@mail.test", addressType = Email.AddressType.cc }), alice));
            // Last is used because the inbox may already hold messages from other tests.
            ZimbraStub.Message received = standIn.Server.Zimbra.Accounts["bob@mail.test"].Inbox.Last();
            Assert.Equal(new[] { "carol@mail.test" }, received.Cc);
            Assert.Equal(new[] { Path.GetFileName(path) }, received.Files);

            // An attachment id the server never issued makes the send fail.
            Assert.False(zimbra.send_Email(Message(new[] { "no-such-upload" }, new Email { address = "bob@mail.test" }), alice));
            // No recipients also makes the send fail, while a null attachment list is accepted.
            Assert.False(zimbra.send_Email(Message(new string[0]), alice));
            Assert.True(zimbra.send_Email(Message(null, new Email { address = "bob@mail.test" }), alice));
        }

        [Fact]
        public void UploadFileAsync_RaisesProgressAndCompletedWithTheId()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "async upload");
            ManualResetEventSlim done = new ManualResetEventSlim();
            int progressEvents = 0;
            string fileId = null;
            // Interlocked is used because the events may fire on another thread.
            zimbra.AsyncUploadProgressChanged += percentage => Interlocked.Increment(ref progressEvents);
            // Setting the event releases the waiting test thread once the id arrives.
            zimbra.AsyncUploadCompleted += id => { fileId = id; done.Set(); };

            zimbra.upload_FileAsync(path, SignIn("alice@mail.test"));

            // The timeout makes a missing completion fail the test instead of hanging it.
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            File.Delete(path);
            Assert.True(progressEvents > 0);
            Assert.True(standIn.Server.Zimbra.Uploads.ContainsKey(fileId));
        }

        [Fact]
        public void UploadFileAsync_WithOnlyACompletedHandler_GivesTheIdOrError()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "async upload");
            // This client has no pre-auth key, and the test expects its upload to fail to connect.
            ZimbraAPI unreachable = new ZimbraAPI("http://127.0.0.1:1/", "http://127.0.0.1:1/");
            // Each of the two clients signals once on completion, so the wait ends only when both
            // have reported.
            CountdownEvent done = new CountdownEvent(2);
            string[] fileIds = new string[2];
            zimbra.AsyncUploadCompleted += id => { fileIds[0] = id; done.Signal(); };
            unreachable.AsyncUploadCompleted += id => { fileIds[1] = id; done.Signal(); };

            zimbra.upload_FileAsync(path, SignIn("alice@mail.test"));
            unreachable.upload_FileAsync(path, SignIn("alice@mail.test"));

            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            File.Delete(path);
            Assert.True(standIn.Server.Zimbra.Uploads.ContainsKey(fileIds[0]));
            // A failed upload is reported through AsyncUploadCompleted with the text "Error"
            // instead of an exception.
            Assert.Equal("Error", fileIds[1]);
        }

        // Runs what is posted to it at once, so an upload that fails as it starts completes before upload_FileAsync returns.
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                callback(state);
            }
        }

        [Fact]
        public void UploadFileAsync_ThatFailsAtOnce_StillReportsError()
        {
            ZimbraAPI.authTokenInfo alice = SignIn("alice@mail.test");
            string fileId = null;
            // A plain assignment is enough because, with InlineContext installed, the handler runs
            // on this thread.
            zimbra.AsyncUploadCompleted += id => fileId = id;
            // The previous context is saved and put back in finally, so later code on this thread
            // does not inherit InlineContext.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            try
            {
                // The path points to a file that does not exist, so the upload fails as soon as it
                // starts.
                zimbra.upload_FileAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".missing"), alice);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            Assert.Equal("Error", fileId);
        }

        [Fact]
        public void SaveDraft_ReturnsThePreAuthLinkToTheDraft()
        {
            ZimbraAPI.authTokenInfo alice = SignIn("alice@mail.test");

            string link = zimbra.save_Draft(Message(null, new Email { address = "bob@mail.test" }), alice);

            int draftId = standIn.Server.Zimbra.Accounts["alice@mail.test"].Drafts.Last().Id;
            // The link is the server address, then service/preauth with a redirect to the draft's
            // id, then the caller's auth token. For example, draft id 5 gives a link ending in
            // id=5&authtoken= followed by the token.
            Assert.Equal(standIn.Address + "service/preauth?isredirect=1&redirectURL=/?id=" + draftId + "&authtoken=" + alice.authToken, link);
        }

        [Fact]
        public void CreateUserContact_TwiceWithTheSameSOIds_UpdatesTheOneContact()
        {
            ZimbraAPI.authTokenInfo bob = SignIn("bob@mail.test");
            // The sosrcsiteid and sofldid pair identifies the contact, so a second create with the
            // same pair must update it.
            ZimbraAPI.ContactInfo contact = new ZimbraAPI.ContactInfo { firstname = "Frank", lastname = "Field", email = "frank@old.test", sosrcsiteid = "site7", sofldid = "fld9" };

            Assert.True(zimbra.create_UserContact(contact, bob));
            contact.email = "frank@new.test";
            Assert.True(zimbra.create_UserContact(contact, bob));

            // Assert.Single with this filter fails if the second create left two contacts with the
            // pair.
            ZimbraAPI.ContactInfo kept = Assert.Single(zimbra.get_UserContacts(bob), c => c.sosrcsiteid == "site7" && c.sofldid == "fld9");
            Assert.Equal("frank@new.test", kept.email);
            // The first name is unchanged, so the update keeps the fields that were not edited.
            Assert.Equal("Frank", kept.firstname);
        }

        [Fact]
        public void EmailListFromGroup_MergedWithAnotherList()
        {
            ZimbraAPI.authTokenInfo dave = SignIn("dave@mail.test");
            zimbra.create_UserContact(new ZimbraAPI.ContactInfo { firstname = "Gina", lastname = "Gray", email = "gina@mail.test" }, dave);
            zimbra.create_UserContact(new ZimbraAPI.ContactInfo { firstname = "Hugo", lastname = "Hall", email = "hugo@mail.test" }, dave);
            ZimbraAPI.ContactInfo[] contacts = zimbra.get_UserContacts(dave).ToArray();
            // Group members reference the account's own contacts as "acct:" followed by the
            // contact id.
            CreateGroup("Team", dave, contacts.Select(c => "acct:" + c.contactid).ToArray());
            // Hugo and a contact of another account whose id starts with Gina's
            CreateGroup("Pair", dave, "acct:" + contacts[1].contactid, "other:" + contacts[0].contactid + "0");

            Email[] team = zimbra.get_emailListFromGroup("Team", dave);
            // The merged list must hold each address from both inputs.
            Email[] all = zimbra.HelperMethods.merge_emailLists(team, new[] { new Email { address = "ivy@mail.test" } });

            // The result is sorted before comparing, because the merge order is not part of what
            // is checked.
            Assert.Equal(new[] { "gina@mail.test", "hugo@mail.test", "ivy@mail.test" }, all.Select(e => e.address).OrderBy(a => a));
            string[] pair = zimbra.get_emailListFromGroup("Pair", dave).Select(e => e.address).ToArray();
            Assert.Contains("hugo@mail.test", pair);
            Assert.DoesNotContain("gina@mail.test", pair);
        }

        private void CreateGroup(string name, ZimbraAPI.authTokenInfo owner, params string[] members)
        {
            // Each member becomes one contact-type m element.
            string memberElements = string.Concat(members.Select(m => "<m type=\"C\" value=\"" + m + "\"/>"));
            // The group is created with a raw CreateContactRequest sent with the owner's token,
            // and the response is ignored.
            zimbra.HelperMethods.POST_SOAP(zimbra.HelperMethods.buildSOAPEnvelope("<CreateContactRequest xmlns=\"urn:zimbraMail\"><cn><a n=\"nickname\">" + name + "</a><a n=\"type\">group</a>" + memberElements + "</cn></CreateContactRequest>", owner));
        }

        [Fact]
        public void CalendarAppointments_AllAndWithinASpan()
        {
            ZimbraAPI.authTokenInfo carol = SignIn("carol@mail.test");
            // The UTC kind keeps the range bounds below independent of the local time zone.
            DateTime day = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

            Assert.True(zimbra.create_CalendarAppointment(Meeting("Planning", day), carol));
            Assert.True(zimbra.create_CalendarAppointment(Meeting("Review", day.AddDays(7)), carol));

            // The overload without a range returns every appointment of the account, in creation
            // order as the next assertion expects.
            XmlNodeList all = zimbra.get_CalendarAppointments(carol).GetElementsByTagName("appt");
            // A window from one day before to one day after the first meeting must leave out the
            // meeting a week later.
            XmlNodeList firstWeek = zimbra.get_CalendarAppointments(carol, day.AddDays(-1), day.AddDays(1)).GetElementsByTagName("appt");
            Assert.Equal(new[] { "Planning", "Review" }, all.Cast<XmlElement>().Select(a => a.GetAttribute("name")));
            Assert.Equal("Planning", Assert.Single(firstWeek.Cast<XmlElement>()).GetAttribute("name"));

            XmlNodeList thirdWeek = null;
            // Thai culture uses the Buddhist calendar by default in .NET, so dates must be written
            // without the current culture or the year would shift.
            StandIn.InCulture("th-TH", () =>
            {
                zimbra.create_CalendarAppointment(Meeting("Retro", day.AddDays(14)), carol);
                // Adding 5000 ticks (half a millisecond) to each bound checks that sub-millisecond
                // parts of the range do not break the request.
                thirdWeek = zimbra.get_CalendarAppointments(carol, day.AddDays(13).AddTicks(5000), day.AddDays(15).AddTicks(5000)).GetElementsByTagName("appt");
            });
            Assert.Equal("Retro", Assert.Single(thirdWeek.Cast<XmlElement>()).GetAttribute("name"));
        }

        [Fact]
        public void CalendarAppointments_MoreThanOnePage_ComeBackInOneDocument()
        {
            ZimbraAPI.authTokenInfo admin = zimbra.generate_AdminAuthToken("admin@mail.test", "adminpass");
            ZimbraAPI.UserInfo user = new ZimbraAPI.UserInfo();
            user.GeneralInfo.emailaddress = "busy@mail.test";
            user.GeneralInfo.password = "busypass";
            zimbra.create_UserAccount(user, admin);
            ZimbraAPI.authTokenInfo busy = SignIn("busy@mail.test");
            DateTime start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            // The title says 1003 appointments fill more than one page, so
            // get_CalendarAppointments must gather every page into a single document.
            for (int i = 0; i < 1003; i++)
                zimbra.create_CalendarAppointment(Meeting("Slot " + i, start.AddHours(i)), busy);

            XmlNodeList appointments = zimbra.get_CalendarAppointments(busy).GetElementsByTagName("appt");

            // Distinct ids make a page returned twice fail the count instead of hiding a missing
            // one.
            Assert.Equal(1003, appointments.Cast<XmlElement>().Select(a => a.GetAttribute("id")).Distinct().Count());
        }

        [Fact]
        public void Request_WithATokenNotIssued_Fails()
        {
            // The token was never issued by the server.
            ZimbraAPI.authTokenInfo forged = new ZimbraAPI.authTokenInfo { authToken = "0123456789abcdef", sessionId = "1" };

            // Calls made with this token must fail as false and an empty list, not as exceptions.
            Assert.False(zimbra.create_UserContact(new ZimbraAPI.ContactInfo { firstname = "Nobody" }, forged));
            Assert.Empty(zimbra.get_UserContacts(forged));
        }

        [Fact]
        public void IsUrlAlive_OnlyWhileTheServerListens()
        {
            // A second StubServer is started on port 80 because IsUrlAlive is given a URL without
            // a port.
            StubServer onPort80 = new StubServer("http://localhost:80/", StandIn.Settings);
            onPort80.Start();
            try
            {
                Assert.True(ZimbraAPI.ZimbraHelpers.IsUrlAlive("http://localhost/", 5));
            }
            finally
            {
                // Stopping in finally frees the port even when the assertion fails.
                onPort80.Stop();
            }
            // Once the server is stopped, the same URL must report as not alive.
            Assert.False(ZimbraAPI.ZimbraHelpers.IsUrlAlive("http://localhost/", 5));
        }
    }
}
