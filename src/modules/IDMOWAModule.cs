/*
 * HTTP module that runs after IIS authorization on each request and enforces a second
 * authentication factor. A logoff URL clears the signed session cookie. For an authenticated user,
 * a valid signed cookie lets the request through. Otherwise the remote service is asked whether a
 * second factor is needed. The request then either gets a fresh cookie or is redirected to the
 * configured page, with a short-lived signed cookie recording the original request. Configuration
 * is loaded lazily from a registry key and cached per instance.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Collections.Generic;
using System.Net.Http;
using util;
using api;

namespace modules
{
/// <summary>
/// This module will protect content in your application.
/// Please reference the readme.htm for more help
/// </summary>
public class IDMOWAModule : IDMIISModule
{
    #region static fields & methods
    #endregion

    #region constructors
    public override bool shouldRequestedResourceLogOff(HttpContext context, Logger log)
    {
        // Lower-cased so any casing matches. Contains also matches these names anywhere in the
        // path, including inside longer segments.
        string path = context.Request.Url.AbsolutePath.ToLower();
        if (path.Contains("logoff.aspx") || path.Contains("logoff.owa"))
            return true;
        else if (path.Contains("auth.owa") && new HttpMethod(context.Request.HttpMethod).Equals(HttpMethod.Post))
            return true;
        else
            return false;
    }
    #endregion

    #region abstract members & their implementations
    public override string settingsKeyPath
    {
        get
        {
            // Read from the local machine hive, both by ServerConfiguration and by initializeOnce
            // for server name, port and context path.
            return @"SOFTWARE\EVDEZA Corp\ADSelfService Plus IIS MFA Module";
        }
    }
    /// <summary>
    /// Called from Init for each HttpApplication instance, and each instance registers its own
    /// handler.
    /// </summary>
    public override void initializeApplicationEventHandlers(HttpApplication application)
    {
        // Tell the application to call Application_PostAuthorizeRequest
        // after authorization is done on the current request
        application.PostAuthorizeRequest += new EventHandler(this.applicationPostAuthorizeRequest);
    }
    public override ServerConfiguration config
    {
        get
        {
            // lock this instance during normal execution to keep config from being null during initializeOnce()
            lock (this)
                if (this._config == null )
                     this._config = new ServerConfiguration(settingsKeyPath);
            return this._config;
        }
    }
    #endregion

    #region IDMOWAModule members

    /// <summary>
    /// Application_PostAuthorizeRequest method
    /// In this method we do the needed actions prior to the execution of the current request
    /// </summary>
    /// <param name="source">Object where this sink is attached.</param>
    /// <param name="args">Extended parameters from the IIS.</param>
    public void applicationPostAuthorizeRequest(Object source, EventArgs args)
    {
        // source is the HttpApplication, so the current context is taken from HttpContext.Current
        // instead.
        HttpContext context = HttpContext.Current;
        Logger log = new Logger();


        try
        {
            // Keeps credentials and cookie values out of the debug log.
            string[] omitHeaders = {"Authorization", "Cookie"};
        
            logContext(context, log, omitHeaders);
            
            if(shouldRequestedResourceLogOff(context, log)) {
                log.appendDebugLine("Resource is a logoff URI");
                onLogoffAction(context, log);
            } else {
                // Null means the user is not authenticated, and then no second-factor check is
                // made. Anonymous authentication throws and is rethrown below.
                string validUsernameFound = getUsernameIfAuthenticationRequired(context, log);
                
                if (validUsernameFound != null) {
                    log.appendDebugLine(String.Format(
                        "ADSSP IIS Module::Application_PostAuthorizeRequest: '{0}';\n",
                        context.Request.Url));
                    log.appendDebugLine("Username being sent to Mfa");

                    // A valid, unexpired cookie for this exact username skips the remote call.
                    if (isMfaAuthenticatedRequest(context, validUsernameFound, log))
                        log.appendDebugLine("Authentication succeeded");
                    else mfaAuthenticateRequest(context, validUsernameFound, log);
        
                }
                else
                {
                    log.appendDebugLine("Authentication not required");
                }
            }
            IDMIISModule.logEvent(log);
        }
        catch(System.Threading.ThreadAbortException e){
            log.appendLine(String.Format("Caught exception while processing request: {0}",e));
            logEvent(log);
            throw; 
        }      
        catch (Exception e)
        {
            log.appendLine(String.Format("Caught exception while processing request: {0}", e));
            logEvent(log);
            throw;
        }
            
        }
        
    protected virtual bool isMfaAuthenticatedRequest(HttpContext context, string username, Logger log)
    {
        return _cookieHandler.verifyRequest(context, username, log);
    }

    protected virtual bool mfaAuthenticateRequest(HttpContext context, string username, Logger log)
    {
        // If present, this cookie's value is forwarded to the service as ADSSPTrustCookie.
        HttpCookie cookie = context.Request.Cookies["adssp-iis-mfa-trust"];
        // Only logged. It is null when the URL contains none of the mapped names.
        string appname = CommonUtil.getCurrentAppName(context.Request);
        log.appendLine("App Name : "+appname);
        int responseCode;
        // Fail-open applies only when the configured value is exactly the lower-case string true.
        string res = _client.preAuthenticateUser(context.Request, username, log, this.config.BypassMFAOnConnectionError == "true", cookie, this.config.AllowedHeaders, this.config.Version, out responseCode);
        // FALSE, whether from the service or from fail-open, issues the eight-hour signed cookie,
        // so later requests pass isMfaAuthenticatedRequest without a remote call. TRUE and deny
        // both fall through to the redirect.
        if (res == "FALSE") {
            log.appendLine("User bypassing secondary authentication");
            _cookieHandler.setCookie(context, username);
            return true;
        }
        HttpCookie primaryAuthenticationCookie = context.Request.Cookies[CookieHandler.ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE];    
        // An existing cookie is kept as is, so its stored destination and time are not refreshed
        // on later redirects.
        if(primaryAuthenticationCookie == null){
            log.appendLine("Going to create Primary Authentication Cookie");   
            setPrimaryAuthnCookie(context, username, responseCode);
        }
        string logonUri = "/" + this.config.MfaRedirectUrl;
        log.appendLine("Authentication failed; redirecting to " + logonUri);
        // There is no redirect when the request is already for the second-factor page, which would
        // otherwise loop. The request then proceeds, and the method still returns false.
        if(!context.Request.Url.AbsolutePath.Equals(logonUri,StringComparison.CurrentCultureIgnoreCase))
        {
            // Passing false avoids aborting the thread. CompleteRequest then skips the remaining
            // pipeline stages and the handler.
            context.Response.Redirect(logonUri, false);
            context.ApplicationInstance.CompleteRequest();
        }
        return false;
    }
    protected virtual void setPrimaryAuthnCookie(HttpContext context, string username, int statuscode)
    {
        if (String.IsNullOrEmpty(username))
            throw new Exception("No user");
        

        long epoch = CommonUtil.dateTimeToUnixTime(DateTime.UtcNow);


        // For example, user1 at /owa/ with status 200 canonicalizes to
        // dest=%2fowa%2f&requestedTime=…&status=200&username=user1.
        var authparams = new Dictionary<string,string>{
            ["username"] = username,
            ["requestedTime"] = Convert.ToString(epoch),
            ["dest"] = context.Request.RawUrl,
            ["status"] = Convert.ToString(statuscode)
        };

        string canonicalData = CommonUtil.canonicalizeParams(authparams);

        // Valid for five minutes. formatCookieValue base64-encodes the whole canonical string as
        // its user field and signs it like the session cookie.
        string formattedCookieValue = _cookieHandler.formatCookieValue(CookieHandler.ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE, canonicalData, DateTime.UtcNow.AddMinutes(5));

        HttpCookie primaryAuthncookie = new HttpCookie(CookieHandler.ADSSP_IIS_MFA_TEMP_PRIMARY_AUTHN_COOKIE, formattedCookieValue);
        primaryAuthncookie.HttpOnly = true;
        primaryAuthncookie.Secure = true; //cookie should only be sent over https if it is https.

        context.Response.SetCookie(primaryAuthncookie);

    }
    #endregion /IDMOWAModule members
}
}
