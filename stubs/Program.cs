// Stand-in server for the three services DravoFen talks to: a Zimbra mail server, the Zoom REST API v2 and a
// WebEx XML API service. It is not any of them: one HttpListener, state kept in memory, for the tests and the example.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace DravoFen.Stubs
{
    public class StubServer
    {
        private HttpListener listener = new HttpListener();
        public ZimbraStub Zimbra;
        public ZoomStub Zoom;
        public WebExStub WebEx;

        public StubServer(string address, JObject settings)
        {
            if (!address.EndsWith("/")) { address += "/"; }
            listener.Prefixes.Add(address);
            Zimbra = new ZimbraStub((JObject)settings["zimbra"]);
            Zoom = new ZoomStub((JObject)settings["zoom"]);
            WebEx = new WebExStub((JObject)settings["webex"]);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) { }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (context.Request.HttpMethod == "HEAD")
                    Reply(context, 200, "text/plain", "");
                else if (path.StartsWith("/service/"))
                    Zimbra.Handle(context);
                else if (path.StartsWith("/v2/") || path.StartsWith("/j/"))
                    Zoom.Handle(context);
                else if (path == "/WBXService/XMLService")
                    WebEx.Handle(context);
                else
                    Reply(context, 404, "text/plain", "Not found: " + path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Reply(context, 500, "text/plain", e.Message);
            }
        }

        public static byte[] ReadBytes(HttpListenerContext context)
        {
            MemoryStream body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            return body.ToArray();
        }

        // Reads the request as XML with namespaces turned off, so elements are found by the names the library writes.
        public static XmlDocument ReadXml(HttpListenerContext context)
        {
            XmlTextReader reader = new XmlTextReader(new MemoryStream(ReadBytes(context)));
            reader.Namespaces = false;
            reader.DtdProcessing = DtdProcessing.Prohibit;
            XmlDocument document = new XmlDocument();
            document.Load(reader);
            return document;
        }

        public static string Text(XmlNode node, string path)
        {
            XmlNode found = node == null ? null : node.SelectSingleNode(path);
            return found == null ? null : found.InnerText;
        }

        public static string Site(HttpListenerContext context)
        {
            return context.Request.Url.GetLeftPart(UriPartial.Authority);
        }

        public static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType + "; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://localhost:8089/";
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubs.json")));
            StubServer server = new StubServer(address, settings);
            server.Start();
            Console.WriteLine("Stand-ins for Zimbra, the Zoom API and WebEx on " + address + " (Ctrl+C stops them)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
