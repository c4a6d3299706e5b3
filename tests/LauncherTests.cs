/*
 * Starts a Launcher on a dedicated STA thread for each test, with a headset process already
 * serving /dev/ttyUSB8, and observes it only through the UI thread. Private fields are read by
 * reflection, and every check runs inside launcher.Invoke. Tests poll with Until rather than wait
 * for events, since the Launcher's work arrives asynchronously. The tests connect as client apps
 * on TCP port 13854. Dispose closes the form if its thread still runs, then ends the headset
 * process.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ThinkGear.GUI;
using Xunit;

namespace ThinkGear.Tests {
  // Runs the real Launcher on its own UI thread (under Xvfb) and reads what a user would see.
  public class LauncherTests : IDisposable {
    private const string HEADSET_PATH = "/dev/ttyUSB8";
    /// <summary>
    /// Field initializers run before the constructor, so the headset path exists before the
    /// Launcher starts.
    /// </summary>
    private Headset headset = new Headset(HEADSET_PATH, "0 60 40 100");
    private Launcher launcher;
    private Thread uiThread;
    private int balloonsShown;

    public LauncherTests() {
      // Removes any remembered port so each test starts from the default; DeleteValue with false
      // ignores a missing value.
      Registry.CurrentUser.CreateSubKey(@"Software\RalvoVia\ThinkGear Connector").DeleteValue("SerialPort", false);
      ManualResetEvent loaded = new ManualResetEvent(false);
      Exception failure = null;
      uiThread = new Thread(() => {
        try {
          launcher = new Launcher();
          // Hooked before Run so every balloon shown is counted.
          Field<NotifyIcon>("trayIcon").BalloonTipShown += delegate { balloonsShown++; };
          launcher.Load += delegate { loaded.Set(); };
          Application.Run(launcher);
        }
        catch (Exception e) {
          failure = e;
          // Setting the event on failure lets the constructor report the exception instead of
          // waiting the full 20 s.
          loaded.Set();
        }
      });
      // WinForms needs a single-threaded apartment for its UI thread.
      uiThread.SetApartmentState(ApartmentState.STA);
      uiThread.Start();
      Assert.True(loaded.WaitOne(20000));
      Assert.Null(failure);
    }

    public void Dispose() {
      // QuitStopsBridgeAndEnds has already ended the UI thread, so Invoke is used only while that
      // thread lives.
      if (uiThread.IsAlive) {
        OnUI(() => launcher.Close());
        uiThread.Join();
      }
      headset.Dispose();
    }

    private T Field<T>(string name) {
      return (T)typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
    }

    private PreferencesForm Preferences {
      get { return Field<PreferencesForm>("preferencesForm"); }
    }

    private string TrayText {
      get { return Field<NotifyIcon>("trayIcon").Text; }
    }

    private void OnUI(Action action) {
      launcher.Invoke(action);
    }

    private void Call(string handler, params object[] args) {
      OnUI(() => typeof(Launcher).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, args));
    }

    // The text of the balloon that Mono shows as a window of the UI thread.
    private string Balloon() {
      // InvokeRequired is false only for windows created on the calling thread, and callers run
      // this through Until on the UI thread; the last match is taken as the newest balloon.
      return Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "BalloonWindow" && !form.InvokeRequired)
        .Select(form => form.Text).LastOrDefault();
    }

    private void Until(Func<bool> condition) {
      DateTime end = DateTime.Now.AddSeconds(15);
      bool met = false;
      while (!met && DateTime.Now < end) {
        // Checked on the UI thread every 100 ms, for up to 15 s before failing.
        launcher.Invoke(new Action(() => met = condition()));
        Thread.Sleep(100);
      }
      Assert.True(met);
    }

    private TcpClient ChooseHeadsetAndConnect() {
      OnUI(() => Preferences.portComboBox.SelectedItem = HEADSET_PATH);
      // The client is needed too, because the bridge opens no port while no app is connected.
      TcpClient client = new TcpClient("127.0.0.1", 13854);
      Until(() => TrayText == "Status: Connected");
      return client;
    }

    [Fact]
    public void StartShowsTrayListensAndWritesAutostart() {
      Until(() => Balloon() == "Apps can now connect to your headset. Right-click this icon for options.");
      // Connecting and closing at once only checks that the port accepts connections.
      using (new TcpClient("127.0.0.1", 13854)) {
      }
      Until(() => Field<NotifyIcon>("trayIcon").Visible && TrayText == "Status: Disconnected");
      // The autostart value is the executable path in quotes.
      Assert.Equal("\"" + Application.ExecutablePath + "\"", Preferences.rk.GetValue(Launcher.STARTUP_KEY));
    }

    [Fact]
    public void StatusCountsClientApps() {
      Func<string> status = () => Field<ToolStripMenuItem>("statusMenuItem").Text;
      using (new TcpClient("127.0.0.1", 13854)) {
        Until(() => status() == "1 connected app");
        using (new TcpClient("127.0.0.1", 13854)) {
          Until(() => status() == "2 connected apps");
        }
        Until(() => status() == "1 connected app");
      }
      Until(() => status() == "No connected apps");
    }

    [Fact]
    public void ChosenPortConnectsAndIsRemembered() {
      using (TcpClient client = ChooseHeadsetAndConnect()) {
        Assert.Equal(BridgeTests.JSON, BridgeTests.ReadLine(client));
        Until(() => Preferences.statusLabel.Text == "Connected" && !Preferences.portComboBox.Enabled);
      }
      // After the client closes, the chosen port is read back from the program's registry key.
      Assert.Equal(HEADSET_PATH, Registry.CurrentUser.OpenSubKey(@"Software\RalvoVia\ThinkGear Connector").GetValue("SerialPort"));
    }

    [Fact]
    public void ScanAllPortsFindsHeadset() {
      OnUI(() => Preferences.portscanCheckBox.Checked = true);
      using (new TcpClient("127.0.0.1", 13854)) {
        // With scanning on, the found port should appear as the combo box text.
        Until(() => TrayText == "Status: Connected" && Preferences.portComboBox.Text == HEADSET_PATH);
      }
    }

    [Fact]
    public void NotFoundBalloonOpensTroubleshootAndRetryButtonConnects() {
      using (new TcpClient("127.0.0.1", 13854)) {
        Until(() => TrayText == "Error: Headset Not Found" && Preferences.troubleAdapterGroup.Enabled
          && !Preferences.troubleHeadsetGroup.Enabled && Field<ToolStripMenuItem>("retryMenuItem").Available);
        // Calls the private click handler directly, as clicking the not-found balloon would.
        Call("trayIcon_BalloonTipClicked", this, EventArgs.Empty);
        Until(() => Preferences.Visible && Preferences.preferencesTabGroup.SelectedTab.Name == "troubleshootTab");
        // Retry can only succeed once the headset's port is chosen.
        OnUI(() => Preferences.portComboBox.SelectedItem = HEADSET_PATH);
        OnUI(() => Preferences.clearErrorButton.PerformClick());
        Until(() => TrayText == "Status: Connected" && !Preferences.Visible && !Preferences.troubleAdapterGroup.Enabled
          && !Field<ToolStripMenuItem>("retryMenuItem").Available);
      }
    }

    [Fact]
    public void SilentAndDroppedHeadsetShowErrorsAndRetryMenuConnects() {
      using (ChooseHeadsetAndConnect()) {
        // A silent headset and a closed one end the read in different ways, and each must give its
        // own tray text.
        headset.Send("stop");
        Until(() => TrayText == "Error: Headset Not Responding" && Preferences.troubleHeadsetGroup.Enabled);
        headset.Send("start");
        OnUI(() => Field<ToolStripMenuItem>("retryMenuItem").PerformClick());
        Until(() => TrayText == "Status: Connected" && !Preferences.troubleHeadsetGroup.Enabled);
        headset.Dispose();
        // Once the headset process exits its port is gone, so the bridge loses the connection.
        Until(() => TrayText == "Error: Headset Connection Lost" && Preferences.statusLabel.Text == "Disconnected");
      }
    }

    [Fact]
    public void LowBatteryBalloonShowsOncePerInterval() {
      // The low-battery values are sent before any app connects, so the first packets read carry
      // them.
      headset.Send("0 60 40 5");
      using (ChooseHeadsetAndConnect()) {
        Until(() => Balloon() == "Replace or charge the headset's battery soon.");
        int shown = balloonsShown;
        // Packets keep carrying the low value, yet no further balloon may show within 2.5 s.
        Thread.Sleep(2500);
        Assert.Equal(shown, balloonsShown);
      }
    }

    [Fact]
    public void PreferencesAndAboutOpenOnTheirTabsAndCloseHides() {
      Call("trayIcon_MouseDoubleClick", this, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
      Until(() => Preferences.Visible && Preferences.preferencesTabGroup.SelectedTab.Name == "advancedTab");
      OnUI(() => Field<ToolStripMenuItem>("aboutMenuItem").PerformClick());
      Until(() => Preferences.preferencesTabGroup.SelectedTab.Name == "aboutTab");
      OnUI(() => Preferences.Close());
      // Closing the form must hide it, not dispose it, so it can be reopened.
      Until(() => !Preferences.Visible && !Preferences.IsDisposed);
      OnUI(() => Field<ToolStripMenuItem>("preferencesMenuItem").PerformClick());
      Until(() => Preferences.Visible && Preferences.preferencesTabGroup.SelectedTab.Name == "advancedTab");
    }

    [Fact]
    public void QuitStopsBridgeAndEnds() {
      using (TcpClient client = new TcpClient("127.0.0.1", 13854)) {
        Until(() => Field<ToolStripMenuItem>("statusMenuItem").Text == "1 connected app");
        OnUI(() => Field<ToolStripMenuItem>("quitMenuItem").PerformClick());
        // Quitting must end the message loop, letting Application.Run return within 10 s.
        Assert.True(uiThread.Join(10000));
        Assert.False(Field<NotifyIcon>("trayIcon").Visible);
        client.GetStream().ReadTimeout = 10000;
        // A zero-byte read means the bridge closed the client's connection.
        Assert.True(client.GetStream().Read(new byte[256], 0, 256) == 0);
      }
    }
  }
}
