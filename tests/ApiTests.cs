/*
 * Runs `Api.Call` against an `HttpListener` on a free loopback port. Each test first starts
 * `Answer` to serve exactly one request on a background task, then makes the call, then waits for
 * that task before checking what the server saw. The constructor points the per-user config's
 * `server_url` at the listener and sets a licence key; `Dispose` closes the listener and removes
 * both keys again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LorraVel.AI;
using Xunit;

namespace Tests
{
    /// <summary>Api.Call against a listener of the test's own on 127.0.0.1, named in the Operator's config.json.</summary>
    public class ApiTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly int port;
        /// <summary>
        /// These are set on the listener's background task and are only read after `served.Wait()`,
        /// so the assertions see a finished request.
        /// </summary>
        HttpListenerRequest seen;
        string seenBody;

        public ApiTests()
        {
            // Binding a TCP listener to port 0 makes the system choose a free port. It is released
            // at once so `HttpListener` can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            AddInTests.NoKey();
            Directory.CreateDirectory(Path.GetDirectoryName(AddInTests.OperatorConfig));
            // The server URL carries an `/api` path, which `Api.Call` must keep in front of the
            // route: "excel/" arrives as "/api/excel/".
            File.WriteAllText(AddInTests.OperatorConfig, "{\"server_url\":\"http://127.0.0.1:" + port + "/api\"}");
            Settings.Licence = "key-1";
        }

        public void Dispose()
        {
            listener.Close();
            Settings.OwnKey = "";
            AddInTests.NoKey();
        }

        /// <summary>
        /// Must be started before `Api.Call`, because `GetContext` blocks until one request
        /// arrives. It answers with the status and body given, then closes the response.
        /// </summary>
        Task Answer(int status, string json)
        {
            return Task.Run(() =>
            {
                var c = listener.GetContext();
                seen = c.Request;
                using (var r = new StreamReader(c.Request.InputStream)) seenBody = r.ReadToEnd();
                byte[] b = Encoding.UTF8.GetBytes(json);
                c.Response.StatusCode = status;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            });
        }

        [Fact]
        public void ReplyComesBackWithTheKeysSent()
        {
            Settings.OwnKey = "sk-mine";
            var served = Answer(200, "{\"credits_remaining\":3.5,\"owner\":false}");
            var r = Api.Call("excel/", "POST", new Dictionary<string, object> { { "messages", new object[0] } });
            served.Wait();
            // JSON numbers with a fraction come back from the serializer as `decimal`, hence 3.5m.
            Assert.Equal(3.5m, r["credits_remaining"]);
            Assert.Equal("POST", seen.HttpMethod);
            Assert.Equal("/api/excel/", seen.Url.AbsolutePath);
            Assert.Equal("{\"messages\":[]}", seenBody);
            // The licence key was stored as "key-1" but is sent in upper case.
            Assert.Equal("KEY-1", seen.Headers["X-Licence-Key"]);
            Assert.Equal("sk-mine", seen.Headers["X-Own-Key"]);
            Assert.Equal(Api.MachineId(), seen.Headers["X-Machine-Id"]);
            Assert.Equal(new Connect().MachineIdTest(), Api.MachineId());
        }

        [Fact]
        public void RefusalThrowsTheServersError()
        {
            var served = Answer(403, "{\"error\":\"licence key not accepted\"}");
            var e = Assert.Throws<Exception>(() => Api.Call("word/", "GET", null));
            served.Wait();
            Assert.Equal("licence key not accepted", e.Message);
            // When no own key is set, the header is left out entirely rather than sent empty.
            Assert.Null(seen.Headers["X-Own-Key"]);

            // A body that is not JSON cannot supply an error text, so the message falls back to
            // one naming the HTTP status.
            served = Answer(500, "<html>down</html>");
            Assert.StartsWith("The LorraVel server answered 500", Assert.Throws<Exception>(() => Api.Call("word/", "GET", null)).Message);
            served.Wait();
        }
    }
}
