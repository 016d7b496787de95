/*
 * Starts the PlannerServer stub as a child dotnet process on the SiteUrl port, seeded from
 * seed.json. It waits until that port accepts TCP connections on loopback, then signs in and
 * stores the session in the static TaskApi.WebSetting. Classes in the PlannerServer collection
 * share one instance for the whole collection. The assembly-wide attribute turns off parallel
 * runs, because the static setting and the single server are shared. SignIn, Send and Get let
 * tests open more sessions and read server state directly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlannerAddIn.Consent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlannerAddIn.Tests
{
    [CollectionDefinition("PlannerServer")]
    public class PlannerServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Runs stubs/PlannerServer at the address of the SiteUrl setting
    /// and signs in the way the Signin window does.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        readonly Process _server;

        public string Url { get; } = ConfigurationManager.AppSettings["SiteUrl"];
        public WebSetting WebSetting { get; }

        public ServerFixture()
        {
            // The repository root is taken as five directories above the test output folder; the
            // server dll and seed file paths are built from it.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            var port = new Uri(Url).Port;
            // Refuses to start when the port already answers; otherwise the readiness loop below
            // would succeed against another process.
            if (Answers(port))
            {
                throw new InvalidOperationException("Port " + port + " of the SiteUrl setting is already in use.");
            }

            var output = new StringBuilder();
            _server = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet",
                    $"\"{Path.Combine(root, "stubs/PlannerServer/bin/Debug/net10.0/PlannerServer.dll")}\" --urls {Url.TrimEnd('/')} \"{Path.Combine(root, "tests/PlannerAddIn.Tests/seed.json")}\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }
            };
            // Handlers run on other threads, so both streams go into one buffer under a lock; its
            // text becomes the start-failure message.
            _server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            _server.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            _server.Start();
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            try
            {
                // Polls every 200 ms. It gives up when the process exits, or after the 301st
                // sleep, when waited reaches 60200 and exceeds 60000.
                for (var waited = 0; !Answers(port); waited += 200)
                {
                    if (_server.HasExited || waited > 60000)
                    {
                        // The lock keeps handlers from appending while the message is built.
                        lock (output) throw new InvalidOperationException("PlannerServer did not start: " + output);
                    }
                    Thread.Sleep(200);
                }
                WebSetting = SignIn("anna@example.com");
                TaskApi.WebSetting = WebSetting;
            }
            catch
            {
                // If a constructor throws, xUnit has no instance to dispose, so the process is
                // killed here before rethrowing.
                Dispose();
                throw;
            }
        }

        /// <summary>Signs in at the SiteUrl setting as Signin.btnSignin_Click does.</summary>
        public WebSetting SignIn(string email)
        {
            var siteUrl = ConfigurationManager.AppSettings["SiteUrl"];
            var cookies = new CookieContainer();
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
            {
                var body = new StringContent(JsonConvert.SerializeObject(new { email }), Encoding.UTF8, "application/json");
                // Blocks on the result; a non-success status throws, so a failed sign-in fails the
                // caller.
                var response = client.PostAsync(siteUrl + "api/signin", body).Result.EnsureSuccessStatusCode();
                dynamic answer = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                // The token from the answer is kept in Name, and the cookies the sign-in response
                // set for the site become the session's cookies.
                return new WebSetting
                {
                    UrlPrefix = siteUrl,
                    CookieCollection = cookies.GetCookies(new Uri(siteUrl)),
                    Name = (string)answer.token,
                    Email = (string)answer.email,
                    DisplayName = (string)answer.displayName
                };
            }
        }

        public HttpResponseMessage Send(HttpMethod method, string path, WebSetting session)
        {
            var cookies = new CookieContainer();
            // Each call gets a new container filled from the given session, so any session, even a
            // signed-out one, can be replayed.
            cookies.Add(session.CookieCollection);
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
            {
                var response = client.SendAsync(new HttpRequestMessage(method, Url + path)).Result;
                // Buffering the body before the client is disposed lets the caller read the
                // content afterwards.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        /// <summary>The "value" of a GET answer of the server, read with the signed-in session's cookie.</summary>
        public JToken Get(string path)
        {
            var response = Send(HttpMethod.Get, path, WebSetting).EnsureSuccessStatusCode();
            // The answer must be a JSON object; the result is its value property.
            return JObject.Parse(response.Content.ReadAsStringAsync().Result)["value"];
        }

        public void Dispose()
        {
            // Clears the static session first, so nothing still points at the stopped server.
            TaskApi.WebSetting = null;
            if (!_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit(10000);
            }
            _server.Dispose();
        }

        static bool Answers(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Connects on loopback, not to the host in SiteUrl; a completed connection
                    // means something is listening, and a SocketException means nothing is.
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
