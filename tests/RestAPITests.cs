/*
 * Tests RestAPI.preAuthenticateUser and apiCall against a local HttpListener that records each
 * form and header set it receives and answers from the decoded loginName. A background task serves
 * requests for as long as the listener runs. xUnit builds a new instance per test, so each test
 * gets its own port, listener and records, and Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using api;
using util;
using Xunit;

// RestAPI.preAuthenticateUser against a listener on 127.0.0.1 that answers from the request it gets:
// TRUE for loginName alice, FALSE for bob, an unexpected value for carol and no JSON for dave.
public class RestAPITests : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// FreePort returns a port the OS reported as unused at that moment; nothing keeps it reserved
    /// afterwards.
    /// </summary>
    readonly int port = FreePort();
    readonly List<NameValueCollection> forms = new List<NameValueCollection>();
    readonly List<NameValueCollection> headers = new List<NameValueCollection>();

    public RestAPITests()
    {
        listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        listener.Start();
        Task.Run(() => { while (listener.IsListening) Answer(listener.GetContext()); });
    }

    void Answer(HttpListenerContext context)
    {
        // The request body is read as a URL-encoded form.
        NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
        // Requests arrive on the serving task, so the lists are changed under a lock.
        lock (forms) { forms.Add(form); headers.Add(context.Request.Headers); }
        // loginName arrives as Base64 of UTF-8, so the reply depends on exactly what the client
        // encoded.
        string user = Encoding.UTF8.GetString(Convert.FromBase64String(form["loginName"]));
        string body = user == "alice" ? "{\"status\":\"TRUE\"}" : user == "bob" ? "{\"status\":\"FALSE\"}"
            : user == "carol" ? "{\"status\":\"MAYBE\"}" : "<html>down</html>";
        byte[] data = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Per the assertions below, the null leaves ADSSPTrustCookie out of the form, and
    /// "User-Agent;Accept" is forwarded as X-CLIENT-User-Agent and X-CLIENT-Accept headers.
    /// </summary>
    static string PreAuth(int port, string user, bool failopen, out int status, Logger log = null)
    {
        var api = new RestAPI("http", "127.0.0.1", port.ToString(), "");
        var request = new HttpRequest("", "http://localhost/owa/", "");
        return api.preAuthenticateUser(request, user, log ?? new Logger(), failopen, null, "User-Agent;Accept", "1.0", out status);
    }

    public void Dispose() { listener.Close(); }

    [Fact]
    public void PassesOnTheServersAnswerWithTheFormAndHeadersItSends()
    {
        int status;
        Assert.Equal("TRUE", PreAuth(port, "CORP\\alice", false, out status));
        Assert.Equal(200, status);
        Assert.Equal("FALSE", PreAuth(port, "bob@corp.local", false, out status));

        NameValueCollection form = forms[0];
        Assert.Equal("isOWAMFAEnabled", form["operation"]);
        Assert.Equal(CommonUtil.encodeString("alice"), form["loginName"]);
        Assert.Equal(CommonUtil.encodeString("CORP"), form["domain"]);
        Assert.Equal("1.0", form["version"]);
        Assert.Null(form["ADSSPTrustCookie"]);
        Assert.Equal(CommonUtil.encodeString("corp.local"), forms[1]["domain"]);
        foreach (string name in new[] { "X-CLIENT-User-Agent", "X-CLIENT-Accept", "X-CLIENT-REMOTE-ADDRESS" })
            Assert.Contains(name, headers[0].AllKeys, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void AnUnexpectedOrNonJsonAnswerIsTriedThreeTimesThenDenied()
    {
        int status;
        // An answer other than TRUE or FALSE gives status -1, and a non-JSON body gives -2. Each
        // is sent three times before "deny", so the form count rises by 3 per call.
        Assert.Equal("deny", PreAuth(port, "carol", false, out status));
        Assert.Equal(-1, status);
        Assert.Equal(3, forms.Count);
        Assert.Equal("deny", PreAuth(port, "dave", false, out status));
        Assert.Equal(-2, status);
        Assert.Equal(6, forms.Count);
    }

    [Fact]
    public void AClosedPortFailsOpenOnlyWhenBypassIsSet()
    {
        int status;
        int closed = FreePort();
        var log = new Logger();
        // With nothing listening, bypass on gives FALSE after a retry logged as attempt 2, while
        // bypass off gives deny with the connect failure as its status.
        Assert.Equal("FALSE", PreAuth(closed, "alice", true, out status, log));
        Assert.Contains("attempt 2", log.ToString());
        Assert.Equal("deny", PreAuth(closed, "alice", false, out status));
        Assert.Equal((int)WebExceptionStatus.ConnectFailure, status);

        var full = new TcpListener(IPAddress.Loopback, 0);
        // With a zero backlog, one client already connected and nothing accepted, the next request
        // goes unanswered. apiCall, given 1000 as its timeout, must therefore throw a Timeout
        // WebException well within 30 s.
        full.Start(0);
        int fullPort = ((IPEndPoint)full.LocalEndpoint).Port;
        using (new TcpClient("127.0.0.1", fullPort))
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            HttpStatusCode code;
            var e = Assert.Throws<WebException>(() => new RestAPI("http", "127.0.0.1", fullPort.ToString(), "")
                .apiCall<Dictionary<string, object>>("/", new Dictionary<string, string>(), new Dictionary<string, string>(), 1000, out code));
            Assert.Equal(WebExceptionStatus.Timeout, e.Status);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }
        full.Stop();
    }
}
