/*
 * Shows a fixed-size, always-on-top dialog that reports a license state from a LicenseInfo and
 * records which button the user chose. OnLoad formats the title with the study name, grows the
 * form when AutoSize is set, and picks the message and colour from licenseStatus. The button
 * handlers store an EvaluationDialogResult and close the form. The ShowDialog overloads run the
 * modal loop and then return that stored value instead of the WinForms result.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Final
{
	internal class EvaluationDialog : Form
	{
		protected Button continueButton;
		protected Button installLicenseButton;
		protected Label messageLabel;
		protected System.Windows.Forms.Timer evaluationTimer;
		private IContainer components;
		/// <summary>
		/// Both are kept from the constructor: info drives the title and message in OnLoad, and
		/// both are handed to LicenseKeyForm when activation is chosen.
		/// </summary>
		private LicenseInfo info = null;
		private FinalLicenseClient lic = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.continueButton = new System.Windows.Forms.Button();
			this.installLicenseButton = new System.Windows.Forms.Button();
			this.messageLabel = new System.Windows.Forms.Label();
			this.evaluationTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// continueButton
			// 
			this.continueButton.AutoSize = true;
			this.continueButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.continueButton.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.continueButton.Location = new System.Drawing.Point(231, 63);
			this.continueButton.Name = "continueButton";
			this.continueButton.Size = new System.Drawing.Size(98, 45);
			this.continueButton.TabIndex = 2;
			this.continueButton.Text = "Continue";
			this.continueButton.UseVisualStyleBackColor = true;
			this.continueButton.Click += new System.EventHandler(this.OnContinueEvaluation);
			// 
			// installLicenseButton
			// 
			this.installLicenseButton.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.installLicenseButton.Location = new System.Drawing.Point(127, 63);
			this.installLicenseButton.Name = "installLicenseButton";
			this.installLicenseButton.Size = new System.Drawing.Size(98, 45);
			this.installLicenseButton.TabIndex = 1;
			this.installLicenseButton.Text = "Activate Machine";
			this.installLicenseButton.UseVisualStyleBackColor = true;
			this.installLicenseButton.Click += new System.EventHandler(this.OnInstallLicense);
			// 
			// messageLabel
			// 
			this.messageLabel.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.messageLabel.Location = new System.Drawing.Point(29, 14);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(394, 46);
			this.messageLabel.TabIndex = 14;
			this.messageLabel.Text = "Thank you for evaluating {0}.   To continue your evaluation please click the \"Con" +
    "tinue Evaluation\" button.";
			// 
			// evaluationTimer
			// 
			this.evaluationTimer.Interval = 1000;
			this.evaluationTimer.Tick += new System.EventHandler(this.OnEvaluationTimerTick);
			// 
			// EvaluationDialog
			// 
			this.AcceptButton = this.continueButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.CancelButton = this.continueButton;
			this.ClientSize = new System.Drawing.Size(456, 120);
			this.ControlBox = false;
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.installLicenseButton);
			this.Controls.Add(this.continueButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EvaluationDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "{0} License";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		internal EvaluationDialog(FinalLicenseClient lic, LicenseInfo info)
		{
			InitializeComponent();
			this.info = info;
			this.lic = lic;
		}

		internal string EvaluationMessage
		{
			get { return messageLabel.Text; }
			set { messageLabel.Text = value; }
		}

		/// <summary>
		/// Set by the button handlers before they call Close; if the form closes without one of
		/// them running, it keeps the enum's default value.
		/// </summary>
		private EvaluationDialogResult _dialogResult;

		/// <summary>
		/// Shares its name with Form.DialogResult, so inside this class it hides that property and
		/// writes only to _dialogResult.
		/// </summary>
		internal EvaluationDialogResult DialogResult
		{
			get { return _dialogResult; }
			set { _dialogResult = value; }
		}

		internal EvaluationDialogResult ShowDialog()
		{
			// The DialogResult returned by the base modal loop is discarded; callers get the value
			// stored by whichever handler closed the form.
			base.ShowDialog();
			return _dialogResult;
		}

		internal EvaluationDialogResult ShowDialog(IWin32Window owner)
		{
			base.ShowDialog(owner);
			return _dialogResult;
		}

		/**
		 * Protected members
		 */

		protected virtual void ResizeForm()
		{
			// The label's width is kept fixed and the height is capped at 5000, so the text is
			// measured as it would wrap inside the label.
			SizeF size = new SizeF(messageLabel.Width, 5000);
			using (Graphics g = Graphics.FromHwnd(messageLabel.Handle))
			{
				size = g.MeasureString(messageLabel.Text, messageLabel.Font, size);
				// The 18 pixels add margin, and the form only ever grows: a measured height of 80
				// against the 46-pixel label gives 80 - 46 + 18 = 52, but a measured height of 20
				// gives -8 and leaves Height unchanged.
				int delta = (int)size.Height - messageLabel.Height + 18;
				if (delta > 0)
				{
					Height += delta;
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The designer title "{0} License" becomes the study name followed by " License".
			Text = string.Format(Text, info.studyName);

			if (AutoSize)
			{
				ResizeForm();
			}

			if (info.licenseStatus == LicenseStatus.TrialExpired)
			{
				// string.Format ignores the arguments beyond {1}, so only the lower-cased study
				// type and the study name appear in the text.
				messageLabel.Text = string.Format("Your evaluation period for {0} '{1}' expired",
					info.studyType.ToLower(), info.studyName, info.vendorCode, info.emailAddress, info.moduleName);
			}
			else if (info.licenseStatus == LicenseStatus.Trial)
			{
				TimeSpan delta = info.expiryDate - DateTime.Now.Date;
				// The floor is clamped at zero, so an expiry date already past shows 0 days. An
				// expiry 2.5 days ahead of today's midnight floors to 2, and because 2 is at most
				// 3 the text turns red.
				int days = (int)Math.Max(0, Math.Floor(delta.TotalDays));

				if (days <= 3)
				{
					messageLabel.ForeColor = Color.Red;
				}

				messageLabel.Text = string.Format("Your trial for {0} '{1}' will expire in {2} days.",
					info.studyType.ToLower(), info.studyName, days);
			}
			else if (info.licenseStatus == LicenseStatus.Licensed)
			{
				messageLabel.Text = "Licensed";
			}
			else if (info.licenseStatus == LicenseStatus.LicenseExpired)
			{
				messageLabel.ForeColor = Color.Red;
				messageLabel.Text = string.Format("You don't have a valid license for {0} '{1}'",
					info.studyType.ToLower(), info.studyName, info.vendorCode, info.emailAddress, info.moduleName);
			}
			else
			{
				messageLabel.ForeColor = Color.Red;
				messageLabel.Text = string.Format("Invalid License state for {0} '{1}'",
					info.studyType.ToLower(), info.studyName, info.vendorCode, info.emailAddress, info.moduleName);
			}
		}

		protected virtual void OnInstallLicense(object sender, EventArgs e)
		{
			// The key form is shown modeless and without an owner, so it is not tied to this
			// dialog, which closes on the next lines.
			LicenseKeyForm dialog = new LicenseKeyForm(lic, info);
			dialog.Show();
			DialogResult = EvaluationDialogResult.InstallLicense;
			Close();
		}

		protected virtual void OnContinueEvaluation(object sender, EventArgs e)
		{
			DialogResult = EvaluationDialogResult.Continue;
			Close();
		}

		protected virtual void OnExit(object sender, EventArgs e)
		{
			DialogResult = EvaluationDialogResult.Exit;
			Close();
		}

		protected virtual void OnEvaluationTimerTick(object sender, EventArgs e)
		{
			// Enables the continue button and turns the timer off, so the tick handler runs once
			// for each time the timer is started.
			continueButton.Enabled = true;
			evaluationTimer.Enabled = false;
		}
	}
}
