/*
 * Starts an HttpListener on a free loopback port that answers exactly two requests: GET with 200
 * and a JSON body, any other method with 422 and an error body. Each request is recorded as one
 * line. The client makes one GET and one POST, and the test checks the bodies together with
 * Answered, Succeeded and Status. A second client is then aimed at a port with no listener, where
 * it gets a null result, no status and a non-empty reason.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

// The HTTP client against a loopback HTTP server, and against a port nothing listens on.
public class HttpClientTests
{
    /// <summary>
    /// Binding to port 0 lets the system pick a free port. The probe is stopped before the port is
    /// returned, so the caller can bind it.
    /// </summary>
    private static int freePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void AnswersFailuresAndSilence()
    {
        int port = freePort();
        List<string> seen = new List<string>();
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task server = Task.Run(() =>
            {
                // The loop handles exactly two requests, so the server task ends after the POST,
                // and the Wait further down relies on that.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext c = listener.GetContext();
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    // The record is method, path, content type, Accept header and body, joined
                    // with spaces, so empty fields leave double spaces. The lock is there because
                    // the list is filled on the server task.
                    lock (seen) seen.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + c.Request.ContentType + " " + c.Request.Headers["Accept"] + " " + body);
                    bool ok = c.Request.HttpMethod == "GET";
                    c.Response.StatusCode = ok ? 200 : 422;
                    byte[] answer = Encoding.UTF8.GetBytes(ok ? "{\"serialNumber\":\"nt-1\"}" : "{\"error\":\"passphrase\"}");
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                }
            });
            using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
            {
                // The base address has no trailing slash, and the path that arrives is still
                // "/api/v2/status". The third argument is what the server sees as the Accept
                // header.
                http.Link("http://127.0.0.1:" + port, 5, "application/json");
                Assert.Equal("{\"serialNumber\":\"nt-1\"}", http.getString("api/v2/status", 1));
                Assert.True(http.Answered);
                Assert.True(http.Succeeded);
                Assert.Equal(200, http.Status);
                // A failing status still gives its body.
                Assert.Equal("{\"error\":\"passphrase\"}", http.postString("api/v2/auth/register", "{\"name\":\"a\"}", null, "application/json"));
                Assert.True(http.Answered);
                Assert.False(http.Succeeded);
                Assert.Equal(422, http.Status);
            }
            Assert.True(server.Wait(5000));
            // The GET arrives with no content type and an empty body, which gives the two spaces
            // in its record.
            Assert.Equal(new[] { "GET /api/v2/status  application/json ", "POST /api/v2/auth/register application/json; charset=utf-8 application/json {\"name\":\"a\"}" }, seen);
        }
        using (SOLNOTECHttp http = new SOLNOTECHttp(false, false))
        {
            http.Link("http://127.0.0.1:" + freePort() + "/", 2, "application/json");
            // With no listener, the client returns null, Answered stays false and Status stays 0,
            // unlike the 422 case, which counts as answered.
            Assert.Null(http.getString("api/v2/status", 2));
            Assert.False(http.Answered);
            Assert.False(http.Succeeded);
            Assert.Equal(0, http.Status);
            Assert.NotEqual(String.Empty, http.NoAnswerReason);
        }
    }
}
