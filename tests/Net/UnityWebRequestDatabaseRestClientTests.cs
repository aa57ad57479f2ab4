using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using Xunit;

namespace Tests.Net
{
    /// <summary>The database REST client's requests go out through UnityWebRequest to a real listener on loopback.</summary>
    public class UnityWebRequestDatabaseRestClientTests
    {
        private sealed class Received
        {
            public string Method, Path, Query, Override, ContentType, Body;
        }

        /// <summary>
        /// Port 0 lets the OS choose a free port. The probe is stopped so the HttpListener can bind
        /// to it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Answers each request with the next (status, body) and records what arrived.</summary>
        private static async Task Serve(HttpListener listener, List<Received> log, Queue<(int, string)> answers)
        {
            // Serves exactly as many requests as there are queued answers, then returns. Awaiting
            // the task therefore means every answer went out.
            while (answers.Count > 0)
            {
                HttpListenerContext ctx = await listener.GetContextAsync();
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                // Locked because the log is shared between the serving task and the test.
                lock (log)
                    log.Add(new Received
                    {
                        Method = ctx.Request.HttpMethod,
                        Path = ctx.Request.Url.AbsolutePath,
                        Query = ctx.Request.Url.Query,
                        Override = ctx.Request.Headers["X-HTTP-Method-Override"],
                        ContentType = ctx.Request.ContentType,
                        Body = body
                    });
                (int status, string reply) = answers.Dequeue();
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                // The length is set before writing, so the client gets a fully delimited JSON
                // reply.
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        [Fact]
        public async Task PatchGetAndRefusalTravelOverHttp()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                var log = new List<Received>();
                // Answers in the same order as the three client calls below: PATCH, GET, refused
                // GET.
                var answers = new Queue<(int, string)>(new[]
                {
                    (200, "{\"name\":\"Ada\"}"),
                    (200, "{\"name\":\"Ada\",\"score\":3}"),
                    (401, "{\"error\":\"Permission denied\"}")
                });
                Task server = Serve(listener, log, answers);

                FirebaseRestConfig config = FirebaseRestConfig.Parse(
                    "{\"project_info\":{\"project_id\":\"demo\",\"firebase_url\":\"http://127.0.0.1:" + port + "\"}}");
                // The token holds a space, to show it is URL-encoded into the query as "tok%20en".
                var client = new UnityWebRequestDatabaseRestClient(config, () => Task.FromResult("tok en"));

                await client.PatchAsync("rooms/ABCD/players/p1", new Dictionary<string, object> { ["name"] = "Ada" });
                object room = await client.GetAsync("rooms/ABCD/players/p1");
                // A 401 reply must surface as this exception, carrying the status and the body's
                // error text.
                var refused = await Assert.ThrowsAsync<FirebaseDatabaseRestException>(() => client.GetAsync("secret"));
                // Awaited before asserting, so all three requests are in the log.
                await server;

                Assert.Equal(3, log.Count);
                // PATCH rides as POST with the override header and a JSON body; the token is the auth query.
                Assert.Equal("POST", log[0].Method);
                // The client appends ".json" to the database path.
                Assert.Equal("/rooms/ABCD/players/p1.json", log[0].Path);
                Assert.Equal("?auth=tok%20en", log[0].Query);
                Assert.Equal("PATCH", log[0].Override);
                Assert.StartsWith("application/json", log[0].ContentType);
                Assert.Equal("{\"name\":\"Ada\"}", log[0].Body);
                Assert.Equal("GET", log[1].Method);
                // A GET carries no body.
                Assert.Equal("", log[1].Body);

                var fields = Assert.IsAssignableFrom<IDictionary<string, object>>(room);
                Assert.Equal("Ada", fields["name"]);
                // The number may come back as any integral type, so it is compared as a long.
                Assert.Equal(3L, Convert.ToInt64(fields["score"]));

                Assert.Equal(401, refused.StatusCode);
                Assert.Contains("Permission denied", refused.Message);
            }
            finally
            {
                // In finally so the port is freed even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
