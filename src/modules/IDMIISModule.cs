using System;
using System.Web;
using System.Web.SessionState;
using util;
using api;

namespace modules
{
/// <summary>
/// This module will protect content in your application.
/// Please reference the readme.htm for more help
/// </summary>
public abstract class IDMIISModule : IHttpModule
{
    #region static fields & methods
    /// <summary>
    /// Static, so shared by every module instance in the app domain, while Init runs once per
    /// HttpApplication instance.
    /// </summary>
    private static bool _initialized = false;
    private static readonly Object _initializationLock = new Object();
    protected static CookieHandler _cookieHandler;
    #endregion

    #region constructors
    /// <summary>
    /// Default constructor
    /// 
    /// A constructor is provided for unit testing -- use Init(HttpApplication) for normal usage
    /// </summary>
    protected IDMIISModule(){}
    #endregion

    #region abstract members & their implementations
    public abstract void initializeApplicationEventHandlers(HttpApplication application);
    public abstract string settingsKeyPath { get; }
    public abstract ServerConfiguration config { get; }
    protected ServerConfiguration _config;
    #endregion

    public abstract bool shouldRequestedResourceLogOff(HttpContext context, Logger log);
    /// <summary>
    /// Called by the WebServer with an HttpApplication instance, with which this
    /// module registers its application event handlers.
    /// </summary>
    /// <param name="application">The running application</param>
    public virtual void Init(HttpApplication application)
    {
        Logger log = new Logger();

        log.appendDebugLine(String.Format("ADSSP IIS Module::Init called for server {0}",application.Server.MachineName));

        try
        {
            // Perform one-time module initialization
            if(!_initialized)
            {
                // The outer test skips the lock once set; the inner test stops a thread that
                // waited on the lock from initializing a second time.
                lock (_initializationLock)
                {
                  log.appendDebugLine("Performing one-time module initialization");

                  if (!_initialized)
                  {
                     Logger warnings = new Logger();
                     // If this throws, _initialized stays false and the next Init tries again.
                     initializeOnce(application, warnings);
                     string warningsstr = warnings.ToString();

                     if (warningsstr.Length > 0)
                     {
                        log.appendLine("One-time module initialization completed with warnings:");
                        log.append(warningsstr);
                     }
                     else
                        log.appendDebugLine("One-time module initialization succeeded");

                     // Set only after initializeOnce returns, so _cookieHandler and _client are
                     // assigned before the flag flips.
                     _initialized = true;
                  }
                }
            }

            // Wire-up event handlers with the application
            initializeApplicationEventHandlers(application);

            log.appendDebugLine("ADSSP IIS Module::Init completed successfully");
            logEvent(log);
        } catch(Exception e)
        {
            log.appendLine(String.Format("Caught exception while initializing {0}:  {1}{2}", 
                e.GetType().Name, e.Message, e.StackTrace));
            logEvent(log);
            // Rethrown after logging so the failure reaches IIS.
            throw;
        }
    }

    /// <summary>
    /// Sets up configuration values and instances that are expensive to regenerate.  If there are any
    /// problems with the configuration, they can be reported in warnings.  If the module can be
    /// initialized despite the problems, the method should return, possibly leaving the module in
    /// a partially-initialized state.  If the module cannot be initialized, the method should throw
    /// an exception with details.  This method is only called once (until the application domain is
    /// shut down) and only one thread will execute this method at a time.
    /// </summary>
    /// <param name="application">The active application</param>
    /// <param name="warnings">A logger instance that any initialization warnings will be written to</param>
    protected virtual void initializeOnce(HttpApplication application, Logger warnings)
    {
        // Set first so debug lines written during the rest of initialization follow the configured
        // setting.
        CommonUtil.debugLogging = config.DebugLoggingEnabled;
        // One handler and key serve every instance.
        _cookieHandler = new CookieHandler(this.config.SKeyBytes);
        // The key must exist under HKLM; missing values fall back to empty strings.
        using (Microsoft.Win32.RegistryKey applicationRegistryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(settingsKeyPath))
        {
            _client = new RestAPI("https", applicationRegistryKey.GetValue("ServerName", "").ToString(), applicationRegistryKey.GetValue("PortNumber", "").ToString(), applicationRegistryKey.GetValue("ContextPath", "").ToString());
        }
    }

    public static void logEvent(Logger log)
    {
        string logtext = log.ToString();
        // Empty logs write nothing.
        if (logtext.Length <= 0) return;
        Console.Write(logtext);

        // This call may rotate log.txt first, so the write can land in a fresh file.
        string logFilePath = CommonUtil.getCurrentLogFilePath();
        // FileShare.ReadWrite lets concurrent requests append to the same file, so entries from
        // different requests can interleave.
        using (System.IO.FileStream fs = new System.IO.FileStream(logFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
        {
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
            {
                DateTime today = DateTime.Now;
                string logtime = today.ToString("MMMM dd HH:mm:ss");
                sw.WriteLine(logtime + " :: " + logtext);
                sw.WriteLine("┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄┄ \n");
            }
        }
    }

    protected virtual void logContext(HttpContext context, Logger log, string[] omitHeaders = null)
    {
        log.appendDebugLine(String.Format("URL: '{0}'; ", context.Request.Url));
        log.appendDebugLine(String.Format("Referrer: '{0}'", context.Request.UrlReferrer));
        log.appendDebugLine(String.Format("Raw URL: '{0}'", context.Request.RawUrl));
        log.appendDebugLine(String.Format("Client IP: {0}", CommonUtil.getIpAddressFromContext(context)));
        log.appendDebugLine("Received HTTP Headers:");
        foreach(string k in context.Request.Headers) {
            // Omitted headers match by exact, case-sensitive name.
            if(omitHeaders==null || !Array.Exists(omitHeaders,value => k.Equals(value))) 
            log.appendDebugLine(String.Format("{0}: {1}",k,context.Request.Headers.Get(k)));
        }
        log.appendDebugLine("");
    }
    
    protected virtual string getUsernameIfAuthenticationRequired(HttpContext context, Logger log)
    {
        return getAuthenticatedUsername(context, log);
    }

    protected string getAuthenticatedUsername(HttpContext context, Logger log)
    {
        // no Context.User when doing anonymous authentication to IIS under .NET 1.0
        if((context.User == null) || (context.User.Identity == null))
            throw new Exception("Anonymous authentication in use");

        // We want the module to handle protecting non-authenticated pages
        // so we won't care if the page is protected or not
        if(context.User.Identity.IsAuthenticated)
            return context.User.Identity.Name;

        log.appendDebugLine("User is not authenticated; resource not protected");

        // Null tells the caller that no MFA is needed for this request.
        return null;
    }

    #region IHttpModule members

    public static void parseExactUsernameDomain(string logonuserUsername,string logonuserDomain,out string exactUsername, out string exactDomain)
    {
        string extractedDomain = "";
        exactUsername = "";
        exactDomain = "";

        if (logonuserDomain != null)
            exactDomain = logonuserDomain;

        if (logonuserUsername != null)
        {
            int slashPos = logonuserUsername.IndexOf('\\');
            int atPos = logonuserUsername.IndexOf('@');
            if (atPos == -1 && slashPos != -1)
            {
                exactUsername = logonuserUsername.Substring(slashPos + 1);
                extractedDomain = logonuserUsername.Substring(0, slashPos);
            }
            else if (atPos != -1 && slashPos == -1)
            {
                exactUsername = logonuserUsername.Substring(0,atPos);
                extractedDomain = logonuserUsername.Substring(atPos + 1);
            }
            else if (atPos != -1 && slashPos != -1)
            {
                // "DOM\bob@x" gives user "bob@x" and domain "DOM"; "bob@x\y" gives user "bob" and
                // domain "x\y".
                if (slashPos < atPos)
                {
                    exactUsername = logonuserUsername.Substring(slashPos + 1);
                    extractedDomain = logonuserUsername.Substring(0, slashPos);
                }
                else
                {
                    exactUsername = logonuserUsername.Substring(0, atPos);
                    extractedDomain = logonuserUsername.Substring(atPos + 1);
                }
            } 
            else
                exactUsername = logonuserUsername;
        }
        if (exactDomain.Length != 0)
            return;
        exactDomain = extractedDomain;
    }

    public void Dispose()
    {
        // Note: Do not change or add any code in this method
    }
    #endregion /IHttpModule members


    protected static string getRequestedResourceRelativeToApplication(HttpContext context)
    {
        // Path "/owa/auth.owa" with ApplicationPath "/owa" gives "/auth.owa"; at the root
        // application "/" it gives "owa/auth.owa".
        return context.Request.Path.Substring(context.Request.ApplicationPath.Length);
    }

    protected virtual void onLogoffAction(HttpContext context, Logger log)
    {
        _cookieHandler.clearCookie(context);
    }

    /// <summary>
    /// Assigned in initializeOnce and shared by all instances.
    /// </summary>
    internal static RestAPI _client = null;

}
}
