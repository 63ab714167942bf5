/*
 * Loads the server settings from a registry key under the local machine hive, then checks that the
 * required ones are present before the object is usable. The constructor does all the reading and
 * validation in one pass. Afterwards the values can only be read, and two derived properties are
 * computed from them on each access.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace api
{
    public class ServerConfiguration
    {
        public String ServerName { get; private set; }

        public String PortNumber { get; private set; }

        public String SecretKey { get; private set; }

        public String BypassMFAOnConnectionError { get; private set; }

        public String ContextPath { get; private set; }

        public String MfaRedirectUrl { get; private set; }

        public String Version { get; private set; }

        public String LogLevel { get; private set; }

        /// <summary>
        /// This is an exact, case-sensitive match, so a level of "debug" or "Debug" leaves it
        /// false.
        /// </summary>
        public bool DebugLoggingEnabled
        {
            get
            {
                return LogLevel.Equals("DEBUG");
            }
        }

        public int TimeOffset { get; private set; }

        public String AllowedHeaders { get; private set; }

        public ServerConfiguration(string configurationKeyPath = "SOFTWARE\\EVDEZA Corp\\ADSelfService Plus IIS MFA Module")
        {
            
            // OpenSubKey returns null when the key does not exist. Every property then stays null,
            // and the ServerName check below throws.
            using (RegistryKey configurationRegistryKey = Registry.LocalMachine.OpenSubKey(configurationKeyPath))
            {
                if(configurationRegistryKey != null)
                {
                    // A value missing from an existing key becomes an empty string through the ""
                    // default, so the checks below catch it the same way.
                    ServerName = configurationRegistryKey.GetValue("ServerName", "").ToString();
                    PortNumber = configurationRegistryKey.GetValue("PortNumber", "").ToString();

                    ContextPath = configurationRegistryKey.GetValue("ContextPath", "").ToString();

                    SecretKey = configurationRegistryKey.GetValue("SecretKey", "").ToString();

                    MfaRedirectUrl = configurationRegistryKey.GetValue("MfaRedirectUrl", "").ToString();

                    Version = configurationRegistryKey.GetValue("Version", "").ToString();

                    BypassMFAOnConnectionError = configurationRegistryKey.GetValue("BypassMFAOnConnectionError", "").ToString();

                    LogLevel = configurationRegistryKey.GetValue("LogLevel", "").ToString();

                    // This is -1 when the value is absent. The result is unboxed directly to
                    // Int32, so the stored value must be a DWORD.
                    TimeOffset = (Int32)configurationRegistryKey.GetValue("TimeOffset", -1);

                    AllowedHeaders = configurationRegistryKey.GetValue("AllowedHeaders", "").ToString();
                }
            }

            // Only these four settings are required, and they are checked in this order, so the
            // first one missing is the one named in the exception.
            if (String.IsNullOrEmpty(ServerName)) { throw new Exception(string.Format("ADSSP configuration incomplete or missing:  {0}", "ServerName")); }
            if (String.IsNullOrEmpty(PortNumber)) { throw new Exception(string.Format("ADSSP configuration incomplete or missing:  {0}", "PortNumber")); }
            if (String.IsNullOrEmpty(SecretKey)) { throw new Exception(string.Format("ADSSP configuration incomplete or missing:  {0}", "SecretKey")); }
            if (String.IsNullOrEmpty(MfaRedirectUrl)) { throw new Exception(string.Format("ADSSP configuration incomplete or missing:  {0}", "MfaRedirectUrl")); }
        }

        /// <summary>
        /// The bytes are re-encoded on every read, so changing them does not alter SecretKey.
        /// </summary>
        public byte[] SKeyBytes
        {
            get { return Encoding.UTF8.GetBytes(SecretKey); }
        }
    }
}
