using System;
using System.Web;
using System.Collections.Generic;
using util;
using modules;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace api
{
	public class RestAPI
    {
       private string url_scheme;
       private string host;
       private string portnumber;
       private string user_agent;

        private string contextpath;

        /*
        * Restapi constructor takes host,portnumber and path as arguments
        */
        public RestAPI(string url_scheme,string host, string portnumber, string contextpath) : this(url_scheme,host, portnumber, contextpath, "ADSSPOWA-1.0")
        {
            
        }

        /// <summary>
        /// The four-argument form supplies a fixed default agent string, but preAuthenticateUser
        /// replaces it on each call.
        /// </summary>
        public RestAPI(string url_scheme,string host, string portnumber, string contextpath, string user_agent)
        {
            this.host  = host;
            this.portnumber = portnumber;
            this.url_scheme = url_scheme;
            this.contextpath = contextpath;
            this.user_agent = user_agent;
        }

        public string preAuthenticateUser(HttpRequest req, string username, Logger log, bool failopen, HttpCookie trustCookie, string allowedHeaders, string version, out int status) {

            var parameters = new Dictionary<string, string>();
            // This overwrites the instance field, so apiCall sends the agent of the most recent
            // request handled by this instance.
            user_agent = req.UserAgent;
            string exactUsername = "", exactDomain = "";
            IDMIISModule.parseExactUsernameDomain(username, "", out exactUsername, out exactDomain);
            parameters["operation"] = "isOWAMFAEnabled"; // No I18N

            // Domain and login name are sent as base64 of their UTF-8 bytes.
            parameters["domain"] = CommonUtil.encodeString(exactDomain);
            parameters["loginName"] = CommonUtil.encodeString(exactUsername);
            parameters["version"] = version;
            if (trustCookie != null)
                parameters["ADSSPTrustCookie"] = trustCookie.Value;


            log.appendLine(String.Format("INFO: allowedHeaders ::  {0}", allowedHeaders));

            // allowedHeaders is a semicolon-separated list of header names. Each named request
            // header is copied, as null when absent, and apiCall sends it as X-CLIENT-<name>.
            string[] headerkeywords = allowedHeaders.Split(';');
            Dictionary<string, string> headers = new Dictionary<string, string>();
            for (var i = 0; i < headerkeywords.Length; i++)
            {
                headers[headerkeywords[i]] = req.Headers[headerkeywords[i]];
            }
            // apiCall prefixes this key too, so the client address goes out as
            // X-CLIENT-REMOTE-ADDRESS.
            headers["REMOTE-ADDRESS"] = req.ServerVariables["REMOTE_ADDR"];
            // 10,000 ms per attempt, so three timed-out attempts wait roughly 30 seconds before
            // the fail-open decision.
            int timeout = 10000;

            // Every way out of the loop overwrites this value: a success sets the HTTP code, and
            // each catch sets its own code.
            status = 200;
            for (int j = 0; j < 3; j++)
            {
                try
                {
                    String path = "/owa/RestAPI/WindowsLogonTFA"; // No I18N
                    if (!String.IsNullOrEmpty(contextpath))
                        path = contextpath + path;
                  
                    log.appendLine("User Name : " +username);
                    log.appendLine("Path : " + path);
                    log.appendLine("Version : " + version);

                    //OvercomingtransientHTTPErrors - https://docs.microsoft.com/en-us/azure/architecture/best-practices/transient-faults
                    HttpStatusCode statusCode;
                    var result = apiCall<Dictionary<string, object>>(path, parameters, headers, timeout, out statusCode);
                    // A missing status key throws KeyNotFoundException and a non-string value
                    // throws InvalidCastException. Both reach the general catch and set status -1.
                    string status_string = (string)result["status"];
                    if (String.IsNullOrEmpty(status_string))
                        throw new Exception("result element missing or empty");

                    log.appendLine(String.Format("Pre Auth response: {0}", status_string));
                    // This can be an error code such as 500, because apiCall also parses error
                    // responses.
                    status = (int)statusCode;
                    if (!status_string.Equals("TRUE") && !status_string.Equals("FALSE"))
                        throw new Exception("Unexpected result value: " + status_string);

                    return status_string;

                }
                catch(System.Net.WebException e)
                {
                    // This is a WebExceptionStatus value, such as Timeout, not an HTTP code.
                    status= (int) e.Status;
                    log.appendLine(String.Format("WARNING: Failed to preauth user status - attempt {0}: {1}", j, e));
                }
                catch (System.ArgumentException e)
                {
                    // The JavaScriptSerializer throws ArgumentException on malformed JSON, which
                    // this records as -2.
                    status = -2;
                    log.appendLine(String.Format("WARNING: Failed to preauth user status - invalid server response - attempt {0}: {1}", j, e));                   
                }
                catch (System.Exception e)
                {
                    status= -1;
                    log.appendLine(String.Format("WARNING: Failed to preauth user status - attempt {0}: {1}", j, e));
                }
                            
            }

            string res;
            // FALSE means no second factor is needed, so fail-open lets the user through. The
            // caller treats deny, like TRUE, as a redirect to the second-factor page.
            if (failopen)
            {
                log.appendLine("Timeout or network error on all attempts; FailOpen bypassing");
                res = "FALSE";
            }
            else
            {
                log.appendLine("Timeout or network error on all attempts; not Bypassing MFA");
                res = "deny";
            }

            return res;
            }

        /*
        * Generic Post Method, takes path and parameters as arguments 
        */
        public T apiCall<T>(string path, Dictionary<string, string> parameters, Dictionary<string, string> additionalHeaders, int timeout, out HttpStatusCode statusCode) where T : class
        {
            // Keys and values are URL-encoded and then sorted ordinally, so the same parameters
            // always give the same body.
            string canonParams = CommonUtil.canonicalizeParams(parameters);
            // path is appended straight after the port, so it must start with a slash.
            string uri = string.Format("{0}://{1}:{2}{3}", url_scheme,host, portnumber, path);

            // OR-ing adds TLS 1.0 to 1.2 to the protocols already enabled, rather than replacing
            // them. The setting is process-wide and affects every later connection.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = "POST"; // No I18N
            req.Accept = "application/json"; // No I18N
            req.UserAgent = user_agent;


            foreach(KeyValuePair<string, string> header in additionalHeaders)
            {
                req.Headers["X-CLIENT-" + header.Key] = header.Value; // No I18N
            }

            byte[] data = Encoding.UTF8.GetBytes(canonParams);
            req.ContentType = "application/x-www-form-urlencoded"; // No I18N
            req.ContentLength = data.Length;

            // A timeout of zero or less keeps the HttpWebRequest default.
            if (timeout > 0)
                req.Timeout = timeout;

            using (Stream s = req.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException we)
            {
                // .NET throws an exception on http error codes - need to extract actual response object from it
                response = (HttpWebResponse)we.Response;
                // Timeouts and connection failures carry no response, so they reach
                // preAuthenticateUser's WebException handler.
                if (response == null) // re-throw exception if we're getting here for some other reason
                    throw;
            }

            using (response)
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                statusCode = response.StatusCode;
                string jsonStr = sr.ReadToEnd();
                var serializer = new JavaScriptSerializer(); // No I18N
                // The reply is always parsed as a dictionary and then cast with as, so any
                // incompatible T yields null.
                var result = serializer.Deserialize<Dictionary<string, object>>(jsonStr);
                return result as T;
            }
        }

    }
}
