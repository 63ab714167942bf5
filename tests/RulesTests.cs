/*
 * Pins the module's pure rules with fixed inputs: how logon names split into user and domain, the
 * canonical form of parameter sets, the signed cookie format with its error texts, and each error
 * code of the MFA server's signed answer. Signed builds answers so that each check can be made to
 * fail one at a time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using api;
using modules;
using util;
using Xunit;

// The module's rules: user names, canonical parameters, signed cookies and the
// MFA server's signed answer.
public class RulesTests
{
    /// <summary>
    /// The cases show that the earlier of '\' and '@' splits the logon name and no separator gives
    /// an empty domain. A non-empty given domain replaces the parsed one, while null or empty does
    /// not.
    /// </summary>
    [Theory]
    [InlineData("CORP\\alice", null, "alice", "CORP")]
    [InlineData("alice@corp.local", "", "alice", "corp.local")]
    [InlineData("CORP\\alice@corp.local", "", "alice@corp.local", "CORP")]
    [InlineData("alice@corp.local\\x", "", "alice", "corp.local\\x")]
    [InlineData("alice", "", "alice", "")]
    [InlineData("CORP\\alice", "GIVEN", "alice", "GIVEN")]
    public void ParseExactUsernameDomain(string logon, string domain, string user, string exactDomain)
    {
        string u, d;
        IDMIISModule.parseExactUsernameDomain(logon, domain, out u, out d);
        Assert.Equal(user, u);
        Assert.Equal(exactDomain, d);
    }

    [Fact]
    public void CanonicalizeParamsSortsOrdinallyAndUrlEncodes()
    {
        var parameters = new Dictionary<string, string> { ["b"] = "x y", ["a"] = "1=/", ["B"] = "é" };
        // Ordinal order puts B before a before b. Values are URL-encoded from UTF-8 with
        // lower-case hex and '+' for a space, so é becomes %c3%a9.
        Assert.Equal("B=%c3%a9&a=1%3d%2f&b=x+y", CommonUtil.canonicalizeParams(parameters));
    }

    [Fact]
    public void SignedCookieValues()
    {
        var handler = new CookieHandler(Encoding.UTF8.GetBytes("secret"));
        var log = new Logger();
        string error;
        string good = handler.formatCookieValue("adssp-iis-mfa", "alice", DateTime.UtcNow.AddHours(1));
        Assert.Equal("alice", handler.tryVerifyCookie("adssp-iis-mfa", good, log, out error));
        Assert.Null(error);

        // A cookie value has four '|' fields with the encoded user second. Swapping in bob keeps
        // the old signature, which must then no longer match.
        string[] parts = good.Split('|');
        string tampered = string.Join("|", parts[0], CommonUtil.encodeString("bob"), parts[2], parts[3]);
        Assert.Null(handler.tryVerifyCookie("adssp-iis-mfa", tampered, log, out error));
        Assert.Equal("OWA001-Invalid cookie signature", error);

        string expired = handler.formatCookieValue("adssp-iis-mfa", "alice", DateTime.UtcNow.AddMinutes(-1));
        Assert.Null(handler.tryVerifyCookie("adssp-iis-mfa", expired, log, out error));
        Assert.Equal("OWA002-Expired cookie", error);

        // A fifth field makes the value malformed; verifyCookie, unlike tryVerifyCookie, throws
        // instead of returning null.
        Assert.Null(handler.tryVerifyCookie("adssp-iis-mfa", good + "|x", log, out error));
        Assert.Equal("Incorrectly formatted cookie", error);
        Assert.Throws<Exception>(() => handler.verifyCookie("adssp-iis-mfa", "a|b", log));
    }

    static string Signed(string content, string key = "secret", string prefix = "ADSSPAUTH")
    {
        // Builds prefix|encoded content|lower-case hex HMAC-SHA256 of the first two fields, keyed
        // with the UTF-8 bytes of key.
        string response = prefix + "|" + CommonUtil.encodeString(content);
        byte[] hash = new HMACSHA256(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(response));
        return response + "|" + BitConverter.ToString(hash).Replace("-", "").ToLower();
    }

    static string Verify(string sigResponse, long now, out string user)
    {
        string error;
        // Verifies with key "secret", a 300-second allowed time offset and no HTTP context.
        CommonUtil.verifyResponse(null, sigResponse, "secret", now, out user, out error, 300);
        return error;
    }

    [Fact]
    public void VerifyResponseErrorCodesAndSuccess()
    {
        long now = CommonUtil.dateTimeToUnixTime(DateTime.UtcNow);
        string alice = CommonUtil.encodeString("alice");
        string user;
        Assert.StartsWith("OWA003-", Verify("FAILURE", now, out user));
        Assert.StartsWith("OWA013-", Verify("SESSIONEXPIRY", now, out user));
        Assert.StartsWith("OWA004-", Verify("ADSSPAUTH|x", now, out user));
        Assert.StartsWith("OWA005-", Verify(Signed("SUCCESS|" + alice + "|" + now + "|", prefix: "OTHER"), now, out user));
        Assert.StartsWith("OWA006-", Verify(Signed("SUCCESS|" + alice + "|" + now + "|", key: "other"), now, out user));
        // The content needs four fields, SUCCESS|user|time|, with an empty last one; dropping the
        // trailing '|' gives OWA007.
        Assert.StartsWith("OWA007-", Verify(Signed("SUCCESS|" + alice + "|" + now), now, out user));
        Assert.StartsWith("OWA008-", Verify(Signed("FAILURE|" + alice + "|" + now + "|"), now, out user));
        // With an offset of 300 the bound is inclusive: a time 301 s old fails, and one 300 s old
        // passes and yields the user.
        Assert.StartsWith("Server standard time not synced", Verify(Signed("SUCCESS|" + alice + "|" + (now - 301) + "|"), now, out user));
        Assert.Null(user);

        Assert.Null(Verify(Signed("SUCCESS|" + alice + "|" + (now - 300) + "|"), now, out user));
        Assert.Equal("alice", user);
    }
}
