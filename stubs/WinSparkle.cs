// Stand-in for WinSparkle, the update library (a native Windows DLL), compiled into the program: the four calls
// Launcher makes. The update check reads the appcast (RSS whose items carry sparkle:version), from the file or URL in
// the environment setting THINKGEAR_APPCAST when it is set, and says whether a newer version than the program's is there.
using System;
using System.Windows.Forms;
using System.Xml;

namespace ThinkGear.GUI {
  internal static class WinSparkle {
    private const string APPCAST_SETTING = "THINKGEAR_APPCAST";
    private const string SPARKLE_NAMESPACE = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static string appcastUrl;

    public static void win_sparkle_set_appcast_url(string url) {
      appcastUrl = url;
    }

    public static void win_sparkle_init() {
    }

    public static void win_sparkle_cleanup() {
    }

    public static void win_sparkle_check_update_with_ui() {
      Version current = typeof(WinSparkle).Assembly.GetName().Version;
      string message;
      try {
        XmlDocument appcast = new XmlDocument();
        appcast.Load(Environment.GetEnvironmentVariable(APPCAST_SETTING) ?? appcastUrl);
        XmlNamespaceManager namespaces = new XmlNamespaceManager(appcast.NameTable);
        namespaces.AddNamespace("sparkle", SPARKLE_NAMESPACE);
        Version newest = current;
        foreach (XmlNode version in appcast.SelectNodes("//item//@sparkle:version | //item/sparkle:version", namespaces)) {
          Version offered = new Version(version.InnerText);
          if (offered > newest) {
            newest = offered;
          }
        }
        message = newest > current ? "Version " + newest + " is available (you have " + current + ")."
          : "ThinkGear Connector " + current + " is up to date.";
      }
      catch (Exception e) {
        message = "The update check failed: " + e.Message;
      }
      MessageBox.Show(message, "Check for Updates");
    }
  }
}
