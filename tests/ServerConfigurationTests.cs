/*
 * Writes settings into throwaway registry keys and builds a ServerConfiguration from each key
 * path. The tests check what it reads, which values it requires and in which order it reports a
 * missing one. They also check which value types and letter cases it accepts.
 */
using System;
using System.IO;
using System.Linq;
using api;
using Microsoft.Win32;
using Xunit;

// The settings key under a MONO_REGISTRY_PATH of the test's own, never the machine's registry store.
public class ServerConfigurationTests
{
    static ServerConfigurationTests()
    {
        // Set in the static constructor so it is in place before any test touches Registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid()));
    }

    static string Key(params object[] namesAndValues)
    {
        string path = @"SOFTWARE\SecurityTests\" + Guid.NewGuid();
        // A fresh Guid subkey per call keeps tests from seeing each other's values; int values are
        // stored as DWORD and strings as String.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            for (int i = 0; i < namesAndValues.Length; i += 2)
                key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
        return path;
    }

    static readonly object[] Required = { "ServerName", "mfa.local", "PortNumber", "9251", "SecretKey", "sécret", "MfaRedirectUrl", "owa/mfa.axd" };

    static string Complete(params object[] more) { return Key(Required.Concat(more).ToArray()); }

    [Fact]
    public void ReadsACompleteKey()
    {
        var config = new ServerConfiguration(Complete("LogLevel", "DEBUG", "TimeOffset", 300, "BypassMFAOnConnectionError", "true", "AllowedHeaders", "User-Agent"));
        Assert.Equal("mfa.local", config.ServerName);
        Assert.Equal("9251", config.PortNumber);
        Assert.Equal("owa/mfa.axd", config.MfaRedirectUrl);
        Assert.Equal("true", config.BypassMFAOnConnectionError);
        Assert.Equal("User-Agent", config.AllowedHeaders);
        Assert.Equal(300, config.TimeOffset);
        Assert.True(config.DebugLoggingEnabled);
    }

    [Fact]
    public void NamesTheFirstMissingRequiredValue()
    {
        Assert.Contains("configuration incomplete or missing:  ServerName",
            Assert.Throws<Exception>(() => new ServerConfiguration(@"SOFTWARE\SecurityTests\absent")).Message);
        // given steps through 0, 2, 4 and 6. For example, given 4 stores only ServerName and
        // PortNumber, so SecretKey must be the name reported.
        for (int given = 0; given < Required.Length; given += 2)
        {
            object[] values = new object[given];
            Array.Copy(Required, values, given);
            string path = Key(values);
            Assert.Contains("configuration incomplete or missing:  " + Required[given],
                Assert.Throws<Exception>(() => new ServerConfiguration(path)).Message);
        }
    }

    [Fact]
    public void TimeOffsetIsADwordAndLogLevelIsCaseSensitive()
    {
        var config = new ServerConfiguration(Complete());
        // An absent TimeOffset reads as -1 and LogLevel must be exactly DEBUG. A TimeOffset stored
        // as a string is rejected with an InvalidCastException.
        Assert.Equal(-1, config.TimeOffset);
        Assert.False(config.DebugLoggingEnabled);
        Assert.False(new ServerConfiguration(Complete("LogLevel", "debug")).DebugLoggingEnabled);
        Assert.Throws<InvalidCastException>(() => new ServerConfiguration(Complete("TimeOffset", "300")));
    }
}
