/*
 * Supplies the application name, a website address and a version string taken from the assembly
 * version, which also forms the update-check address.
 */
using System;

namespace ZalteVan
{
    /// <summary>Central version information.</summary>
    static class AppInfo
    {
        public const string Name = "ZalteVan";
        public const string WebsiteUrl = "https://screenshots.example/zaltevan/";

        public static string Version
        {
            get
            {
                Version v = typeof(AppInfo).Assembly.GetName().Version;
                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        public static string UpdateCheckUrl
        {
            get { return "https://screenshots.example/zaltevan/?verificar=" + Version; }
        }
    }
}
