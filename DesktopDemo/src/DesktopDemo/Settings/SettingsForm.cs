/*
 * Shows and edits the server options held in a VOIPConfiguration object. When the form opens, the
 * controls are filled from that object. Save copies the control values back, saves them, and
 * pushes the new values to the owning ServerMainForm before the form closes. Set Defaults hands
 * the current control values to the configuration, and Restore Defaults reloads the controls from
 * a .defaults file.
 */
using DesktopDemo.Server.Settings;
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopDemo.Settings
{
	public class SettingsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckBox multiMonitorOpt;
		private System.Windows.Forms.CheckBox eventsOpt;
		private System.Windows.Forms.CheckBox soundOpt;
		private System.Windows.Forms.Button saveConfig;
		private System.Windows.Forms.Button discardConfig;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox objComboRefresh;
		private System.Windows.Forms.CheckBox objCheckBoxMirror;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TrackBar tbSoundBuffer;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btSetDefaults;
		private System.Windows.Forms.Button btRestoreDefaults;
		private ServerMainForm mainForm;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
			this.multiMonitorOpt = new System.Windows.Forms.CheckBox();
			this.eventsOpt = new System.Windows.Forms.CheckBox();
			this.soundOpt = new System.Windows.Forms.CheckBox();
			this.saveConfig = new System.Windows.Forms.Button();
			this.discardConfig = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.objComboRefresh = new System.Windows.Forms.ComboBox();
			this.objCheckBoxMirror = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.tbSoundBuffer = new System.Windows.Forms.TrackBar();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.btSetDefaults = new System.Windows.Forms.Button();
			this.btRestoreDefaults = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.tbSoundBuffer)).BeginInit();
			this.SuspendLayout();
			// 
			// multiMonitorOpt
			// 
			this.multiMonitorOpt.AutoSize = true;
			this.multiMonitorOpt.Location = new System.Drawing.Point(18, 23);
			this.multiMonitorOpt.Name = "multiMonitorOpt";
			this.multiMonitorOpt.Size = new System.Drawing.Size(162, 17);
			this.multiMonitorOpt.TabIndex = 3;
			this.multiMonitorOpt.Text = "Enable Multi Monitor Support";
			// 
			// eventsOpt
			// 
			this.eventsOpt.AutoSize = true;
			this.eventsOpt.Location = new System.Drawing.Point(18, 46);
			this.eventsOpt.Name = "eventsOpt";
			this.eventsOpt.Size = new System.Drawing.Size(187, 17);
			this.eventsOpt.TabIndex = 4;
			this.eventsOpt.Text = "Accept Events (Keyboard/Mouse)";
			// 
			// soundOpt
			// 
			this.soundOpt.AutoSize = true;
			this.soundOpt.Location = new System.Drawing.Point(18, 69);
			this.soundOpt.Name = "soundOpt";
			this.soundOpt.Size = new System.Drawing.Size(93, 17);
			this.soundOpt.TabIndex = 5;
			this.soundOpt.Text = "Enable Sound";
			// 
			// saveConfig
			// 
			this.saveConfig.Location = new System.Drawing.Point(18, 242);
			this.saveConfig.Name = "saveConfig";
			this.saveConfig.Size = new System.Drawing.Size(93, 23);
			this.saveConfig.TabIndex = 6;
			this.saveConfig.Text = "&Save";
			this.saveConfig.Click += new System.EventHandler(this.saveConfig_Click);
			// 
			// discardConfig
			// 
			this.discardConfig.Location = new System.Drawing.Point(125, 242);
			this.discardConfig.Name = "discardConfig";
			this.discardConfig.Size = new System.Drawing.Size(93, 23);
			this.discardConfig.TabIndex = 7;
			this.discardConfig.Text = "&Discard";
			this.discardConfig.Click += new System.EventHandler(this.discardConfig_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(15, 147);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(76, 13);
			this.label1.TabIndex = 8;
			this.label1.Text = "Refresh Rate :";
			// 
			// objComboRefresh
			// 
			this.objComboRefresh.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.objComboRefresh.FormattingEnabled = true;
			this.objComboRefresh.Items.AddRange(new object[] {
            "Low",
            "Medium",
            "High"});
			this.objComboRefresh.Location = new System.Drawing.Point(97, 144);
			this.objComboRefresh.Name = "objComboRefresh";
			this.objComboRefresh.Size = new System.Drawing.Size(121, 21);
			this.objComboRefresh.TabIndex = 9;
			this.objComboRefresh.SelectedIndexChanged += new System.EventHandler(this.objComboRefresh_SelectedIndexChanged);
			// 
			// objCheckBoxMirror
			// 
			this.objCheckBoxMirror.AutoSize = true;
			this.objCheckBoxMirror.Location = new System.Drawing.Point(18, 92);
			this.objCheckBoxMirror.Name = "objCheckBoxMirror";
			this.objCheckBoxMirror.Size = new System.Drawing.Size(119, 17);
			this.objCheckBoxMirror.TabIndex = 11;
			this.objCheckBoxMirror.Text = "Enable Mirror Driver";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(15, 178);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(75, 13);
			this.label2.TabIndex = 12;
			this.label2.Text = "Sound Buffer :";
			// 
			// tbSoundBuffer
			// 
			this.tbSoundBuffer.Location = new System.Drawing.Point(97, 171);
			this.tbSoundBuffer.Maximum = 7;
			this.tbSoundBuffer.Name = "tbSoundBuffer";
			this.tbSoundBuffer.Size = new System.Drawing.Size(121, 45);
			this.tbSoundBuffer.TabIndex = 13;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(98, 203);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(24, 13);
			this.label3.TabIndex = 14;
			this.label3.Text = "Min";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(192, 203);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(27, 13);
			this.label4.TabIndex = 15;
			this.label4.Text = "Max";
			// 
			// btSetDefaults
			// 
			this.btSetDefaults.Location = new System.Drawing.Point(18, 271);
			this.btSetDefaults.Name = "btSetDefaults";
			this.btSetDefaults.Size = new System.Drawing.Size(200, 23);
			this.btSetDefaults.TabIndex = 16;
			this.btSetDefaults.Text = "Set Defaults";
			this.btSetDefaults.Click += new System.EventHandler(this.btSetDefaults_Click);
			// 
			// btRestoreDefaults
			// 
			this.btRestoreDefaults.Location = new System.Drawing.Point(18, 300);
			this.btRestoreDefaults.Name = "btRestoreDefaults";
			this.btRestoreDefaults.Size = new System.Drawing.Size(200, 23);
			this.btRestoreDefaults.TabIndex = 17;
			this.btRestoreDefaults.Text = "Restore Defaults";
			this.btRestoreDefaults.Click += new System.EventHandler(this.btRestoreDefaults_Click);
			// 
			// SettingsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(242, 348);
			this.Controls.Add(this.btRestoreDefaults);
			this.Controls.Add(this.btSetDefaults);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.tbSoundBuffer);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.objCheckBoxMirror);
			this.Controls.Add(this.objComboRefresh);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.discardConfig);
			this.Controls.Add(this.saveConfig);
			this.Controls.Add(this.soundOpt);
			this.Controls.Add(this.eventsOpt);
			this.Controls.Add(this.multiMonitorOpt);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsForm";
			this.Text = "VOIP Server Settings";
			this.Load += new System.EventHandler(this.SettingsForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.tbSoundBuffer)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private  System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Field initializers run before the constructor body, so readFromFile can use this object.
		/// </summary>
		VOIPConfiguration  voipConfiguration = VOIPConfiguration.getInstance();
		   
		public SettingsForm(ServerMainForm form)
		{
		        //
				// Required for Windows Form Designer support
				//
			InitializeComponent();
			// Must come after InitializeComponent because it sets values on the controls created
			// there.
			readFromFile();
			mainForm = form;
			// Replaces the resource icon assigned in InitializeComponent.
			this.Icon = GUIComponent.getIcon();
				
		}
		
		   
		/// <summary>
		/// An exception stops the copying at that step and leaves the later controls unchanged. For
		/// example, a Refreshrate outside 0 to 2 (the combo holds three items) or a soundBufferCase
		/// outside 0 to 7 (the trackbar range) throws from the setter.
		/// </summary>
		public void readFromFile()
		{
			try
			{
					this.multiMonitorOpt.Checked = voipConfiguration.multiMonitor;
					this.eventsOpt.Checked = voipConfiguration.eventsOpt;
					this.soundOpt.Checked = voipConfiguration.soundOpt;
					this.objComboRefresh.SelectedIndex = voipConfiguration.Refreshrate;
					this.objCheckBoxMirror.Checked = voipConfiguration.IsMirrorDriverEnabled;
                    this.tbSoundBuffer.Value = voipConfiguration.soundBufferCase;
			}
			catch (Exception)
			{
			}
		
		}

		/// <summary>
		/// Expects objParams in the order multi-monitor, events, sound, mirror driver, refresh
		/// index, and writes each one as a line of .config. Any failure, including a cast to the
		/// wrong type, is ignored.
		/// </summary>
		private void writeToFile(ArrayList objParams)
		{
			try
			{
					bool multiMonitorSetting = (bool)objParams[0];
					bool eventsSetting = (bool)objParams[1];
					bool soundSetting = (bool)objParams[2];
					bool mirrorDrvOpt = (bool)objParams[3];
					int speedIndex = (int)objParams[4];
					TextWriter writer = new StreamWriter(".config");
					writer.WriteLine(multiMonitorSetting);
					writer.WriteLine(eventsSetting);
					writer.WriteLine(soundSetting);
					writer.WriteLine(mirrorDrvOpt);
					writer.WriteLine(speedIndex);
					writer.Close();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The configuration is saved before the main form learns the new events, sound and
		/// multi-monitor values. The sound flag decides whether the audio server is started or
		/// stopped.
		/// </summary>
		private void saveConfig_Click(object sender, System.EventArgs e)
		{
			voipConfiguration.multiMonitor = multiMonitorOpt.Checked;
			voipConfiguration.eventsOpt = eventsOpt.Checked;
			voipConfiguration.soundOpt = soundOpt.Checked;
			voipConfiguration.IsMirrorDriverEnabled =objCheckBoxMirror.Checked;
			voipConfiguration.SetRefreshRate(objComboRefresh.SelectedIndex);
			voipConfiguration.soundBufferCase = tbSoundBuffer.Value;
			voipConfiguration.saveFile();
			mainForm.sendClientNotifications(voipConfiguration.eventsOpt);
            if (voipConfiguration.soundOpt)
            {
                mainForm.startAudioServer(true);
            }
            else
            {
                mainForm.stopAudioServer();
            }
			mainForm.sendImageServerMMPermission(voipConfiguration.multiMonitor);
			// Disposing closes the form, and the control values are not kept anywhere else.
			this.Dispose ();
		}

		private void discardConfig_Click(object sender, System.EventArgs e)
		{
			this.Dispose();
		}

		private void SettingsForm_Load(object sender, System.EventArgs e)
		{
			// Overrides the title set in InitializeComponent.
			this.Text = "TelleRex VOIP Server Settings";
		
		}

		private void objComboRefresh_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Builds the list as multi-monitor, events, sound, refresh index, mirror driver, sound
		/// buffer, which is the order btRestoreDefaults reads lines from .defaults.
		/// </summary>
		private void btSetDefaults_Click(object sender, System.EventArgs e)
		{
			bool multiMonitorSetting = multiMonitorOpt.Checked;
			bool eventsSetting = eventsOpt.Checked;
			bool soundSetting = soundOpt.Checked;
			bool mirrorDrvOpt = objCheckBoxMirror.Checked;
			int speedIndex = objComboRefresh.SelectedIndex;
			int sndBufferCase = tbSoundBuffer.Value;
			System.Collections.ArrayList objParams   = new System.Collections.ArrayList();
			objParams .Add(multiMonitorSetting);
			objParams .Add(eventsSetting);
			objParams .Add(soundSetting);
			objParams .Add(speedIndex);
			objParams .Add(mirrorDrvOpt);
			objParams .Add(sndBufferCase);
			voipConfiguration.setDefaults(objParams);

		}

		private void btRestoreDefaults_Click(object sender, System.EventArgs e)
		{
			TextReader reader = null;
			try
			{
                
                reader = new StreamReader(".defaults");
				// A flag counts as set only when its line is exactly "True", the text
				// bool.ToString produces. A missing file or too few lines throws and is caught,
				// and the controls already set keep their new values.
				if(reader.ReadLine().Equals("True"))
					this.multiMonitorOpt.Checked=true;
				else
					this.multiMonitorOpt.Checked=false;
				if(reader.ReadLine().Equals("True"))
					this.eventsOpt.Checked=true;
				else
					this.eventsOpt.Checked=false;
				if(reader.ReadLine().Equals("True"))
					this.soundOpt.Checked=true;
				else
					this.soundOpt.Checked=false;
				this.objComboRefresh.SelectedIndex = Convert.ToInt32(reader.ReadLine());
				if(reader.ReadLine().Equals("True"))
					this.objCheckBoxMirror.Checked=true;
				else
					this.objCheckBoxMirror.Checked=false;
                this.tbSoundBuffer.Value = Convert.ToInt32(reader.ReadLine());
			}
			catch (Exception)
			{
			}
			finally
			{
				// Runs after a failed read too, so an opened file is closed; reader stays null if
				// the file could not be opened.
				if (reader != null)
					reader.Close();
			}
		
		}
	}
}
