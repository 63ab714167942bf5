/*
 * Static helpers shared by the modules: Unix-time conversion, base64 and form encoding, log-file
 * location with size-based rotation, and checking of a signed response string. verifyResponse
 * checks a three-part, pipe-separated string against an HMAC-SHA256 signature and decodes a
 * four-field payload. It may set a trust cookie and reports the user or an error code through out
 * parameters. Debug logging and a clock offset are process-wide static settings.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
namespace util 
{
	public class CommonUtil
	{
        public static string getIpAddressFromContext(HttpContext context) {
            // The address of the immediate peer, as reported by IIS.
            return context.Request.UserHostAddress;
        }

        public static bool debugLogging {get { return _debugLogging; } set { _debugLogging = value; }}
        public static DateTime unixTimeToDateTime(long unixTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTime);
        }

        public static long dateTimeToUnixTime(DateTime date)
        {
            // Subtraction ignores the Kind of date, so callers pass UTC values. Fractional seconds
            // are truncated, so 1.9 s after the epoch gives 1.
            return (long) (date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string encodeString(string value)
        {
            // Uses plain UTF-8 rather than the strict _encoding. Null input throws from GetBytes.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        // need custom time now due to clock differences between AM and IIS
        public static DateTime getAdjustedTime()
        {
            // Shifts the current UTC time by the shared offset, in seconds.
            return DateTime.UtcNow.AddSeconds(CommonUtil.timeOffset);
        }

        public static long timeOffset
        {
            get
            {
                // The lock keeps reads and writes of the 64-bit value whole, even in 32-bit
                // processes.
                lock (_timeOffsetLock)
                {
                    return _timeOffset;
                }
            }
            set
            {
                lock (_timeOffsetLock)
                {
                    _timeOffset = value;
                }
            }
        }
        /// <summary>
        /// Checks run in order, and the first failure sets errorMsg and stops. Malformed base64 or
        /// a non-numeric time throws instead of setting errorMsg.
        /// </summary>
        public static void verifyResponse(HttpContext context, string sig_response, string key, long totalSeconds, out string verifiedUser, out string errorMsg, int timeOffset)
        {
            errorMsg = null;
            verifiedUser = null;
            if (sig_response == "FAILURE") {
                errorMsg = "OWA003-MFA Verification failed";
            } else if (sig_response == "SESSIONEXPIRY") {
                errorMsg = "OWA013-Session Expired";
            } else {
                string[] arr = sig_response.Split('|');
                if (arr.Length != 3) {
                    errorMsg = "OWA004-Signed Response format is invalid";
                }
                else {
                    string formatHeading = arr[0];
                    string response = arr[1];
                    string sig = arr[2];
                    if (formatHeading != "ADSSPAUTH") {
                        errorMsg = "OWA005-Signed Response Prefix is invalid";
                    }
                    else {
                        string signatureData = formatHeading + "|" + response;
                        string signature = hmacSign(key, signatureData);
                        // Both values are signed again before comparing. sig must be lower-case
                        // hex to match, since hmacSign emits lower case.
                        if (hmacSign(key, signature) != hmacSign(key, sig)) {
                            errorMsg = "OWA006-Signature in the response is invalid";
                        }
                        else {
                            // The payload is base64 of status|base64 user|unix time|trust spec.
                            string[] responseContents = decode64(response).Split('|');
                            if (responseContents.Length != 4) {
                                errorMsg = "OWA007-Signed Response format is invalid";
                            }
                            else {
                                string status = responseContents[0];
                                string encodedUser = responseContents[1];
                                long time = Convert.ToInt64(responseContents[2]);
                                string trustCookieVal = responseContents[3];
                                if (status != "SUCCESS") {
                                    errorMsg = "OWA008-MFA Verification failed";
                                }
                                else {
                                    if (!String.IsNullOrEmpty(trustCookieVal)) {
                                        // The trust spec is value:seconds:secure:path, so
                                        // abc:3600:true:/ sets the cookie to abc for one hour,
                                        // Secure, path /. Any other field count sets no cookie.
                                        string[] trustCookieSpec = trustCookieVal.Split(':');
                                        if (trustCookieSpec.Length == 4) {
                                            HttpCookie tc = new HttpCookie("adssp-iis-mfa-trust",trustCookieSpec[0]);
                                            tc.Expires = DateTime.UtcNow.AddSeconds(Convert.ToDouble(trustCookieSpec[1]));
                                            tc.Secure = Convert.ToBoolean(trustCookieSpec[2]);
                                            tc.Path = trustCookieSpec[3];
                                            context.Response.SetCookie(tc);
                                        }
                                    }

                                    // The timeOffset used here is the parameter, which hides the
                                    // static property. Only a response older than totalSeconds by
                                    // more than timeOffset is rejected: with totalSeconds 1000 and
                                    // offset 60, time 900 fails while 1100 passes.
                                    long timeDiff = Math.Abs(totalSeconds - time);
                                    if (totalSeconds > time && timeDiff > timeOffset)
                                    {
                                        // Response received by IIS is after the time AM sent
                                        errorMsg = "Server standard time not synced with ADSelfService Plus server";
                                    }
                                    else
                                    {
                                        verifiedUser = decode64(encodedUser);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private static string hmacSign(string skey, string data)
        {
            using (HMACSHA256 signer = new HMACSHA256(_encoding.GetBytes(skey)))
            {
                signer.ComputeHash(_encoding.GetBytes(data));
                // Lower-case hex of the 32-byte digest, which is 64 characters.
                return BitConverter.ToString(signer.Hash).Replace("-", "").ToLower();
            }
        }

        /*
         * Get the first app name that is present in the URI.
         */
        public static string getCurrentAppName(HttpRequest req)
        {
            string retval = null;
            string uri = req.RawUrl;
            // Keys are matched as case-insensitive substrings of the raw URL, and the first key
            // found in enumeration order wins.
            foreach (KeyValuePair<string, string> kvp in appNameMappings)
            {
                if (uri.IndexOf(kvp.Key, StringComparison.CurrentCultureIgnoreCase)>=0)
                {
                    retval = kvp.Value;
                    break;
                }
            }
            return retval;
        }

        private static string encode64(string plaintext)
        {
            return Convert.ToBase64String(_encoding.GetBytes(plaintext));
        }

        private static string decode64(string encoded)
        {
            byte[] decoded = Convert.FromBase64String(encoded);
            return _encoding.GetString(decoded);
        }
        public static void clearAllCookie(HttpContext context){
            // Each request cookie except the trust cookie is expired by adding a same-named
            // response cookie dated yesterday.
            int cookie_length = context.Request.Cookies.Count;
            for (var i=0;i< cookie_length;i++) {
                
                var cookiename = context.Request.Cookies[i].Name;
                if(cookiename == "adssp-iis-mfa-trust"){
                    continue;
                }
                HttpCookie cookie = new HttpCookie(cookiename);
                cookie.Expires = DateTime.Now.AddDays(-1);
                context.Response.Cookies.Add(cookie);
                  
            }
        }

        public static string canonicalizeParams(Dictionary<string, string> parameters){
            List<string> canonicalParams = new List<string>();
            foreach (KeyValuePair<string,string> kvpair in parameters) {
                // UrlEncode turns spaces into + and uses lower-case escapes, so key a b with value
                // x/y becomes a+b=x%2fy.
                string kvpstr = string.Format("{0}={1}", HttpUtility.UrlEncode(kvpair.Key), HttpUtility.UrlEncode(kvpair.Value));
                canonicalParams.Add(kvpstr);
            }
            // Ordinal order does not depend on culture or insertion order, so the same dictionary
            // always yields the same string.
            canonicalParams.Sort(StringComparer.Ordinal); // default sorting orders caseinsensitive numeric symbol case-insensitive alphabet
            return String.Join("&",canonicalParams.ToArray());
        }

        public static string getCurrentLogFilePath() {
            // The folder is not created here; the caller's FileStream needs it to exist.
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            string logFolderPath = programFiles + "\\WelreRel\\ADSelfService Plus IIS MFA Module";
            string logFilePath = Path.Combine(logFolderPath, "log.txt");
            string archiveFolderPath = Path.Combine(logFolderPath, "archives");

            // A new archiver on every call, so each log write first checks the size and may rotate
            // the file. Logging then starts anew at the same path.
            LogArchiveUtil logArchiver = new LogArchiveUtil(archiveFolderPath, MAX_LOG_SIZE_MB);

            if (logArchiver.IsRotationRequired(logFilePath))
                logArchiver.PerformLogRotation(logFilePath);

            return logFilePath;
        }

        // One lock object per variable is preferred to make sure locking headaches don't pile up
        private static object _timeOffsetLock = new object();
        private static long _timeOffset = 0;
        private static bool _debugLogging = false;
        private static Encoding _encoding = new UTF8Encoding(false, true);

        /// <summary>
        /// Equal to LogArchiveUtil's upper clamp, so rotation happens at 250 MB.
        /// </summary>
        private static int MAX_LOG_SIZE_MB=250;
        /// <summary>
        /// Keys are searched for in the raw URL, and values are the names returned.
        /// </summary>
        private static Dictionary<string, string> appNameMappings = new Dictionary<string, string>()
        {
            {"OWA","OWA"},
            {"ECP","ECP"},
            {"RDWEB","RD WEB"}
        };
	}
}
