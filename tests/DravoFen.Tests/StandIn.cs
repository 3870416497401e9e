/*
 * xUnit creates one StandIn for each test class that names it as a class fixture, so that class's
 * tests share one server and its in-memory state, and Dispose stops the server afterwards. The
 * fixed Settings are the credentials and data that the tests send and assert against. InCulture
 * lets a test run code under another culture and then restores the previous one.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using DravoFen.Stubs;
using Newtonsoft.Json.Linq;

namespace DravoFen.Tests
{
    // The stand-in server, started in-process on a free port on 127.0.0.1 with the tests' own settings.
    public class StandIn : IDisposable
    {
        public const string PreAuthKey = "0fabf4db4fc9e28984e52b5d08b5f9df";
        public static readonly JObject Settings = JObject.Parse(@"{
            'zimbra': {
                'preAuthKey': '" + PreAuthKey + @"',
                'admins': { 'admin@mail.test': 'adminpass' },
                'accounts': { 'alice@mail.test': 'alicepass', 'bob@mail.test': 'bobpass', 'carol@mail.test': 'carolpass', 'dave@mail.test': 'davepass' }
            },
            'zoom': {
                'apiKey': 'test-key', 'apiSecret': 'test-secret',
                'users': [
                    { 'email': 'owner@zoom.test', 'first_name': 'Olivia', 'last_name': 'Owner', 'type': 2 },
                    { 'email': 'host@zoom.test', 'first_name': 'Hank', 'last_name': 'Host', 'type': 1 }
                ]
            },
            'webex': { 'siteName': 'testsite', 'partnerID': 'p1', 'webExID': 'host', 'password': 'webexpass' }
        }");

        public StubServer Server;
        public string Address;

        public StandIn()
        {
            // Port 0 lets the operating system pick a free port. Its number is read back, and the
            // probe is stopped to release the port before the HttpListener binds it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Server = new StubServer(Address, Settings);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        // Runs the action with the current culture set to the one named, as on a user's machine of that language.
        public static void InCulture(string name, Action action)
        {
            // The old culture is saved so that the finally block restores it even when the action
            // throws, leaving later code on this thread unaffected.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
