using System;
using System.Configuration;
using System.Reflection;
using System.Web;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Mono's System.Web, on its first use (HttpUtility in the core), puts a web configuration in
    /// place of the test domain's App.config, and its appSettings and entityFramework section are
    /// gone from then on. This lets that happen, then puts the App.config back.
    /// </summary>
    internal static class MonoWebConfiguration
    {
        public static void KeepAppConfig()
        {
            // Waits for System.Web's type initializer, which swaps the configuration, if another
            // test is running it.
            HttpUtility.UrlEncode(HttpRuntime.AppDomainAppVirtualPath ?? string.Empty);
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var clientSystem = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            if (field == null || clientSystem == null || clientSystem.IsInstanceOfType(field.GetValue(null)))
                return;

            field.SetValue(null, Activator.CreateInstance(clientSystem, true));
        }
    }
}
