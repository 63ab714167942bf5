/*
 * Runs the module end to end. An xUnit class fixture starts one host process per test class
 * through stubs/start. Each test drives it with Browser objects that keep their own cookies and
 * never follow redirects, so every 302 and its Location can be checked. Tests read only what the
 * host logged for their own requests by taking LogMark before a request and LogSince after it. A
 * second fixture starts the host with an empty SecretKey to check that Init stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// Runs stubs/start, the README's start command, as a child process until the tests are done.
public class Host : IDisposable
{
    /// <summary>
    /// This is the base for every relative URL Browser sends, and the URI that cookies are looked
    /// up under.
    /// </summary>
    public const string Url = "https://localhost:8443";
    public readonly string LogPath;
    readonly Process process;

    public Host() : this(new string[0]) { }

    /// <summary>
    /// Each setting has the form NAME=VALUE and becomes an environment variable of the child, named
    /// by the part before '=' and valued by the part after it.
    /// </summary>
    protected Host(params string[] settings)
    {
        // Walks up from the test binaries' folder one directory at a time until it reaches one
        // that holds stubs/start.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "start"))) root = Path.GetDirectoryName(root);
        var info = new ProcessStartInfo("bash", Path.Combine(root, "stubs", "start")) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string setting in settings) info.EnvironmentVariables[setting.Split('=')[0]] = setting.Split('=')[1];
        process = Process.Start(info);
        var output = new StringBuilder();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Log: ")) output.AppendLine(line);
        if (line == null) throw new Exception("stubs/start ended:\n" + output);
        LogPath = line.Substring("Log: ".Length);
        // Deleting the previous log makes offset 0 the start of this host's lines, which
        // LogSince(0) relies on.
        File.Delete(LogPath);
        // Keeps draining the script's output so the child never blocks on a full pipe.
        Task.Run(() => process.StandardOutput.ReadToEnd());
    }

    /// <summary>
    /// The mark is the current log length in bytes; a log that has not been created yet counts as
    /// 0.
    /// </summary>
    public long LogMark() { return File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0; }

    public string LogSince(long mark)
    {
        // ReadWrite sharing lets the log be read while another process may still be writing it.
        using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            stream.Seek(mark, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    public void Dispose()
    {
        // kill with no signal sends SIGTERM to the bash process; WaitForExit then waits until it
        // is gone.
        Process.Start("kill", process.Id.ToString()).WaitForExit();
        process.WaitForExit();
    }
}

// A browser with its own cookies that follows no redirects.
public class Browser
{
    public readonly CookieContainer Cookies = new CookieContainer();
    readonly HttpClient client;

    /// <summary>
    /// Redirects are not followed, so tests can assert on 302 responses and their Location headers.
    /// </summary>
    public Browser() { client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }); }

    /// <summary>
    /// A leading slash marks a path on the host; other URLs, such as the MFA server's, are used as
    /// given. .Result blocks, so the tests stay synchronous.
    /// </summary>
    public HttpResponseMessage Get(string url) { return client.GetAsync(url.StartsWith("/") ? Host.Url + url : url).Result; }

    /// <summary>
    /// fields alternate name and value and need an even count; for example, Post(url,
    /// "sig_response", x) sends sig_response=x.
    /// </summary>
    public HttpResponseMessage Post(string url, params string[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        for (int i = 0; i < fields.Length; i += 2) form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
        return client.PostAsync(url.StartsWith("/") ? Host.Url + url : url, new FormUrlEncodedContent(form)).Result;
    }

    public Cookie Cookie(string name) { return Cookies.GetCookies(new Uri(Host.Url))[name]; }

    public static Browser SignedIn(string user) { return new Browser().SignIn(user); }

    /// <summary>
    /// Posts the user name as both username and password and requires the 302 that a successful
    /// login gives; it returns this so calls can chain.
    /// </summary>
    public Browser SignIn(string user)
    {
        Assert.Equal(HttpStatusCode.Found, Post("/owa/login.aspx", "username", user, "password", user).StatusCode);
        return this;
    }
}

public class HostTests : IClassFixture<Host>
{
    readonly Host host;

    /// <summary>
    /// xUnit hands in the single Host that all tests of this class share.
    /// </summary>
    public HostTests(Host host) { this.host = host; }

    [Fact]
    public void TheHostLoadsTheModule()
    {
        Assert.Equal(HttpStatusCode.OK, new Browser().Get("/owa/login.aspx").StatusCode);
        Assert.Contains("ADSSP IIS Module::Init completed successfully", host.LogSince(0));
    }

    [Fact]
    public void PreAuthenticationSetsTheMfaCookieOrRedirectsToTheMfaPage()
    {
        // Per the assertions, pre-authentication lets bob through at once with the MFA cookie,
        // while alice is sent to the MFA page holding only the temporary cookie.
        Browser bob = Browser.SignedIn("bob");
        HttpResponseMessage inbox = bob.Get("/owa/default.aspx");
        Assert.Contains("Inbox of bob", inbox.Content.ReadAsStringAsync().Result);
        Assert.NotNull(bob.Cookie("adssp-iis-mfa"));

        Browser alice = Browser.SignedIn("alice");
        HttpResponseMessage redirect = alice.Get("/owa/default.aspx");
        Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
        Assert.Equal("/owa/mfa.axd", redirect.Headers.Location.OriginalString);
        Assert.NotNull(alice.Cookie("adssp-iis-mfa-temp-primaryauthn"));
        Assert.Null(alice.Cookie("adssp-iis-mfa"));
    }

    [Fact]
    public void TheMfaCookieSkipsTheMfaServerUnlessTampered()
    {
        Browser bob = Browser.SignedIn("bob");
        bob.Get("/owa/default.aspx");
        // The request above issued the MFA cookie. The mark makes only the second request's lines
        // count, and that request must pass without asking the server.
        long mark = host.LogMark();
        Assert.Equal(HttpStatusCode.OK, bob.Get("/owa/default.aspx").StatusCode);
        Assert.Contains("Authentication succeeded", host.LogSince(mark));
        Assert.DoesNotContain("Pre Auth response", host.LogSince(mark));

        // The cookie's fields are separated by '|'. Changing the number in the third field without
        // re-signing must fail the signature check and fall back to pre-authentication.
        string[] parts = bob.Cookie("adssp-iis-mfa").Value.Split('|');
        parts[2] = (long.Parse(parts[2]) + 3600).ToString();
        bob.Cookies.Add(new Uri(Host.Url), new Cookie("adssp-iis-mfa", string.Join("|", parts), "/"));
        mark = host.LogMark();
        bob.Get("/owa/default.aspx");
        Assert.Contains("OWA001-Invalid cookie signature", host.LogSince(mark));
        Assert.Contains("Pre Auth response: FALSE", host.LogSince(mark));
    }

    [Fact]
    public void LogoffExpiresTheMfaCookie()
    {
        Browser bob = Browser.SignedIn("bob");
        bob.Get("/owa/default.aspx");
        Assert.NotNull(bob.Cookie("adssp-iis-mfa"));
        long mark = host.LogMark();
        // Logoff must remove the MFA cookie from the browser and be logged as a logoff URI.
        bob.Get("/owa/logoff.aspx");
        Assert.Null(bob.Cookie("adssp-iis-mfa"));
        Assert.Contains("Resource is a logoff URI", host.LogSince(mark));
    }

    [Fact]
    public void RequestsWithoutASignedInUserPassUntouched()
    {
        var browser = new Browser();
        HttpResponseMessage response = browser.Get("/owa/default.aspx");
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        // Without a sign-in, the host itself sends the browser to the login page; the module must
        // neither ask the MFA server nor set any adssp cookie.
        Assert.StartsWith("/owa/login.aspx", response.Headers.Location.OriginalString);
        long mark = host.LogMark();
        Assert.Equal(HttpStatusCode.OK, browser.Get("/owa/login.aspx").StatusCode);
        Assert.Contains("Authentication not required", host.LogSince(mark));
        Assert.DoesNotContain("Pre Auth response", host.LogSince(mark));
        foreach (Cookie cookie in browser.Cookies.GetCookies(new Uri(Host.Url))) Assert.DoesNotContain("adssp", cookie.Name);
    }

    [Fact]
    public void ApprovalAtTheMfaServerSetsTheMfaAndTrustCookiesAndReturnsToDest()
    {
        Browser alice = Browser.SignedIn("alice");
        // The query string is kept so the test can check that the saved dest survives the MFA
        // round trip.
        alice.Get("/owa/default.aspx?folder=inbox");
        Uri mfaServer = alice.Get("/owa/mfa.axd").Headers.Location;
        Assert.StartsWith("https://localhost:9443/owa/WindowsLogonTFA?primaryAuthn=", mfaServer.AbsoluteUri);
        string page = alice.Get(mfaServer.AbsoluteUri).Content.ReadAsStringAsync().Result;
        // Takes the approval answer that the MFA server's page offers as a value attribute
        // starting with ADSSPAUTH.
        string approve = Regex.Match(page, "value=\"(ADSSPAUTH[^\"]+)\"").Groups[1].Value;

        HttpResponseMessage back = alice.Post("/owa/mfa.axd", "sig_response", approve);
        Assert.Equal("/owa/default.aspx?folder=inbox", back.Headers.Location.OriginalString);
        Assert.NotNull(alice.Cookie("adssp-iis-mfa"));
        Assert.NotNull(alice.Cookie("adssp-iis-mfa-trust"));
        Assert.Null(alice.Cookie("adssp-iis-mfa-temp-primaryauthn"));
        Assert.Equal(HttpStatusCode.OK, alice.Get("/owa/default.aspx?folder=inbox").StatusCode);

        // After logoff and a fresh sign-in, the trust cookie is expected to make
        // pre-authentication answer FALSE, so MFA is not asked again.
        alice.Get("/owa/logoff.aspx");
        long mark = host.LogMark();
        Assert.Equal(HttpStatusCode.OK, alice.SignIn("alice").Get("/owa/default.aspx").StatusCode);
        Assert.Contains("Pre Auth response: FALSE", host.LogSince(mark));
    }

    [Fact]
    public void ADeniedAnswerShowsItsCodeAndClearsEveryCookieButTrust()
    {
        Browser alice = Browser.SignedIn("alice");
        alice.Get("/owa/default.aspx");
        // A trust cookie is planted to show that clearing cookies on a denial leaves it in place.
        alice.Cookies.Add(new Uri(Host.Url), new Cookie("adssp-iis-mfa-trust", "unknown", "/"));
        // The literal FAILURE answer maps to OWA003, as RulesTests also checks.
        HttpResponseMessage denied = alice.Post("/owa/mfa.axd", "sig_response", "FAILURE");
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        Assert.Contains("OWA003-MFA Verification failed", denied.Content.ReadAsStringAsync().Result);
        Assert.Null(alice.Cookie("adssp-iis-mfa-temp-primaryauthn"));
        Assert.Null(alice.Cookie(".MONOAUTH"));
        Assert.NotNull(alice.Cookie("adssp-iis-mfa-trust"));
    }

    [Fact]
    public void EachRequestsLinesGoToTheLog()
    {
        // A fresh Guid makes the raw URL unique, so only this request can match even though the
        // whole log is read.
        string query = "?j8=" + Guid.NewGuid();
        new Browser().Get("/owa/login.aspx" + query);
        Assert.Contains("Raw URL: '/owa/login.aspx" + query + "'", host.LogSince(0));

        Browser bob = Browser.SignedIn("bob");
        bob.Get("/owa/default.aspx");
        long mark = host.LogMark();
        bob.Get("/owa/default.aspx");
        Assert.Contains("Authentication succeeded", host.LogSince(mark));
        // Neither the MFA cookie's value nor the login cookie's value may ever be written to the
        // log.
        Assert.DoesNotContain(bob.Cookie("adssp-iis-mfa").Value, host.LogSince(mark));
        Assert.DoesNotContain(bob.Cookie(".MONOAUTH").Value, host.LogSince(mark));
    }
}

/// <summary>
/// Starts the host with SecretKey set to an empty value.
/// </summary>
public class HostWithoutSecretKey : Host { public HostWithoutSecretKey() : base("SecretKey=") { } }

public class MissingSettingTests : IClassFixture<HostWithoutSecretKey>
{
    readonly Host host;

    public MissingSettingTests(HostWithoutSecretKey host) { this.host = host; }

    [Fact]
    public void AMissingRequiredValueStopsInit()
    {
        new Browser().Get("/owa/login.aspx");
        // The two spaces after the colon are part of the logged message.
        Assert.Contains("configuration incomplete or missing:  SecretKey", host.LogSince(0));
    }
}
