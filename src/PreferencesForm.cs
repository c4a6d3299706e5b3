/*
 * Builds a three-tab preferences window whose controls are public fields, so other code can read
 * and drive them.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ThinkGear.GUI {
  public class PreferencesForm : Form {
    private const string RUN_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public RegistryKey rk;
    public TabControl preferencesTabGroup;
    public ComboBox portComboBox;
    public CheckBox portscanCheckBox;
    public Label statusLabel;
    public GroupBox troubleAdapterGroup;
    public Label troubleAdapterLabel;
    public GroupBox troubleHeadsetGroup;
    public Label troubleHeadsetLabel;
    public Button clearErrorButton;
    private TabPage advancedTab;
    private TabPage troubleshootTab;
    private TabPage aboutTab;
    private Label portLabel;
    private Label statusCaptionLabel;
    private Label aboutLabel;

    public PreferencesForm() {
      // CreateSubKey opens the current user's Run key, creating it when absent, and the key is
      // kept open in rk.
      rk = Registry.CurrentUser.CreateSubKey(RUN_PATH);
      InitializeComponent();
    }

    private void InitializeComponent() {
      this.preferencesTabGroup = new System.Windows.Forms.TabControl();
      this.advancedTab = new System.Windows.Forms.TabPage();
      this.portLabel = new System.Windows.Forms.Label();
      this.portComboBox = new System.Windows.Forms.ComboBox();
      this.portscanCheckBox = new System.Windows.Forms.CheckBox();
      this.statusCaptionLabel = new System.Windows.Forms.Label();
      this.statusLabel = new System.Windows.Forms.Label();
      this.troubleshootTab = new System.Windows.Forms.TabPage();
      this.troubleAdapterGroup = new System.Windows.Forms.GroupBox();
      this.troubleAdapterLabel = new System.Windows.Forms.Label();
      this.troubleHeadsetGroup = new System.Windows.Forms.GroupBox();
      this.troubleHeadsetLabel = new System.Windows.Forms.Label();
      this.clearErrorButton = new System.Windows.Forms.Button();
      this.aboutTab = new System.Windows.Forms.TabPage();
      this.aboutLabel = new System.Windows.Forms.Label();
      this.preferencesTabGroup.SuspendLayout();
      this.SuspendLayout();
      // 
      // preferencesTabGroup
      // 
      this.preferencesTabGroup.Controls.Add(this.advancedTab);
      this.preferencesTabGroup.Controls.Add(this.troubleshootTab);
      this.preferencesTabGroup.Controls.Add(this.aboutTab);
      this.preferencesTabGroup.Dock = System.Windows.Forms.DockStyle.Fill;
      this.preferencesTabGroup.Name = "preferencesTabGroup";
      // 
      // advancedTab
      // 
      this.advancedTab.Controls.Add(this.portLabel);
      this.advancedTab.Controls.Add(this.portComboBox);
      this.advancedTab.Controls.Add(this.portscanCheckBox);
      this.advancedTab.Controls.Add(this.statusCaptionLabel);
      this.advancedTab.Controls.Add(this.statusLabel);
      this.advancedTab.Name = "advancedTab";
      this.advancedTab.Text = "Advanced";
      // 
      // portLabel
      // 
      this.portLabel.Location = new System.Drawing.Point(12, 18);
      this.portLabel.Name = "portLabel";
      this.portLabel.Size = new System.Drawing.Size(100, 20);
      this.portLabel.Text = "Headset port:";
      // 
      // portComboBox
      // 
      this.portComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.portComboBox.Location = new System.Drawing.Point(115, 15);
      this.portComboBox.Name = "portComboBox";
      this.portComboBox.Size = new System.Drawing.Size(255, 21);
      // 
      // portscanCheckBox
      // 
      this.portscanCheckBox.Location = new System.Drawing.Point(115, 45);
      this.portscanCheckBox.Name = "portscanCheckBox";
      this.portscanCheckBox.Size = new System.Drawing.Size(255, 20);
      this.portscanCheckBox.Text = "Scan all ports for the headset";
      // 
      // statusCaptionLabel
      // 
      this.statusCaptionLabel.Location = new System.Drawing.Point(12, 80);
      this.statusCaptionLabel.Name = "statusCaptionLabel";
      this.statusCaptionLabel.Size = new System.Drawing.Size(100, 20);
      this.statusCaptionLabel.Text = "Headset status:";
      // 
      // statusLabel
      // 
      this.statusLabel.Location = new System.Drawing.Point(115, 80);
      this.statusLabel.Name = "statusLabel";
      this.statusLabel.Size = new System.Drawing.Size(255, 20);
      this.statusLabel.Text = "Disconnected";
      // 
      // troubleshootTab
      // 
      this.troubleshootTab.Controls.Add(this.troubleAdapterGroup);
      this.troubleshootTab.Controls.Add(this.troubleHeadsetGroup);
      this.troubleshootTab.Controls.Add(this.clearErrorButton);
      this.troubleshootTab.Name = "troubleshootTab";
      this.troubleshootTab.Text = "Troubleshoot";
      // 
      // troubleAdapterGroup
      // 
      this.troubleAdapterGroup.Controls.Add(this.troubleAdapterLabel);
      this.troubleAdapterGroup.Enabled = false;
      this.troubleAdapterGroup.Location = new System.Drawing.Point(12, 12);
      this.troubleAdapterGroup.Name = "troubleAdapterGroup";
      this.troubleAdapterGroup.Size = new System.Drawing.Size(360, 120);
      this.troubleAdapterGroup.Text = "Headset not found";
      // 
      // troubleAdapterLabel
      // 
      this.troubleAdapterLabel.Enabled = false;
      this.troubleAdapterLabel.Location = new System.Drawing.Point(10, 20);
      this.troubleAdapterLabel.Name = "troubleAdapterLabel";
      this.troubleAdapterLabel.Size = new System.Drawing.Size(340, 90);
      this.troubleAdapterLabel.Text = "Check that the headset is switched on and its adapter plugged in, and that the right port is chosen under Advanced (or scan all ports).";
      // 
      // troubleHeadsetGroup
      // 
      this.troubleHeadsetGroup.Controls.Add(this.troubleHeadsetLabel);
      this.troubleHeadsetGroup.Enabled = false;
      this.troubleHeadsetGroup.Location = new System.Drawing.Point(12, 140);
      this.troubleHeadsetGroup.Name = "troubleHeadsetGroup";
      this.troubleHeadsetGroup.Size = new System.Drawing.Size(360, 120);
      this.troubleHeadsetGroup.Text = "Headset stopped answering";
      // 
      // troubleHeadsetLabel
      // 
      this.troubleHeadsetLabel.Enabled = false;
      this.troubleHeadsetLabel.Location = new System.Drawing.Point(10, 20);
      this.troubleHeadsetLabel.Name = "troubleHeadsetLabel";
      this.troubleHeadsetLabel.Size = new System.Drawing.Size(340, 90);
      this.troubleHeadsetLabel.Text = "Check that the headset is switched on, charged and within range of its adapter.";
      // 
      // clearErrorButton
      // 
      this.clearErrorButton.Enabled = false;
      this.clearErrorButton.Location = new System.Drawing.Point(12, 275);
      this.clearErrorButton.Name = "clearErrorButton";
      this.clearErrorButton.Size = new System.Drawing.Size(100, 25);
      this.clearErrorButton.Text = "Retry";
      // 
      // aboutTab
      // 
      this.aboutTab.Controls.Add(this.aboutLabel);
      this.aboutTab.Name = "aboutTab";
      this.aboutTab.Text = "About";
      // 
      // aboutLabel
      // 
      this.aboutLabel.Location = new System.Drawing.Point(12, 18);
      this.aboutLabel.Name = "aboutLabel";
      this.aboutLabel.Size = new System.Drawing.Size(360, 40);
      this.aboutLabel.Text = "ThinkGear Connector\r\nVersion " + typeof(PreferencesForm).Assembly.GetName().Version;
      // 
      // PreferencesForm
      // 
      this.Controls.Add(this.preferencesTabGroup);
      this.Name = "PreferencesForm";
      this.Text = "ThinkGear Connector Preferences";
      this.preferencesTabGroup.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
