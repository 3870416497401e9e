// Stand-in for the Zoom REST API v2 (/v2/...) and the meetings' join links (/j/{id}).
// It is not Zoom: the account's users and meetings are kept in memory; requests are JSON, replies are XML made from
// JSON with JsonConvert.DeserializeXmlNode, so each array item is one element named after its key.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DravoFen.Stubs
{
    public class ZoomStub
    {
        public class Meeting
        {
            public JObject Data;
            public List<JObject> Participants = new List<JObject>();
        }

        private class ZoomError : Exception
        {
            public int Status;
            public int Code;

            public ZoomError(int status, int code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }

        public List<JObject> Users = new List<JObject>();
        public Dictionary<string, Meeting> Meetings = new Dictionary<string, Meeting>();
        private string apiKey;
        private string apiSecret;
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";
        private long nextMeetingId = 81000000001;
        private object sync = new object();
        private static readonly string[] updatable = { "topic", "password", "option_start_type", "start_time", "duration", "timezone", "settings" };

        public ZoomStub(JObject settings)
        {
            apiKey = (string)settings["apiKey"];
            apiSecret = (string)settings["apiSecret"];
            foreach (JObject user in settings["users"])
            {
                JObject added = (JObject)user.DeepClone();
                added.AddFirst(new JProperty("id", NewUserId()));
                Users.Add(added);
            }
        }

        public void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            NameValueCollection query = context.Request.QueryString;
            string json = context.Request.HttpMethod == "GET" ? "" : Encoding.UTF8.GetString(StubServer.ReadBytes(context));
            try
            {
                lock (sync)
                {
                    if (path.StartsWith("/j/"))
                    {
                        Join(context, path.Substring(3));
                        return;
                    }
                    if (!ValidToken(query["access_token"]))
                        throw new ZoomError(401, 124, "Invalid access token.");
                    JObject body = json == "" ? new JObject() : JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    Match item = Regex.Match(path, "^/v2/(users|meetings|report/users)/([^/]+)");
                    string id = item.Groups[2].Value;
                    string route = context.Request.HttpMethod + " " + (item.Success ? "/v2/" + item.Groups[1].Value + "/*" + path.Substring(item.Length) : path);
                    switch (route)
                    {
                        case "POST /v2/users/*/meetings":
                            Reply(context, 201, "meeting", CreateMeeting(FindUser(id), body, StubServer.Site(context)));
                            return;
                        case "GET /v2/users/*/meetings":
                            string host = (string)FindUser(id)["id"];
                            // type=live selects instant meetings (type 1) and any other value
                            // selects scheduled ones (type 2), unlike Zoom, where "live" means
                            // meetings now in progress.
                            int type = query["type"] == "live" ? 1 : 2;
                            List<JObject> listed = Meetings.Values.Select(m => m.Data).Where(m => (string)m["host_id"] == host && (int)m["type"] == type).ToList();
                            Reply(context, 200, "response", List("meetings", listed, query));
                            return;
                        case "GET /v2/meetings/*":
                            Reply(context, 200, "meeting", FindMeeting(id).Data);
                            return;
                        case "PATCH /v2/meetings/*":
                            Meeting meeting = FindMeeting(id);
                            // Only the fields listed in updatable are stored. Other fields that
                            // Zoom accepts, such as agenda, are ignored here without an error.
                            foreach (JProperty field in body.Properties())
                                if (field.Value.Type != JTokenType.Null && updatable.Contains(field.Name))
                                    meeting.Data[field.Name] = field.Value;
                            Reply(context, 204, null, null);
                            return;
                        case "DELETE /v2/meetings/*":
                            FindMeeting(id);
                            Meetings.Remove(id);
                            Reply(context, 204, null, null);
                            return;
                        case "GET /v2/users":
                            Reply(context, 200, "response", List("users", Users, query));
                            return;
                        case "POST /v2/users":
                            Reply(context, 201, "user", CreateUser((JObject)body["user_info"]));
                            return;
                        case "GET /v2/metrics/meetings":
                            Reply(context, 200, "response", List("meetings", Past(query, null).Select(m => MetricsItem(m)).ToList(), query));
                            return;
                        case "GET /v2/report/users/*/meetings":
                            Reply(context, 200, "response", List("meetings", Past(query, FindUser(id)).Select(m => ReportItem(m)).ToList(), query));
                            return;
                    }
                    throw new ZoomError(404, 404, "No such API: " + route);
                }
            }
            catch (ZoomError error)
            {
                Reply(context, error.Status, "error", new JObject { ["code"] = error.Code, ["message"] = error.Message });
            }
        }

        private static void Reply(HttpListenerContext context, int status, string root, JObject reply)
        {
            StubServer.Reply(context, status, "application/xml", reply == null ? "" : JsonConvert.DeserializeXmlNode(reply.ToString(), root).OuterXml);
        }

        private static JObject List(string name, List<JObject> items, NameValueCollection query)
        {
            // Only the first page_size items are returned, and neither page_number nor
            // next_page_token is read, unlike Zoom, which lets a client page through longer lists.
            int pageSize = int.Parse(query["page_size"] ?? "30");
            return new JObject { ["page_size"] = pageSize, ["total_records"] = items.Count, [name] = new JArray(items.Take(pageSize)) };
        }

        private bool ValidToken(string token)
        {
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length != 3)
                    return false;
                byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(apiSecret), Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
                if (Base64Url.EncodeToString(hash) != parts[2])
                    return false;
                JObject payload = JObject.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
                return (string)payload["iss"] == apiKey && (long)payload["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string NewUserId()
        {
            return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)).Replace("_", "").Replace("-", "");
        }

        private JObject FindUser(string user)
        {
            JObject found = user == "me" ? Users[0] : Users.FirstOrDefault(u => (string)u["id"] == user || string.Equals((string)u["email"], user, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new ZoomError(404, 1001, "User does not exist: " + user + ".");
            return found;
        }

        private Meeting FindMeeting(string id)
        {
            Meeting meeting;
            if (!Meetings.TryGetValue(id, out meeting))
                throw new ZoomError(404, 3001, "Meeting does not exist: " + id + ".");
            return meeting;
        }

        private JObject CreateMeeting(JObject host, JObject body, string site)
        {
            long id = nextMeetingId++;
            // Any type other than 1 is stored as a scheduled meeting (type 2), unlike Zoom, which
            // also keeps the recurring types 3 and 8.
            bool instant = (string)body["type"] == "1";
            string now = DateTime.UtcNow.ToString(TimeFormat);
            JObject meeting = new JObject
            {
                ["uuid"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                ["id"] = id,
                ["host_id"] = host["id"],
                ["topic"] = body["topic"],
                ["type"] = instant ? 1 : 2,
                ["start_time"] = instant ? now : body["start_time"],
                ["duration"] = body["duration"],
                ["timezone"] = body["timezone"],
                ["password"] = body["password"],
                ["option_start_type"] = body["option_start_type"],
                ["created_at"] = now,
                ["join_url"] = site + "/j/" + id + "?pwd=" + Uri.EscapeDataString((string)body["password"] ?? ""),
                ["start_url"] = site + "/s/" + id + "?zak=" + NewUserId(),
                ["settings"] = body["settings"] ?? new JObject()
            };
            Meetings[id.ToString()] = new Meeting { Data = meeting };
            return meeting;
        }

        private JObject CreateUser(JObject info)
        {
            string email = (string)info["email"] ?? "";
            if (!Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+$"))
                throw new ZoomError(400, 300, "Invalid email address: " + email);
            if (Users.Any(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase)))
                throw new ZoomError(409, 1005, "User already in the account: " + email);
            int type = (int?)info["type"] ?? 0;
            if (type < 1 || type > 3)
                throw new ZoomError(400, 300, "Invalid user type: " + type);
            JObject user = new JObject { ["id"] = NewUserId(), ["first_name"] = info["first_name"], ["last_name"] = info["last_name"], ["email"] = email, ["type"] = type };
            Users.Add(user);
            return user;
        }

        private static DateTime Start(Meeting meeting)
        {
            return DateTime.Parse((string)meeting.Data["start_time"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private static DateTime End(Meeting meeting)
        {
            return Start(meeting).AddMinutes((int)meeting.Data["duration"]);
        }

        // Meetings that have ended and started on a day from..to, of one host or of the whole account.
        private IEnumerable<Meeting> Past(NameValueCollection query, JObject host)
        {
            DateTime from = DateTime.ParseExact(query["from"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime to = DateTime.ParseExact(query["to"], "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
            // A meeting counts as past once its scheduled start plus duration has gone by, even if
            // nobody joined, unlike Zoom, whose reports list only meetings that actually took
            // place.
            return Meetings.Values.Where(m => Start(m) >= from && Start(m) < to
                && End(m) < DateTime.UtcNow
                && (host == null || (string)m.Data["host_id"] == (string)host["id"]));
        }

        private JObject MetricsItem(Meeting meeting)
        {
            JObject host = FindUser((string)meeting.Data["host_id"]);
            return new JObject
            {
                ["uuid"] = meeting.Data["uuid"],
                ["id"] = meeting.Data["id"],
                ["topic"] = meeting.Data["topic"],
                ["host"] = host["first_name"] + " " + host["last_name"],
                ["email"] = host["email"],
                ["start_time"] = meeting.Data["start_time"],
                ["end_time"] = End(meeting).ToString(TimeFormat),
                ["duration"] = meeting.Data["duration"],
                ["participants"] = meeting.Participants.Count
            };
        }

        private static JObject ReportItem(Meeting meeting)
        {
            return new JObject
            {
                ["uuid"] = meeting.Data["uuid"],
                ["id"] = meeting.Data["id"],
                ["topic"] = meeting.Data["topic"],
                ["start_time"] = meeting.Data["start_time"],
                ["end_time"] = End(meeting).ToString(TimeFormat),
                ["duration"] = meeting.Data["duration"],
                ["participants"] = new JArray(meeting.Participants)
            };
        }

        private void Join(HttpListenerContext context, string id)
        {
            Meeting meeting;
            if (!Meetings.TryGetValue(id, out meeting))
            {
                StubServer.Reply(context, 404, "text/html", "<html><body>This meeting ID is not valid.</body></html>");
                return;
            }
            string name = context.Request.QueryString["name"], email = context.Request.QueryString["email"];
            meeting.Participants.Add(new JObject { ["name"] = name, ["user_email"] = email });
            StubServer.Reply(context, 200, "text/html", "<html><body>" + SecurityElement.Escape(name) + " joined meeting " + id + ": " + SecurityElement.Escape((string)meeting.Data["topic"]) + "</body></html>");
        }
    }
}
