using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;
using ThinkGear.Libraries;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using ErrorEventArgs = ThinkGear.Libraries.ErrorEventArgs;

namespace ThinkGear.GUI {
  /// <summary>
  /// Never shown itself (no taskbar entry, minimized, no control box); it hosts the message loop
  /// and is the Invoke target for cross-thread updates.
  /// </summary>
  public class Launcher : Form {
    #region Private Members
    /// <summary>
    /// Also used as the tray tooltip text and as the value name written in the constructor.
    /// </summary>
    public const string STARTUP_KEY = "ThinkGear Connector";
    /// <summary>
    /// Opened under HKEY_CURRENT_USER in the constructor and holds the SERIALPORT_KEY value.
    /// </summary>
    private const string REGISTRY_PATH = @"Software\RalvoVia\ThinkGear Connector";
    private const string SERIALPORT_KEY = "SerialPort";
    private const string APPCAST_URL = "http://updates.example/updates/tgc/updates.rss";
    private const string SUPPORT_URL = "http://support.example";
    private const string SUPPORT_ISSUE_URL = "http://support.example/discussion/new?discussion[title]=ThinkGear%20Connector%20Bug";

    private NotifyIcon trayIcon;
    private ContextMenuStrip trayContextMenu;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    private System.Windows.Forms.ToolStripMenuItem supportMenuItem;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
    private System.Windows.Forms.ToolStripMenuItem preferencesMenuItem;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
    private System.Windows.Forms.ToolStripMenuItem aboutMenuItem;
    private System.Windows.Forms.ToolStripMenuItem quitMenuItem;
    private System.ComponentModel.IContainer components;
    private PreferencesForm preferencesForm;
    private System.Windows.Forms.ToolStripMenuItem statusMenuItem;
    private ToolStripMenuItem retryMenuItem;
    /// <summary>
    /// Used as a format string by ChangeTrayIcon, with the client count as the first argument and
    /// "s" or "" as the second.
    /// </summary>
    public string NO_CONNECTED_CLIENTS  = Properties.Resources.LabelNoConnectedApps;
    public string CONNECTED_CLIENTS = Properties.Resources.LabelConnectedApps;
    private Bridge connector;
    private Icon idleIcon;
    private Icon noHeadsetIcon;
    private Icon connectedIcon;
    private Icon errorIcon;
    /// <summary>
    /// Recomputed from scratch on every ChangeTrayIcon call; like isError and isConnected it is
    /// volatile because Bridge handlers may write these fields from another thread.
    /// </summary>
    private volatile IconStates iconState;
    /// <summary>
    /// Raised and lowered by the client events; any value above zero lets the headset state show in
    /// the icon.
    /// </summary>
    private int connectedClients;
    /// <summary>
    /// Last port reported by HeadsetScanning, shown in the tooltip while in the NoHeadset state.
    /// </summary>
    private string currentScanPort = "";
    private volatile bool isError;
    private volatile bool isConnected;
    /// <summary>
    /// Set by SetErrorState and reused by ChangeTrayIcon for the error tooltip.
    /// </summary>
    private string errorTitle = "";
    private string errorText = "";
    private ToolStripMenuItem bugReportMenuItem;
    private RegistryKey settingsKey;
    /// <summary>
    /// MinValue makes the first low-battery warning always pass the interval check.
    /// </summary>
    private DateTime lastBatteryNotification = DateTime.MinValue;
    /// <summary>
    /// Minimum gap in milliseconds between low-battery balloons.
    /// </summary>
    private const int BATTERY_NOTIFICATION_INTERVAL = 30000;
    private enum IconStates {
      Idle = 0,
      NoHeadset = 1,
      Connected = 2,
      Error = 3
    }
    #endregion

    #region UI Logic
    public Launcher() {
      connector = new Bridge();

      // CreateSubKey opens the key if it exists or creates it, so settingsKey is usable in
      // Launcher_Load.
      settingsKey = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH);
      InitializeComponent();

      // Initialize AppCast for check for update
      WinSparkle.win_sparkle_set_appcast_url(APPCAST_URL);
      // The appcast URL has to be set before init; win_sparkle_cleanup in Launcher_FormClosed
      // undoes this.
      WinSparkle.win_sparkle_init();

      //enable connector to start automatically when windows starts
      preferencesForm.rk.SetValue(ThinkGear.GUI.Launcher.STARTUP_KEY, "\"" + Application.ExecutablePath + "\"");
    }

    private ToolStripMenuItem checkUpdatesMenuItem;
    /// <summary>
    /// Builds the tray icon, its menu and the hidden PreferencesForm; the status item is disabled
    /// so it only displays text, and the retry item stays hidden until SetErrorState shows it.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
      this.trayContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.statusMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.retryMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
      this.supportMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.bugReportMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.checkUpdatesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
      this.preferencesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
      this.aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.quitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.preferencesForm = new ThinkGear.GUI.PreferencesForm();
      this.trayContextMenu.SuspendLayout();
      this.SuspendLayout();
      // 
      // trayIcon
      // 
      this.trayIcon.ContextMenuStrip = this.trayContextMenu;
      this.trayIcon.Icon = ThinkGear.GUI.Properties.Resources.status_new_idle;
      this.trayIcon.Text = ThinkGear.GUI.Launcher.STARTUP_KEY;
      this.trayIcon.Visible = true;
      this.trayIcon.BalloonTipClicked += new System.EventHandler(this.trayIcon_BalloonTipClicked);
      this.trayIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.trayIcon_MouseDoubleClick);
      // 
      // trayContextMenu
      // 
      this.trayContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusMenuItem,
            this.retryMenuItem,
            this.toolStripSeparator1,
            this.supportMenuItem,
            this.bugReportMenuItem,
            this.checkUpdatesMenuItem,
            this.toolStripSeparator2,
            this.preferencesMenuItem,
            this.toolStripSeparator3,
            this.aboutMenuItem,
            this.quitMenuItem});
      this.trayContextMenu.Name = "trayContextMenu";
      this.trayContextMenu.Size = new System.Drawing.Size(224, 220);
      this.trayContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.trayContextMenu_Opening);
      // 
      // statusMenuItem
      // 
      this.statusMenuItem.Enabled = false;
      this.statusMenuItem.Name = "statusMenuItem";
      this.statusMenuItem.Size = new System.Drawing.Size(223, 22);
      this.statusMenuItem.Text = ThinkGear.GUI.Properties.Resources.LabelNoConnectedApps;
      // 
      // retryMenuItem
      // 
      this.retryMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
      this.retryMenuItem.Name = "retryMenuItem";
      this.retryMenuItem.Size = new System.Drawing.Size(223, 22);
      this.retryMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuRetryHeadset;
      this.retryMenuItem.Visible = false;
      this.retryMenuItem.Click += new System.EventHandler(this.retryMenuItem_Click);
      // 
      // toolStripSeparator1
      // 
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new System.Drawing.Size(220, 6);
      // 
      // supportMenuItem
      // 
      this.supportMenuItem.Name = "supportMenuItem";
      this.supportMenuItem.Size = new System.Drawing.Size(223, 22);
      this.supportMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuSupportSite;
      this.supportMenuItem.Click += new System.EventHandler(this.supportMenuItem_Click);
      // 
      // bugReportMenuItem
      // 
      this.bugReportMenuItem.Name = "bugReportMenuItem";
      this.bugReportMenuItem.Size = new System.Drawing.Size(223, 22);
      this.bugReportMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuReportBug;
      this.bugReportMenuItem.Click += new System.EventHandler(this.bugReportMenuItem_Click);
      // 
      // checkUpdatesMenuItem
      // 
      this.checkUpdatesMenuItem.Name = "checkUpdatesMenuItem";
      this.checkUpdatesMenuItem.Size = new System.Drawing.Size(223, 22);
      this.checkUpdatesMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuCheckUpdates;
      this.checkUpdatesMenuItem.Click += new System.EventHandler(this.checkUpdatesMenuItem_Click);
      // 
      // toolStripSeparator2
      // 
      this.toolStripSeparator2.Name = "toolStripSeparator2";
      this.toolStripSeparator2.Size = new System.Drawing.Size(220, 6);
      // 
      // preferencesMenuItem
      // 
      this.preferencesMenuItem.Name = "preferencesMenuItem";
      this.preferencesMenuItem.Size = new System.Drawing.Size(223, 22);
      this.preferencesMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuPreferences;
      this.preferencesMenuItem.Click += new System.EventHandler(this.preferencesMenuItem_Click);
      // 
      // toolStripSeparator3
      // 
      this.toolStripSeparator3.Name = "toolStripSeparator3";
      this.toolStripSeparator3.Size = new System.Drawing.Size(220, 6);
      // 
      // aboutMenuItem
      // 
      this.aboutMenuItem.Name = "aboutMenuItem";
      this.aboutMenuItem.Size = new System.Drawing.Size(223, 22);
      this.aboutMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuAbout;
      this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
      // 
      // quitMenuItem
      // 
      this.quitMenuItem.Name = "quitMenuItem";
      this.quitMenuItem.Size = new System.Drawing.Size(223, 22);
      this.quitMenuItem.Text = ThinkGear.GUI.Properties.Resources.MenuQuit;
      this.quitMenuItem.Click += new System.EventHandler(this.quitMenuItem_Click);
      // 
      // preferencesForm
      // 
      this.preferencesForm.ClientSize = new System.Drawing.Size(399, 401);
      this.preferencesForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.preferencesForm.Location = new System.Drawing.Point(125, 125);
      this.preferencesForm.MaximizeBox = false;
      this.preferencesForm.MaximumSize = new System.Drawing.Size(405, 429);
      this.preferencesForm.MinimizeBox = false;
      this.preferencesForm.MinimumSize = new System.Drawing.Size(405, 429);
      this.preferencesForm.Name = "preferencesForm";
      this.preferencesForm.ShowIcon = false;
      this.preferencesForm.ShowInTaskbar = false;
      this.preferencesForm.TopMost = true;
      this.preferencesForm.Visible = false;
      this.preferencesForm.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.preferencesForm_FormClosing);
      // 
      // Launcher
      // 
      this.ClientSize = new System.Drawing.Size(116, 22);
      this.ControlBox = false;
      this.MaximizeBox = false;
      this.Name = "Launcher";
      this.ShowInTaskbar = false;
      this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Launcher_FormClosing);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Launcher_FormClosed);
      this.Load += new System.EventHandler(this.Launcher_Load);
      this.trayContextMenu.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    private void trayIcon_BalloonTipClicked(object sender, EventArgs e) {
      // Only balloons shown while in error lead to the troubleshooting tab; clicking the startup
      // or battery balloons does nothing.
      if (isError) {
        ShowPreferencesForm("troubleshootTab");
      }
    }

    private void trayIcon_MouseDoubleClick(object sender, MouseEventArgs e) {
      // Left double-click only, and ignored while the form is already open.
      if (e.Button == MouseButtons.Left && !preferencesForm.Visible) {
        ShowPreferencesForm("advancedTab");
      }
    }

    private void preferencesForm_FormClosing(object sender, FormClosingEventArgs e) {
      // A user close hides the form instead of disposing it, so the one instance with its wired
      // handlers can be shown again; other close reasons go ahead.
      if (e.CloseReason == CloseReason.UserClosing) {
        e.Cancel = true;
        preferencesForm.Hide();
      }
    }
    
    private void Launcher_Load(object sender, EventArgs e) {
      // Sends Trace output to the console.
      Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));

      string[] portNames = connector.PortNames;
      preferencesForm.portComboBox.Items.AddRange(portNames);

      //remember last serial port used, 
      string lastport = (string)settingsKey.GetValue(SERIALPORT_KEY);
      // A missing or empty saved port falls back to "COM1"; a saved one is also preselected in the
      // combo box.
      if (lastport != null && lastport.Length > 0) {
        preferencesForm.portComboBox.SelectedItem = lastport;     
        connector.HeadsetPortName = lastport;
      }
      else {
        connector.HeadsetPortName = "COM1";
      }
      // Subscribed before Start so events raised once the Bridge runs reach these handlers.
      connector.ClientConnected += new EventHandler(connector_ClientConnected);
      connector.ClientDisconnected += new EventHandler(connector_ClientDisconnected);
      connector.HeadsetConnected += new EventHandler(connector_HeadsetConnected);
      connector.HeadsetScanning += new EventHandler(connector_HeadsetScanning);
      connector.HeadsetDisconnected += new EventHandler(connector_HeadsetDisconnected);
      connector.HeadsetConnectionError += new EventHandler(connector_HeadsetConnectionError);
      connector.ErrorCleared += new EventHandler(connector_ErrorCleared);
      connector.HeadsetStatusNotification += new EventHandler(connector_HeadsetStatusNotification);

      preferencesForm.clearErrorButton.Click += new EventHandler(clearErrorButton_Click);
      preferencesForm.portComboBox.SelectedIndexChanged += new EventHandler(portComboBox_SelectedIndexChanged);
      preferencesForm.portscanCheckBox.CheckedChanged += delegate { connector.ScanPorts = preferencesForm.portscanCheckBox.Checked; };
      // Closing any balloon, not only a battery one, restarts the battery throttle clock.
      trayIcon.BalloonTipClosed += new EventHandler(trayIcon_BalloonTipClosed);

      Assembly iconAssembly = Assembly.GetExecutingAssembly();
      // Resource names must match the embedded icon resources exactly.
      idleIcon = new Icon(iconAssembly.GetManifestResourceStream("ThinkGear.GUI.Icons.status-new-idle.ico"));

      noHeadsetIcon = new Icon(iconAssembly.GetManifestResourceStream("ThinkGear.GUI.Icons.hourglass.ico"));

      connectedIcon = new Icon(iconAssembly.GetManifestResourceStream("ThinkGear.GUI.Icons.status-new-connected.ico"));

      errorIcon = new Icon(iconAssembly.GetManifestResourceStream("ThinkGear.GUI.Icons.exclamation-red.ico"));

      try {
        // If Start throws SocketException, an error box is shown and the form closes; the return
        // skips the startup balloon.
        connector.Start("127.0.0.1", 13854);
      }
      catch (SocketException) {
        MessageBox.Show(this, Properties.Resources.ErrorUnableConnectText, Properties.Resources.ErrorUnableConnectTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        this.Close();
        return;
      }

      // With no clients yet this sets the Idle icon.
      ChangeTrayIcon();
      trayIcon.ShowBalloonTip(5000, Properties.Resources.BubbleConnectorStartedTitle, Properties.Resources.BubbleConnectorStartedText, ToolTipIcon.Info);
    }

    private void trayIcon_BalloonTipClosed(object sender, EventArgs e) {
      lastBatteryNotification = DateTime.Now;
    }

    private void connector_HeadsetStatusNotification(object sender, EventArgs e) {
      // Re-invokes itself on the UI thread with the same arguments.
      if (this.InvokeRequired) {
        this.Invoke(new EventHandler(this.connector_HeadsetStatusNotification), sender, e);
        return;
      }
      StatusEventArgs ev = (StatusEventArgs)e;
      switch (ev.type) {
        case StatusEventArgs.StatusType.BatteryLow:
          // Example: the last balloon was 12 s ago, 12000 ms is not above 30000, so nothing is
          // shown; at 31 s the balloon appears and the clock is reset.
          TimeSpan elapsed = DateTime.Now - lastBatteryNotification;
          if (elapsed.TotalMilliseconds > BATTERY_NOTIFICATION_INTERVAL) {
            trayIcon.ShowBalloonTip(1000, Properties.Resources.BalloonBatteryTitle, Properties.Resources.BalloonBatteryText, ToolTipIcon.Warning);
            lastBatteryNotification = DateTime.Now;
          }
          break;
      }
    }

    private void connector_ErrorCleared(object sender, EventArgs e) {
      // Resets error controls first so ChangeTrayIcon sees isError false.
      ClearError();
      ChangeTrayIcon();
    }

    private void connector_HeadsetScanning(object sender, EventArgs e) {
      HeadsetEventArgs ev = (HeadsetEventArgs)e;
      // No Invoke here; ChangeTrayIcon marshals itself, while currentScanPort is written on the
      // raising thread.
      currentScanPort = ev.portName;
      ChangeTrayIcon();
    }

    private void clearErrorButton_Click(object sender, EventArgs e) {
      // Asks the Bridge to clear its error, hides the preferences window and tells the user a
      // retry is under way.
      connector.ClearError();
      HidePreferencesForm();
      trayIcon.ShowBalloonTip(1000, Properties.Resources.BubbleRetryTitle, Properties.Resources.BubbleRetryText, ToolTipIcon.Info);
    }

    private void portComboBox_SelectedIndexChanged(object sender, EventArgs e) {
      ComboBox cb = (ComboBox)sender;
      // Ignored while a headset is connected; the combo box is also disabled then.
      if (!connector.IsHeadsetConnected) {
        connector.HeadsetPortName = (string)cb.SelectedItem;
      }
    }

    private void supportMenuItem_Click(object sender, EventArgs e) {
      try {
        // Opens the URL through the shell; any failure is only logged.
        Process.Start(SUPPORT_URL);
      }
      catch (Exception err) {
        Console.WriteLine(err);
      }
    }
    private void bugReportMenuItem_Click(object sender, EventArgs e) {
      try {
        Process.Start(SUPPORT_ISSUE_URL);
      }
      catch (System.ComponentModel.Win32Exception win32Exception) {
        Console.WriteLine(win32Exception);
      }
    }

    private void preferencesMenuItem_Click(object sender, EventArgs e) {
      ShowPreferencesForm("advancedTab");
    }

    private void aboutMenuItem_Click(object sender, EventArgs e) {
      ShowPreferencesForm("aboutTab");
    }

    private void quitMenuItem_Click(object sender, EventArgs e) {
      this.Close();
    }

    private void connector_HeadsetDisconnected(object sender, EventArgs e) {
      // Invoke blocks the raising thread until the controls are updated, then the flag and icon
      // follow.
      this.Invoke(new MethodInvoker(delegate {
        preferencesForm.portComboBox.Enabled = true;
        preferencesForm.portscanCheckBox.Enabled = true;
        preferencesForm.statusLabel.Text = Properties.Resources.WindowStatusDisconnected;
      }));
      isConnected = false;
      ChangeTrayIcon();
    }

    private void connector_HeadsetConnected(object sender, EventArgs e) {
      string portName = ((HeadsetEventArgs)e).portName;
      this.Invoke(new MethodInvoker(delegate {
        preferencesForm.portComboBox.Text = portName;
        preferencesForm.portComboBox.Enabled = false;
        preferencesForm.portscanCheckBox.Enabled = false;
        preferencesForm.statusLabel.Text = Properties.Resources.WindowStatusConnected;
        preferencesForm.portComboBox.SelectedItem = portName;
      }));
      
      //save the current port name
      settingsKey.SetValue(SERIALPORT_KEY, portName);
      // The port that actually connected is saved to the registry and handed back so
      // HeadsetPortName matches it.
      connector.HeadsetPortName = portName;

      isConnected = true;
      isError = false;
      ChangeTrayIcon();
    }

    private void connector_ClientDisconnected(object sender, EventArgs e) {
      // Not marshalled; the count changes on the raising thread before the icon update is invoked.
      --this.connectedClients;
      ChangeTrayIcon();
    }

    private void connector_ClientConnected(object sender, EventArgs e) {
      ++this.connectedClients;
      ChangeTrayIcon();
    }

    private delegate void ErrorDelegate(ErrorEventArgs.ErrorType e);
    /// <summary>
    /// The event only carries the error type; SetErrorState does the UI work on the UI thread.
    /// </summary>
    private void connector_HeadsetConnectionError(object sender, EventArgs e) {
      ErrorEventArgs.ErrorType errorType = ((ErrorEventArgs)e).type;
      SetErrorState(errorType);
      ChangeTrayIcon();
    }

    private void SetErrorState(ErrorEventArgs.ErrorType errorType) {
      if (InvokeRequired) {
        this.Invoke(new ErrorDelegate(this.SetErrorState), errorType);
      }
      else {
        // An error type without a case keeps the previous title and text but still enters the
        // error state below.
        switch (errorType) {
          case ErrorEventArgs.ErrorType.ADAPTER_NOT_FOUND:
            errorTitle = Properties.Resources.BubbleHeadsetNotFoundTitle;
            errorText = Properties.Resources.BubbleHeadsetNotFoundText;
            preferencesForm.troubleAdapterGroup.Enabled = true;
            preferencesForm.troubleAdapterLabel.Enabled = true;
            break;
          case ErrorEventArgs.ErrorType.CONNECT_UNEXPECTED:
            errorTitle = Properties.Resources.BubbleUnexpectedTitle;
            errorText = Properties.Resources.BubbleUnexpectedText;
            preferencesForm.troubleHeadsetGroup.Enabled = true;
            preferencesForm.troubleHeadsetLabel.Enabled = true;
            break;

          case ErrorEventArgs.ErrorType.HEARTBEAT_TIMEOUT:
              errorTitle = Properties.Resources.BubbleTimeoutTitle;
              errorText = Properties.Resources.BubbleTimeoutText;
            preferencesForm.troubleHeadsetGroup.Enabled = true;
            preferencesForm.troubleHeadsetLabel.Enabled = true;
            break;
        }

        // Every error type sets isError, clears isConnected, shows the error balloon, reenables
        // port selection and reveals the retry item.
        isError = true;
        isConnected = false;
        trayIcon.ShowBalloonTip(BATTERY_NOTIFICATION_INTERVAL, errorTitle, errorText, ToolTipIcon.Error);
        preferencesForm.portComboBox.Enabled = true;
        preferencesForm.portscanCheckBox.Enabled = true;
        preferencesForm.statusLabel.Text = Properties.Resources.WindowStatusDisconnected;
        preferencesForm.clearErrorButton.Enabled = true;
        preferencesForm.clearErrorButton.Focus();
        retryMenuItem.Visible = true;
      }
    }

    private delegate void UIThreadDelegate();
    /// <summary>
    /// Example: 2 clients, isError false, isConnected true gives Connected and status text
    /// formatted with 2 and "s"; 0 clients always gives Idle, even while isError is set.
    /// </summary>
    private void ChangeTrayIcon() {
      if (this.InvokeRequired) {
        this.Invoke(new UIThreadDelegate(this.ChangeTrayIcon));
      }
      else {
        if (this.connectedClients > 0) {
          this.iconState = isError ? IconStates.Error : 
                          (isConnected ? IconStates.Connected : IconStates.NoHeadset);

          this.statusMenuItem.Text = String.Format(CONNECTED_CLIENTS, this.connectedClients,
                                     this.connectedClients > 1 ? "s" : "");
        } else  {
          this.iconState = IconStates.Idle;
          this.statusMenuItem.Text = NO_CONNECTED_CLIENTS;
        }

        // Error and NoHeadset are reachable only when at least one client is connected.
        switch (this.iconState) {
          case IconStates.NoHeadset:
            this.trayIcon.Icon = noHeadsetIcon;
            this.trayIcon.Text = "Currently scanning " + currentScanPort;
            break;
          case IconStates.Connected:
            this.trayIcon.Icon = connectedIcon;
            this.trayIcon.Text = Properties.Resources.LabelStatus + ": " + Properties.Resources.WindowStatusConnected;
            break;
          case IconStates.Idle:
            this.trayIcon.Icon = idleIcon;
            this.trayIcon.Text = Properties.Resources.LabelStatus + ": " + Properties.Resources.WindowStatusDisconnected;
            break;
          case IconStates.Error:
            this.trayIcon.Icon = errorIcon;
            this.trayIcon.Text = "Error: " + errorTitle;
            break;
        }
      }
    }

    private delegate void PreferencesVisibleDelegate(string tabName);
    /// <summary>
    /// Shows the single preferences instance and switches to the named tab, marshalling to the UI
    /// thread if needed.
    /// </summary>
    private void ShowPreferencesForm(string tabName) {
      if (this.InvokeRequired) {
        this.Invoke(new PreferencesVisibleDelegate(this.ShowPreferencesForm), tabName);
      }
      else {
        this.preferencesForm.Visible = true;
        this.preferencesForm.BringToFront();
        this.preferencesForm.preferencesTabGroup.SelectTab(tabName);
      }
    }

    private void HidePreferencesForm() {
      if (this.InvokeRequired) {
        this.Invoke(new UIThreadDelegate(this.HidePreferencesForm));
      }
      else {
        this.preferencesForm.Visible = false;
      }
    }

    /// <summary>
    /// Reverses what SetErrorState enabled: clears the flag, disables the clear button and
    /// troubleshooting controls and hides the retry item.
    /// </summary>
    private void ClearError() {
      if (this.InvokeRequired) {
        this.Invoke(new UIThreadDelegate(this.ClearError));
      }
      else {
        this.isError = false;
        this.preferencesForm.clearErrorButton.Enabled = false;
        this.retryMenuItem.Visible = false;
        this.preferencesForm.troubleAdapterGroup.Enabled = false;
        this.preferencesForm.troubleAdapterLabel.Enabled = false;
        this.preferencesForm.troubleHeadsetGroup.Enabled = false;
        this.preferencesForm.troubleHeadsetLabel.Enabled = false;
      }
    }
    #endregion

    private void Launcher_FormClosed(object sender, FormClosedEventArgs e) {
      // Hiding the icon before exit keeps it from lingering in the notification area.
      if (trayIcon != null) {
        trayIcon.Visible = false;
      }

      WinSparkle.win_sparkle_cleanup();
    }

    private void Launcher_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e) {
      // Stop failures are only logged so closing is not blocked.
      if(this.connector != null ) {
        try {
          this.connector.Stop();
        }
        catch (Exception ex) {
          Console.WriteLine(ex);
        }
      }
    }

    private void retryMenuItem_Click(object sender, EventArgs e) {
      // Same Bridge call as the clear-error button, without hiding the form or showing a balloon.
      this.connector.ClearError();
    }

    private void checkUpdatesMenuItem_Click(object sender, EventArgs e) {
      // Update check with the updater's own UI, using the appcast set in the constructor.
      WinSparkle.win_sparkle_check_update_with_ui();
    }

    private void trayContextMenu_Opening(object sender, CancelEventArgs e) {

    }
  }
}
