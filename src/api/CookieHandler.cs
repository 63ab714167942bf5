/*
 * Issues and checks signed cookies that bind a username to an expiry time. formatCookieValue
 * builds name|base64(user)|unixExpiry and appends a base64 HMAC-SHA256 of that text, keyed by the
 * constructor's key. verifyRequest reads the cookie back, and tryVerifyCookie turns verifyCookie's
 * exceptions into a null result. The recovered username must then equal the expected one.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using util;

namespace api
{
    public class CookieHandler
    {
        public static TimeSpan getDefaultCookieLifetime()
        {
            return new TimeSpan(8, 0, 0);
        }

        public const string ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE = "adssp-iis-mfa-temp-primaryauthn";
        /// <summary>
        /// The second argument makes decoding throw on invalid UTF-8 bytes instead of substituting
        /// characters, and no byte order mark is emitted.
        /// </summary>
        protected static Encoding _encoding = new UTF8Encoding(false, true);

        public CookieHandler(byte[] key)
        {
            _key = key;
            _cookieName = "adssp-iis-mfa";
            _cookieLifetime = getDefaultCookieLifetime();
        }

        protected byte[] _key;
        protected string _cookieName;
        protected TimeSpan _cookieLifetime;
        protected bool _httpOnly = true;

        public void setCookie(HttpContext context, string username)
        {
            HttpCookie cookie = createCookie(username);
            context.Response.SetCookie(cookie);
        }

        public HttpCookie createCookie(string username)
        {
            if (String.IsNullOrEmpty(username))
                throw new Exception("No user");

            // Eight hours ahead, so a cookie made at 09:00 UTC expires at 17:00 UTC. This expiry
            // lives only in the signed value. The HttpCookie gets no Expires, so the browser
            // treats it as a session cookie.
            DateTime expires = DateTime.UtcNow + _cookieLifetime;

            HttpCookie cookie = new HttpCookie(_cookieName, formatCookieValue(_cookieName, username, expires));

            cookie.HttpOnly = _httpOnly;
            cookie.Secure = true; //cookie should only be sent over https if it is https.

            return cookie;
        }

        public void clearCookie(HttpContext context) {
            // Setting a past expiry makes the browser drop the cookie. Indexing Response.Cookies
            // by name adds an entry if none exists.
            context.Response.Cookies[_cookieName].Expires = DateTime.Now.AddDays(-1);
        }

        public bool verifyRequest(HttpContext context, string username, Logger log)
        {
            if (String.IsNullOrEmpty(username))
                throw new Exception("No user");

            HttpCookie cookie = context.Request.Cookies[_cookieName];
            if (cookie == null)
            {
                log.appendDebugLine("No cookies found");
                return false;
            }

            string cookieValue = cookie.Value;
            if (String.IsNullOrEmpty(cookieValue))
            {
                log.appendLine("Cookie is not valid");
                return false;
            }

            string errormsg;
            // errormsg is not used further; tryVerifyCookie has already logged the reason.
            string verifiedUsername = tryVerifyCookie(_cookieName, cookieValue, log, out errormsg);
            if (verifiedUsername == null) {
                return false;
            } else if (verifiedUsername == username) {
                return true;
            }
            log.appendLine("Cookie is not valid");
            return false;
        }

        public string formatCookieValue(string cookieName, string value, DateTime expires)
        {
            // The pipe separates fields, so a pipe in the name would shift the parts verifyCookie
            // splits on. The username is base64-encoded for the same reason.
            if (cookieName.Contains("|"))
                throw new FormatException("invalid cookieName");

            string encodedUsername = Convert.ToBase64String(_encoding.GetBytes(value));

            long time = CommonUtil.dateTimeToUnixTime(expires);
            // For example, user alice with expiry 1000 gives name|YWxpY2U=|1000 before the
            // signature is appended.
            string cookieValues = String.Format("{0}|{1}|{2}", cookieName, encodedUsername, time);

            byte[] hash = computeHash(_encoding.GetBytes(cookieValues));

            return string.Format("{0}|{1}", cookieValues, Convert.ToBase64String(hash));
        }

        public string verifyCookie(string cookieName, string cookie, Logger log)
        {
            // A well-formed value splits into exactly four parts: name, base64 user, expiry and
            // base64 signature. Base64 never contains a pipe, so the count is stable.
            string[] parts = cookie.Split('|');
            if (parts.Length != 4)
                throw new Exception("Incorrectly formatted cookie");

            // The name comes from the argument, not parts[0], so a value signed for one cookie
            // name fails under another.
            string cookieValues = String.Format("{0}|{1}|{2}", cookieName, parts[1], parts[2]);

            byte[] expectedHash = computeHash(_encoding.GetBytes(cookieValues));
            // A signature that is not valid base64 throws FormatException here, which
            // tryVerifyCookie turns into null.
            byte[] actualHash = Convert.FromBase64String(parts[3]);

            if (!hmacCompare(expectedHash, actualHash))
            {
                log.appendDebugLine(string.Format("HMAC mismatch, Actual: {0}",
                    parts[3]));
                throw new Exception("OWA001-Invalid cookie signature");
            }

            byte[] decodedBytes = Convert.FromBase64String(parts[1]);
            string username = _encoding.GetString(decodedBytes);

            long expiresUnixTime = long.Parse(parts[2]);
            // The expiry is read only after the signature check, so it cannot have been altered.
            if (expiresUnixTime < CommonUtil.dateTimeToUnixTime(DateTime.UtcNow))
                throw new Exception("OWA002-Expired cookie");

            log.appendDebugLine(string.Format("Cookie valid until {0}",
                CommonUtil.unixTimeToDateTime(expiresUnixTime)));

            return username;
        }

        public string tryVerifyCookie(string cookieName, string cookie, Logger log, out string errorcode)
        {
            try
            {
                // An out parameter must be set on every path. The catch block assigns it again
                // with the message.
                errorcode = null;
                return verifyCookie(cookieName, cookie, log);
            }
            catch(Exception e) {
                log.appendLine(String.Format("Cookie is invalid: {0}",e));

                errorcode = e.Message;
                return null;
            }
        }

        protected bool hmacCompare(byte[] expectedHash, byte[] actualHash)
        {
            // Different lengths are rejected at once. Otherwise both values are hashed again with
            // the same key, and the 32-byte digests are compared byte by byte.
            if (expectedHash.Length != actualHash.Length) {
                return false;
            }
            byte[] expHash = computeHash(expectedHash);
            byte[] actHash = computeHash(actualHash);
            for(int i = 0; i < expHash.Length; i++) {
                if(expHash[i] != actHash[i])
                    return false;
            }
            return true;
        }

        protected byte[] computeHash(byte[] input)
        {
            using (HMACSHA256 hasher = new HMACSHA256(_key))
                return hasher.ComputeHash(input);
        }
    }
}
