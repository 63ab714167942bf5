/*
 * Handles the MFA page in two rounds, both keyed on the signed temporary primary-authentication
 * cookie. If the cookie is valid and no sig_response was posted, it redirects the browser to the
 * MFA server with the cookie's raw value. When the server's answer comes back as a posted
 * sig_response, it verifies it, swaps the temporary cookie for the MFA cookie and redirects to the
 * dest held in the verified cookie content. An error message still set at the end turns the
 * request into a 403 that clears cookies.
 */
using System;
using System.Web;
using util;
using api;

namespace modules
{
/// <summary>
/// The MFA page at MfaRedirectUrl: sends the user to the MFA server with the signed primary
/// authentication record, then checks the server's signed answer and sets the MFA cookie
/// </summary>
public class IDMMfaHandler : IHttpHandler
{
    /// <summary>
    /// Reuse across requests works because ProcessRequest keeps all of its state in locals.
    /// </summary>
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        Logger log = new Logger();
        ServerConfiguration config = new IDMOWAModule().config;
        CookieHandler cookieHandler = new CookieHandler(config.SKeyBytes);

        // This stays the error when the cookie is absent; otherwise tryVerifyCookie overwrites it,
        // so a valid cookie leaves it null.
        string errorMsg = "Primary authentication cookie missing";
        HttpCookie primaryAuthnCookie = context.Request.Cookies[CookieHandler.ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE];
        string primaryAuthn = null;
        if (primaryAuthnCookie != null)
            primaryAuthn = cookieHandler.tryVerifyCookie(CookieHandler.ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE, primaryAuthnCookie.Value, log, out errorMsg);

        string sig_response = context.Request.Form["sig_response"];
        if (primaryAuthn != null && sig_response == null)
        {
            string mfaUrl = String.Format("https://{0}:{1}{2}/owa/WindowsLogonTFA?primaryAuthn={3}", // No I18N
                config.ServerName, config.PortNumber, config.ContextPath, HttpUtility.UrlEncode(primaryAuthnCookie.Value));
            log.appendDebugLine("Sending user to the MFA server: " + mfaUrl);
            // Passing false lets the method run on to the error check and logEvent below instead
            // of ending the response here.
            context.Response.Redirect(mfaUrl, false);
        }
        else if (primaryAuthn != null)
        {
            string verifiedUser;
            CommonUtil.verifyResponse(context, sig_response, config.SecretKey, CommonUtil.dateTimeToUnixTime(CommonUtil.getAdjustedTime()),
                out verifiedUser, out errorMsg, config.TimeOffset);
            if (verifiedUser != null)
            {
                cookieHandler.setCookie(context, verifiedUser);
                HttpCookie expiredCookie = new HttpCookie(CookieHandler.ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE);
                // An expiry in the past tells the browser to drop the temporary cookie now that
                // the MFA cookie replaces it.
                expiredCookie.Expires = DateTime.Now.AddDays(-1);
                context.Response.SetCookie(expiredCookie);

                string dest = HttpUtility.ParseQueryString(primaryAuthn)["dest"];
                log.appendLine(String.Format("MFA succeeded for {0}; redirecting to {1}", verifiedUser, dest));
                context.Response.Redirect(dest, false);
            }
        }

        if (errorMsg != null)
        {
            log.appendLine("MFA failed: " + errorMsg);
            CommonUtil.clearAllCookie(context);
            context.Response.StatusCode = 403;
            context.Response.Write(HttpUtility.HtmlEncode(errorMsg));
        }
        IDMIISModule.logEvent(log);
    }
}
}
