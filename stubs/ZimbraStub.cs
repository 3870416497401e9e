// Stand-in for a Zimbra mail server: SOAP 1.2 on /service/soap/ and /service/admin/soap/, uploads on /service/upload.
// It is not Zimbra: accounts, contacts, uploads, messages and appointments are kept in memory, and it answers only
// the requests ZimbraAPI sends, as ZimbraAPI reads them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace DravoFen.Stubs
{
    public class ZimbraStub
    {
        public class Account
        {
            public string Name;
            public string Password;
            public string Id = Guid.NewGuid().ToString();
            public bool IsAdmin;
            public Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public List<Contact> Contacts = new List<Contact>();
            public List<Message> Inbox = new List<Message>();
            public List<Message> Sent = new List<Message>();
            public List<Message> Drafts = new List<Message>();
            public List<Appointment> Appointments = new List<Appointment>();
            public int NextId = 257;
        }

        public class Contact
        {
            public int Id;
            public Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public List<string[]> Members = new List<string[]>();
        }

        public class Message
        {
            public int Id;
            public string From;
            public string Subject;
            public string Body;
            public List<string> To = new List<string>();
            public List<string> Cc = new List<string>();
            public List<string> Files = new List<string>();
        }

        public class Appointment
        {
            public int Id;
            public string Name;
            public string Location;
            public string FreeBusy;
            public string AllDay;
            public string Organizer;
            public int AlarmMinutes;
            public DateTime Start;
            public DateTime End;
            public List<string[]> Attendees = new List<string[]>();
        }

        public class Upload
        {
            public string Name;
            public byte[] Data;
        }

        private class ZimbraFault : Exception
        {
            public string Code;

            public ZimbraFault(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
        private Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        private string preAuthKey;
        private object sync = new object();

        public ZimbraStub(JObject settings)
        {
            preAuthKey = (string)settings["preAuthKey"];
            foreach (JProperty admin in ((JObject)settings["admins"]).Properties())
                Accounts[admin.Name] = new Account { Name = admin.Name, Password = (string)admin.Value, IsAdmin = true };
            foreach (JProperty user in ((JObject)settings["accounts"]).Properties())
                Accounts[user.Name] = new Account { Name = user.Name, Password = (string)user.Value };
        }

        public void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/service/upload")
            {
                HandleUpload(context);
                return;
            }
            string body;
            try
            {
                XmlDocument envelope = StubServer.ReadXml(context);
                lock (sync)
                {
                    body = Answer(envelope, path.StartsWith("/service/admin/"));
                }
            }
            catch (ZimbraFault fault)
            {
                StubServer.Reply(context, 500, "application/soap+xml", Envelope("<soap:Fault><soap:Code><soap:Value>soap:Sender</soap:Value></soap:Code><soap:Reason><soap:Text>" + SecurityElement.Escape(fault.Message) + "</soap:Text></soap:Reason><soap:Detail><Error xmlns=\"urn:zimbra\"><Code>" + fault.Code + "</Code></Error></soap:Detail></soap:Fault>"));
                return;
            }
            StubServer.Reply(context, 200, "application/soap+xml", Envelope(body));
        }

        private static string Envelope(string body)
        {
            return "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Header><context xmlns=\"urn:zimbra\"/></soap:Header><soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }

        private string Answer(XmlDocument envelope, bool admin)
        {
            XmlElement request = (XmlElement)envelope.GetElementsByTagName("soap:Body")[0].FirstChild;
            if (request.Name == "AuthRequest")
                return admin ? AdminSignIn(request) : UserSignIn(request);

            Account user;
            if (!tokens.TryGetValue(StubServer.Text(envelope, "//context/authToken") ?? "", out user))
                throw new ZimbraFault("service.AUTH_REQUIRED", "no valid authtoken present");
            if (admin && !user.IsAdmin)
                throw new ZimbraFault("service.PERM_DENIED", "permission denied: need admin token");

            switch (request.Name)
            {
                case "CreateAccountRequest":
                    return CreateAccount(request);
                case "CreateContactRequest":
                    return CreateContact(user, (XmlElement)request.SelectSingleNode("cn"));
                case "ModifyContactRequest":
                    return ModifyContact(user, (XmlElement)request.SelectSingleNode("cn"));
                case "GetContactsRequest":
                    return "<GetContactsResponse xmlns=\"urn:zimbraMail\">" + string.Concat(user.Contacts.Select(ContactXml)) + "</GetContactsResponse>";
                case "SendMsgRequest":
                    return SendMessage(user, (XmlElement)request.SelectSingleNode("m"));
                case "SaveDraftRequest":
                    Message draft = ReadMessage(user, (XmlElement)request.SelectSingleNode("m"));
                    user.Drafts.Add(draft);
                    return "<SaveDraftResponse xmlns=\"urn:zimbraMail\"><m id=\"" + draft.Id + "\"/></SaveDraftResponse>";
                case "CreateAppointmentRequest":
                    return CreateAppointment(user, (XmlElement)request.SelectSingleNode("m/inv/comp"));
                case "SearchRequest":
                    return Search(user, request);
            }
            throw new ZimbraFault("service.UNKNOWN_DOCUMENT", "unknown document: " + request.Name);
        }

        private string UserSignIn(XmlElement request)
        {
            Account user;
            Accounts.TryGetValue(StubServer.Text(request, "account") ?? "", out user);
            XmlElement preauth = (XmlElement)request.SelectSingleNode("preauth");
            bool valid;
            if (user == null)
                valid = false;
            else if (request.SelectSingleNode("password") != null)
                valid = StubServer.Text(request, "password") == user.Password;
            else
                valid = preauth != null && PreAuthValid(user.Name, preauth.GetAttribute("timestamp"), preauth.InnerText);
            if (!valid)
                throw new ZimbraFault("account.AUTH_FAILED", "authentication failed for [" + StubServer.Text(request, "account") + "]");
            return SignIn(user, "urn:zimbraAccount");
        }

        private bool PreAuthValid(string name, string timestamp, string value)
        {
            long time;
            if (!long.TryParse(timestamp, out time) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - time) > 5 * 60 * 1000)
                return false;
            // The string is always hashed as name|name|0|timestamp, whatever "by" and "expires"
            // the request carries, so only preauth by account name with no expiry can pass here,
            // whereas Zimbra also accepts other forms.
            byte[] hash = HMACSHA1.HashData(Encoding.UTF8.GetBytes(preAuthKey), Encoding.UTF8.GetBytes(name + "|name|0|" + timestamp));
            return Convert.ToHexStringLower(hash) == value;
        }

        private string AdminSignIn(XmlElement request)
        {
            Account admin;
            Accounts.TryGetValue(StubServer.Text(request, "name") ?? "", out admin);
            if (admin == null || !admin.IsAdmin || StubServer.Text(request, "password") != admin.Password)
                throw new ZimbraFault("account.AUTH_FAILED", "authentication failed for [" + StubServer.Text(request, "name") + "]");
            return SignIn(admin, "urn:zimbraAdmin");
        }

        private string SignIn(Account account, string urn)
        {
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            string session = RandomNumberGenerator.GetInt32(1000, 1000000).ToString();
            tokens[token] = account;
            // These tokens never expire and are never removed, whatever lifetime says (172800000
            // ms is 48 hours), but they are lost when the process ends; Zimbra's tokens expire.
            return "<AuthResponse xmlns=\"" + urn + "\"><authToken>" + token + "</authToken><lifetime>172800000</lifetime><session id=\"" + session + "\">" + session + "</session></AuthResponse>";
        }

        private string CreateAccount(XmlElement request)
        {
            string name = StubServer.Text(request, "name");
            if (Accounts.ContainsKey(name))
                throw new ZimbraFault("account.ACCOUNT_EXISTS", "email address already exists: " + name);
            Account account = new Account { Name = name, Password = StubServer.Text(request, "password") };
            foreach (XmlElement a in request.SelectNodes("a"))
                if (a.InnerText != "")
                    account.Attributes[a.GetAttribute("n")] = a.InnerText;
            Accounts[name] = account;
            return "<CreateAccountResponse xmlns=\"urn:zimbraAdmin\"><account name=\"" + SecurityElement.Escape(name) + "\" id=\"" + account.Id + "\"/></CreateAccountResponse>";
        }

        private string CreateContact(Account user, XmlElement cn)
        {
            Contact contact = new Contact { Id = user.NextId++ };
            foreach (XmlElement a in cn.SelectNodes("a"))
                if (a.InnerText != "")
                    contact.Attributes[a.GetAttribute("n")] = a.InnerText;
            foreach (XmlElement m in cn.SelectNodes("m"))
                contact.Members.Add(new string[] { m.GetAttribute("type"), m.GetAttribute("value") });
            user.Contacts.Add(contact);
            return "<CreateContactResponse xmlns=\"urn:zimbraMail\">" + ContactXml(contact) + "</CreateContactResponse>";
        }

        private string ModifyContact(Account user, XmlElement cn)
        {
            Contact contact = user.Contacts.FirstOrDefault(c => c.Id.ToString() == cn.GetAttribute("id"));
            if (contact == null)
                throw new ZimbraFault("mail.NO_SUCH_CONTACT", "no such contact: " + cn.GetAttribute("id"));
            foreach (XmlElement a in cn.SelectNodes("a"))
                contact.Attributes[a.GetAttribute("n")] = a.InnerText;
            return "<ModifyContactResponse xmlns=\"urn:zimbraMail\">" + ContactXml(contact) + "</ModifyContactResponse>";
        }

        private static string ContactXml(Contact contact)
        {
            Dictionary<string, string> a = contact.Attributes;
            string first = a.GetValueOrDefault("firstName"), last = a.GetValueOrDefault("lastName");
            string fileAs = first != null && last != null ? last + ", " + first : last ?? first ?? a.GetValueOrDefault("nickname") ?? a.GetValueOrDefault("email") ?? "";
            return "<cn id=\"" + contact.Id + "\" fileAsStr=\"" + SecurityElement.Escape(fileAs) + "\">"
                + string.Concat(a.Select(p => "<a n=\"" + SecurityElement.Escape(p.Key) + "\">" + SecurityElement.Escape(p.Value) + "</a>"))
                + string.Concat(contact.Members.Select(m => "<m type=\"" + SecurityElement.Escape(m[0]) + "\" value=\"" + SecurityElement.Escape(m[1]) + "\"/>"))
                + "</cn>";
        }

        private Message ReadMessage(Account user, XmlElement m)
        {
            Message message = new Message { Id = user.NextId++, From = user.Name, Subject = StubServer.Text(m, "su"), Body = StubServer.Text(m, "mp/content") };
            foreach (XmlElement e in m.SelectNodes("e"))
                (e.GetAttribute("t") == "c" ? message.Cc : message.To).Add(e.GetAttribute("a"));
            XmlElement attach = (XmlElement)m.SelectSingleNode("attach");
            foreach (string aid in attach == null ? new string[0] : attach.GetAttribute("aid").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                Upload upload;
                if (!Uploads.TryGetValue(aid, out upload))
                    throw new ZimbraFault("mail.NO_SUCH_UPLOAD", "upload not found: " + aid);
                message.Files.Add(upload.Name);
            }
            return message;
        }

        private string SendMessage(Account user, XmlElement m)
        {
            Message message = ReadMessage(user, m);
            if (message.To.Count + message.Cc.Count == 0)
                throw new ZimbraFault("service.INVALID_REQUEST", "invalid request: no recipients");
            user.Sent.Add(message);
            // Nothing is delivered over the network as Zimbra would deliver it: a copy goes to the
            // Inbox of each recipient that has an account here, and any other address appears only
            // in the printed line.
            foreach (string address in message.To.Concat(message.Cc))
                if (Accounts.ContainsKey(address))
                    Accounts[address].Inbox.Add(message);
            Console.WriteLine("Zimbra: mail from " + user.Name + " to " + string.Join(", ", message.To) + " cc " + string.Join(", ", message.Cc) + ", subject \"" + message.Subject + "\", files: " + string.Join(", ", message.Files));
            return "<SendMsgResponse xmlns=\"urn:zimbraMail\"><m id=\"" + message.Id + "\"/></SendMsgResponse>";
        }

        private string CreateAppointment(Account user, XmlElement comp)
        {
            Appointment appointment = new Appointment
            {
                Id = user.NextId++,
                Name = comp.GetAttribute("name"),
                Location = comp.GetAttribute("loc"),
                FreeBusy = comp.GetAttribute("fb"),
                AllDay = comp.GetAttribute("allDay"),
                Organizer = StubServer.Text(comp, "or/@a"),
                AlarmMinutes = int.Parse(StubServer.Text(comp, "alarm/trigger/rel/@m") ?? "0"),
                Start = ReadTime((XmlElement)comp.SelectSingleNode("s")),
                End = ReadTime((XmlElement)comp.SelectSingleNode("e"))
            };
            foreach (XmlElement at in comp.SelectNodes("at"))
            {
                appointment.Attendees.Add(new string[] { at.GetAttribute("a"), at.GetAttribute("role") });
                // Invitations are only written to the console; Zimbra would mail them to the
                // attendees.
                Console.WriteLine("Zimbra: invitation to " + at.GetAttribute("a") + " (" + at.GetAttribute("role") + ") from " + appointment.Organizer + ": \"" + appointment.Name + "\" at " + appointment.Location + ", " + appointment.Start.ToString("u") + " to " + appointment.End.ToString("u"));
            }
            user.Appointments.Add(appointment);
            return "<CreateAppointmentResponse xmlns=\"urn:zimbraMail\" calItemId=\"" + appointment.Id + "\" invId=\"" + appointment.Id + "-" + user.NextId++ + "\"/>";
        }

        private static DateTime ReadTime(XmlElement time)
        {
            DateTime local = DateTime.ParseExact(time.GetAttribute("d"), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            return TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.FindSystemTimeZoneById(time.GetAttribute("tz")));
        }

        private string Search(Account user, XmlElement request)
        {
            // The request's query, types and sort are ignored, so only this account's appointments
            // are returned, ordered by start, each with a single instance; Zimbra's search reads
            // the query.
            IEnumerable<Appointment> found = user.Appointments.OrderBy(a => a.Start);
            if (request.HasAttribute("calExpandInstStart") && request.HasAttribute("calExpandInstEnd"))
            {
                DateTime start = DateTime.UnixEpoch.AddMilliseconds(long.Parse(request.GetAttribute("calExpandInstStart")));
                DateTime end = DateTime.UnixEpoch.AddMilliseconds(long.Parse(request.GetAttribute("calExpandInstEnd")));
                found = found.Where(a => a.Start < end && a.End > start);
            }
            List<Appointment> all = found.ToList();
            int offset = int.Parse(request.GetAttribute("offset")), limit = int.Parse(request.GetAttribute("limit"));
            StringBuilder xml = new StringBuilder("<SearchResponse xmlns=\"urn:zimbraMail\" more=\"" + (offset + limit < all.Count ? "1" : "0") + "\" offset=\"" + offset + "\">");
            foreach (Appointment a in all.Skip(offset).Take(limit))
            {
                xml.Append("<appt id=\"" + a.Id + "\" name=\"" + SecurityElement.Escape(a.Name) + "\" loc=\"" + SecurityElement.Escape(a.Location) + "\" fb=\"" + a.FreeBusy + "\" allDay=\"" + a.AllDay + "\">");
                xml.Append("<or a=\"" + SecurityElement.Escape(a.Organizer) + "\"/>");
                foreach (string[] at in a.Attendees)
                    xml.Append("<at a=\"" + SecurityElement.Escape(at[0]) + "\" role=\"" + at[1] + "\"/>");
                xml.Append("<inst s=\"" + (long)(a.Start - DateTime.UnixEpoch).TotalMilliseconds + "\"/></appt>");
            }
            return xml.Append("</SearchResponse>").ToString();
        }

        // WebClient.UploadFile sends one multipart/form-data part; the file's name and bytes are kept under a new id.
        private void HandleUpload(HttpListenerContext context)
        {
            // No auth token is checked and only the first file part is kept, whereas Zimbra's
            // upload servlet requires a signed-in user and accepts several files in one request.
            byte[] body = StubServer.ReadBytes(context);
            string boundary = "--" + context.Request.ContentType.Split("boundary=")[1].Trim('"');
            string text = Encoding.Latin1.GetString(body);
            int start = text.IndexOf("\r\n\r\n") + 4;
            int end = text.IndexOf("\r\n" + boundary, start);
            Upload upload = new Upload
            {
                Name = Regex.Match(text.Substring(0, start), "filename=\"([^\"]*)\"").Groups[1].Value,
                Data = body[start..end]
            };
            string id = Guid.NewGuid() + ":" + Guid.NewGuid();
            lock (sync)
            {
                Uploads[id] = upload;
            }
            StubServer.Reply(context, 200, "text/plain", "200,'null','" + id + "'");
        }
    }
}
