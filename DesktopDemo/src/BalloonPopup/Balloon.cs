using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;

namespace BalloonPopup
{
	public class Balloon : System.Windows.Forms.Form
	{
		#region Public Enumerations
		public enum DisplayIcon_Enum
		{
			Display_Information = 0,
			Display_Warning = 1,
			Display_Exclaimation = 2
		}
		public enum BalloonArrowDirection_Enum
		{
			ArrowPointing_Up = 0,
			ArrowPointing_Down = 1
		}
		#endregion

		#region private Constants
		private const int Exclaim_Icon = 0;
		private const int Info_Icon = 1;
		private const int Warning_Icon = 2;
		private const int XButton_Icon = 3;
		private const int XButton_MouseOver_Icon = 4;
		private const int XButton_MouseDown_Icon = 5;
		private const int Balloon_Background_ArrowDown = 0;
		private const int Balloon_Background_ArrowUp = 0;
		#endregion

		#region designer controls
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Label lblText;
		private System.Windows.Forms.PictureBox picDisplayIcon;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox picClose;
		private System.Windows.Forms.PictureBox picBackground1;
		private System.Windows.Forms.PictureBox picBackground2;

		#endregion

		#region constructor/dispose
		public Balloon()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Pixels of this magenta in the background images are not drawn, which cuts the form
			// to the balloon's outline.
			this.TransparencyKey = Color.FromArgb(255,0,255);
		}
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
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Balloon));
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.picDisplayIcon = new System.Windows.Forms.PictureBox();
			this.lblName = new System.Windows.Forms.Label();
			this.picClose = new System.Windows.Forms.PictureBox();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.lblText = new System.Windows.Forms.Label();
			this.picBackground1 = new System.Windows.Forms.PictureBox();
			this.picBackground2 = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// imageList1
			// 
			this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// picDisplayIcon
			// 
			this.picDisplayIcon.Location = new System.Drawing.Point(12, 30);
			this.picDisplayIcon.Name = "picDisplayIcon";
			this.picDisplayIcon.Size = new System.Drawing.Size(24, 18);
			this.picDisplayIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picDisplayIcon.TabIndex = 1;
			this.picDisplayIcon.TabStop = false;
			// 
			// lblName
			// 
			this.lblName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblName.Location = new System.Drawing.Point(42, 30);
			this.lblName.Name = "lblName";
			this.lblName.Size = new System.Drawing.Size(168, 18);
			this.lblName.TabIndex = 2;
			this.lblName.Text = "label1";
			// 
			// picClose
			// 
			this.picClose.Image = ((System.Drawing.Bitmap)(resources.GetObject("picClose.Image")));
			this.picClose.Location = new System.Drawing.Point(216, 30);
			this.picClose.Name = "picClose";
			this.picClose.Size = new System.Drawing.Size(18, 18);
			this.picClose.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picClose.TabIndex = 3;
			this.picClose.TabStop = false;
			this.picClose.Click += new System.EventHandler(this.picClose_Click);
			this.picClose.MouseEnter += new System.EventHandler(this.picClose_MouseEnter);
			this.picClose.MouseLeave += new System.EventHandler(this.picClose_MouseLeave);
			this.picClose.MouseDown += new System.Windows.Forms.MouseEventHandler(this.picClose_MouseDown);
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// lblText
			// 
			this.lblText.Location = new System.Drawing.Point(12, 54);
			this.lblText.Name = "lblText";
			this.lblText.Size = new System.Drawing.Size(222, 72);
			this.lblText.TabIndex = 4;
			this.lblText.Text = "label2";
			// 
			// picBackground1
			// 
			this.picBackground1.Image = ((System.Drawing.Bitmap)(resources.GetObject("picBackground1.Image")));
			this.picBackground1.Name = "picBackground1";
			this.picBackground1.Size = new System.Drawing.Size(240, 30);
			this.picBackground1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picBackground1.TabIndex = 5;
			this.picBackground1.TabStop = false;
			// 
			// picBackground2
			// 
			this.picBackground2.Image = ((System.Drawing.Bitmap)(resources.GetObject("picBackground2.Image")));
			this.picBackground2.Location = new System.Drawing.Point(0, 101);
			this.picBackground2.Name = "picBackground2";
			this.picBackground2.Size = new System.Drawing.Size(240, 30);
			this.picBackground2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picBackground2.TabIndex = 6;
			this.picBackground2.TabStop = false;
			// 
			// Balloon
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(240, 131);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lblText,
																		  this.picClose,
																		  this.lblName,
																		  this.picDisplayIcon,
																		  this.picBackground1,
																		  this.picBackground2});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "Balloon";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Balloon";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		#region Close Button Events
		private void picClose_Click(object sender, System.EventArgs e)
		{
			// Stopped first so a pending tick does not call Close on the form after it has closed.
			this.timer1.Stop();
			this.Close();
		}
		private void picClose_MouseEnter(object sender, System.EventArgs e)
		{
			picClose.Image = (Image) imageList1.Images[XButton_MouseOver_Icon].Clone();
			this.Cursor = Cursors.Hand;
		}
		private void picClose_MouseLeave(object sender, System.EventArgs e)
		{
			picClose.Image = (Image) imageList1.Images[XButton_Icon].Clone();
			this.Cursor = Cursors.Default;
		}
		private void picClose_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			picClose.Image = (Image) imageList1.Images[XButton_MouseDown_Icon].Clone();
		}
		#endregion

		#region Public Methods

		public void DisplayMe(string MessageTitle, string MessageText, 
			DisplayIcon_Enum DisplayIcon,
			BalloonArrowDirection_Enum BalloonArrowDirection,
			int ArrowX, int ArrowY,
			int TimeToDisplay_milliseconds)
		{
			// Hidden while the text, icons and layout change so the old balloon is not seen being
			// rearranged; it is shown again at the end.
			this.Hide();
			lblName.Text = MessageTitle;
			lblText.Text = MessageText;

			if(DisplayIcon == DisplayIcon_Enum.Display_Information) { picDisplayIcon.Image = (Image) imageList1.Images[Info_Icon].Clone(); }
			else if(DisplayIcon == DisplayIcon_Enum.Display_Warning) { picDisplayIcon.Image = (Image) imageList1.Images[Warning_Icon].Clone(); }
			else if(DisplayIcon == DisplayIcon_Enum.Display_Exclaimation) { picDisplayIcon.Image = (Image) imageList1.Images[Exclaim_Icon].Clone(); }

			// Resets the close button in case it was left in its hover or pressed image.
			picClose.Image = (Image) imageList1.Images[XButton_Icon].Clone();

			if(BalloonArrowDirection == BalloonArrowDirection_Enum.ArrowPointing_Up)
			{
				this.SuspendLayout();
				picBackground2.Visible = false; picBackground1.Visible = true;
				picDisplayIcon.Location = new Point(8,30);
				lblName.Location = new Point(42,30);
				picClose.Location = new Point(216,30);
				lblText.Location = new Point(12, 54);
				this.Size = new Size(240,131);
				this.ResumeLayout(true);
				// Places the form below and slightly left of the given spot. For example, an arrow
				// at (500, 400) puts the form at (486, 420).
				this.Location = new Point(ArrowX - 14, ArrowY + 20);
			}
			else if(BalloonArrowDirection == BalloonArrowDirection_Enum.ArrowPointing_Down)
			{
				this.SuspendLayout();
				picBackground1.Visible = false; picBackground2.Visible = true;
				picDisplayIcon.Location = new Point(8,6);
				lblName.Location = new Point(42,6);
				picClose.Location = new Point(210,6);
				lblText.Location = new Point(12, 30);
				this.Size = new Size(240, 131);
				this.ResumeLayout(true);
				// Places the form so the downward arrow tip lands on the given spot. For example,
				// an arrow at (500, 400) puts the 240x131 form at (281, 273).
				this.Location = new Point(ArrowX - 219, ArrowY - 127);
			}
			// Zero or a negative value stops the timer, so the balloon stays until its close
			// button is clicked.
			if(TimeToDisplay_milliseconds > 0)
			{
				timer1.Interval = TimeToDisplay_milliseconds;
				timer1.Start();
			}
			else
				timer1.Stop();
			this.Show();
		}
		#endregion

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
