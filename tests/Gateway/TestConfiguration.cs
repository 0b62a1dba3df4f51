using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("MAGNEFLEX.Tests.Gateway.TestConfigurationFramework", "MAGNEFLEX.Tests")]

namespace MAGNEFLEX.Tests.Gateway
{
    /// <summary>Prepares the test AppDomain's configuration once, before any test runs.</summary>
    public class TestConfigurationFramework : XunitTestFramework
    {
        public TestConfigurationFramework(IMessageSink lSink) : base(lSink)
        {
            TestConfiguration.Keep();
        }
    }

    /// <summary>
    /// Two Mono quirks that make tests depend on their order:
    /// - The first HTML decoding (System.Web: ProcessorAPI, DecryptForwardHelper) switches the AppDomain to
    ///   System.Web's configuration, which in a test AppDomain (no entry assembly) has none of tests/App.config:
    ///   no appSettings, no WCF client endpoints. Keep makes that one-time switch now, then serves every section
    ///   from tests/App.config again except appSettings, which stay System.Web's writable collection (tests set
    ///   keys in it), filled with the values of tests/App.config.
    /// - WCF reads its configuration unsafely when the first clients are built on several threads at once, so
    ///   Keep builds one of each first.
    /// </summary>
    static class TestConfiguration
    {
        public static void Keep()
        {
            FieldInfo lField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            System.Web.HttpUtility.HtmlDecode("&amp;");
            var lWeb = lField == null ? null : lField.GetValue(null) as IInternalConfigSystem;
            if (lWeb != null && lWeb.GetType().FullName == "System.Web.Configuration.HttpConfigurationSystem")
            {
                var lTest = (IInternalConfigSystem)Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
                var lAppSettings = (NameValueCollection)lWeb.GetSection("appSettings");
                var lTestSettings = (NameValueCollection)lTest.GetSection("appSettings");
                foreach (string lKey in lTestSettings)
                {
                    if (lAppSettings[lKey] == null)
                    {
                        lAppSettings[lKey] = lTestSettings[lKey];
                    }
                }
                lField.SetValue(null, new Sections { m_Test = lTest, m_Web = lWeb });
            }
            new Core.MPPGV3WS.MPPGv3ServiceClient().Abort();
            new Core.DecryptAndForwardV2WS.DecryptAndForwardClient().Abort();
        }

        class Sections : IInternalConfigSystem
        {
            public IInternalConfigSystem m_Test, m_Web;
            public object GetSection(string lName) { return (lName == "appSettings" ? m_Web : m_Test).GetSection(lName); }
            public void RefreshConfig(string lName) { }
            public bool SupportsUserConfig { get { return false; } }
        }
    }
}
