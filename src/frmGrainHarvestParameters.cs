/*
 * Edits a NameValueCollection of harvest import settings in a modal dialog. The constructor copies
 * four delay values and three flags from the collection into text boxes and check boxes. The OK
 * handler writes all seven back as strings and closes the dialog with OK. Cancel leaves the
 * collection untouched. Ticking the transition filter enables the two status delay boxes, which
 * start disabled.
 */
namespace TorraNor.FODDs.eicFOD
{
	using System;
	using System.Collections.Specialized;
	using System.Diagnostics;
	using System.Drawing;
	using System.Windows.Forms;

	public class frmGrainHarvestParameters : System.Windows.Forms.Form
	{
		/// <summary>
		/// Held by reference, so OK changes the caller's collection in place.
		/// </summary>
		private System.Collections.Specialized.NameValueCollection _parameters;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.GroupBox fraTransition;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox chkTransition;
		private System.Windows.Forms.TextBox txtStatusOffDelay;
		private System.Windows.Forms.TextBox txtStatusOnDelay;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox fraFlowDelays;
		private System.Windows.Forms.TextBox txtMoistureDelay;
		private System.Windows.Forms.TextBox txtYieldDelay;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.CheckBox chkMerge;
		private System.Windows.Forms.Label lblMerge;
		private System.Windows.Forms.Label lblIgnore;
		private System.Windows.Forms.CheckBox chkIgnore;
		private System.ComponentModel.IContainer components = null;

		public frmGrainHarvestParameters(System.Collections.Specialized.NameValueCollection parameters)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			_parameters = parameters;
			// Get returns null for a missing key, so an absent delay leaves its box without a
			// value.
			txtStatusOffDelay.Text = parameters.Get ("StatusOffTransitionDelay");
			txtStatusOnDelay.Text = parameters.Get ("StatusOnTransitionDelay");
			txtYieldDelay.Text = parameters.Get ("OverrideYieldDelay");
			txtMoistureDelay.Text = parameters.Get("OverrideMoistureDelay");
			// Cotton's settings hold only MergeRegions and IgnoreLoads: the missing transition flag
			// (null) reads as off. Setting Checked to true here fires CheckedChanged, which enables
			// the delay boxes.
			chkTransition.Checked = "true".Equals (parameters.Get ("UseStatusTransitionFilter"), StringComparison.OrdinalIgnoreCase);
			// Unlike the transition flag, MergeRegions and IgnoreLoads must be present. Calling
			// Equals on the null that Get returns for a missing key throws NullReferenceException.
			chkMerge.Checked = parameters.Get ("MergeRegions").Equals ("true", StringComparison.OrdinalIgnoreCase);
			chkIgnore.Checked = parameters.Get ("IgnoreLoads").Equals ("true", StringComparison.OrdinalIgnoreCase);
			// These replace the shorter warnings set in InitializeComponent.
			lblMerge.Text = "Warning:  Selecting this option may cause the duplication of existing data that was saved without merging regions.  If you have saved data without merged regions, you may want to remove that data before importing the same data again.";
			lblIgnore.Text = "Warning:  Selecting this option may cause the duplication of existing data that was saved without ignoring loads.  If you have saved data without without ignoring loads, you may want to remove that data before importing the same data again.";
		}
		 

		private void cmdOK_Click(object sender, System.EventArgs e)
		{
			_parameters.Set ("StatusOffTransitionDelay", txtStatusOffDelay.Text);
			_parameters.Set ("StatusOnTransitionDelay", txtStatusOnDelay.Text);
			_parameters.Set ("OverrideYieldDelay", txtYieldDelay.Text);
			_parameters.Set ("OverrideMoistureDelay", txtMoistureDelay.Text);
			// bool.ToString writes True or False, which the constructor reads back without regard
			// to case.
			_parameters.Set ("UseStatusTransitionFilter", chkTransition.Checked.ToString () );
			_parameters.Set ("MergeRegions", chkMerge.Checked.ToString () );
			_parameters.Set ("IgnoreLoads", chkIgnore.Checked.ToString () );
			// Setting DialogResult on a modal form closes it and makes ShowDialog return OK. Enter
			// also lands here because cmdOK is the AcceptButton.
			DialogResult = DialogResult.OK;
		}

		private void cmdCancel_Click(object sender, System.EventArgs e)
		{
			// The Cancel button's DialogResult is Cancel, so the form closes on its own and this
			// handler only logs. Escape triggers the same path.
			Debug.WriteLine("cmdCancel");
		}

		private void chkTransition_CheckedChanged(object sender, System.EventArgs e)
		{
			// The status delay boxes can be edited only while the filter is ticked. Their text is
			// written back on OK either way.
			if (chkTransition.Checked) {
				txtStatusOffDelay.Enabled = true;
				txtStatusOnDelay.Enabled = true;
			}
			else {
				txtStatusOffDelay.Enabled = false;
				txtStatusOnDelay.Enabled = false;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			this.cmdOK = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.fraTransition = new System.Windows.Forms.GroupBox();
			this.txtStatusOffDelay = new System.Windows.Forms.TextBox();
			this.txtStatusOnDelay = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.chkTransition = new System.Windows.Forms.CheckBox();
			this.fraFlowDelays = new System.Windows.Forms.GroupBox();
			this.txtMoistureDelay = new System.Windows.Forms.TextBox();
			this.txtYieldDelay = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.chkMerge = new System.Windows.Forms.CheckBox();
			this.lblMerge = new System.Windows.Forms.Label();
			this.lblIgnore = new System.Windows.Forms.Label();
			this.chkIgnore = new System.Windows.Forms.CheckBox();
			this.fraTransition.SuspendLayout();
			this.fraFlowDelays.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmdOK
			// 
			this.cmdOK.Location = new System.Drawing.Point(236, 269);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(96, 27);
			this.cmdOK.TabIndex = 1;
			this.cmdOK.Text = "Ok";
			this.cmdOK.UseVisualStyleBackColor = true;
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(337, 269);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(96, 27);
			this.cmdCancel.TabIndex = 2;
			this.cmdCancel.Text = "Cancel";
			this.cmdCancel.UseVisualStyleBackColor = true;
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// fraTransition
			// 
			this.fraTransition.Controls.Add(this.txtStatusOffDelay);
			this.fraTransition.Controls.Add(this.txtStatusOnDelay);
			this.fraTransition.Controls.Add(this.label2);
			this.fraTransition.Controls.Add(this.label1);
			this.fraTransition.Controls.Add(this.chkTransition);
			this.fraTransition.Location = new System.Drawing.Point(15, 17);
			this.fraTransition.Name = "fraTransition";
			this.fraTransition.Size = new System.Drawing.Size(198, 75);
			this.fraTransition.TabIndex = 3;
			this.fraTransition.TabStop = false;
			// 
			// txtStatusOffDelay
			// 
			this.txtStatusOffDelay.Enabled = false;
			this.txtStatusOffDelay.Location = new System.Drawing.Point(162, 43);
			this.txtStatusOffDelay.Name = "txtStatusOffDelay";
			this.txtStatusOffDelay.Size = new System.Drawing.Size(28, 20);
			this.txtStatusOffDelay.TabIndex = 4;
			// 
			// txtStatusOnDelay
			// 
			this.txtStatusOnDelay.Enabled = false;
			this.txtStatusOnDelay.Location = new System.Drawing.Point(162, 21);
			this.txtStatusOnDelay.Name = "txtStatusOnDelay";
			this.txtStatusOnDelay.Size = new System.Drawing.Size(28, 20);
			this.txtStatusOnDelay.TabIndex = 3;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 44);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(148, 19);
			this.label2.TabIndex = 2;
			this.label2.Text = "StatusOffTransitionDelay:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 22);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(148, 19);
			this.label1.TabIndex = 1;
			this.label1.Text = "StatusOnTransitionDelay:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// chkTransition
			// 
			this.chkTransition.AutoSize = true;
			this.chkTransition.Location = new System.Drawing.Point(11, 0);
			this.chkTransition.Name = "chkTransition";
			this.chkTransition.Size = new System.Drawing.Size(143, 17);
			this.chkTransition.TabIndex = 0;
			this.chkTransition.Text = "UseStatusTransitionFilter";
			this.chkTransition.UseVisualStyleBackColor = true;
			this.chkTransition.CheckedChanged += new System.EventHandler(this.chkTransition_CheckedChanged);
			// 
			// fraFlowDelays
			// 
			this.fraFlowDelays.Controls.Add(this.txtMoistureDelay);
			this.fraFlowDelays.Controls.Add(this.txtYieldDelay);
			this.fraFlowDelays.Controls.Add(this.label3);
			this.fraFlowDelays.Controls.Add(this.label4);
			this.fraFlowDelays.Location = new System.Drawing.Point(236, 19);
			this.fraFlowDelays.Name = "fraFlowDelays";
			this.fraFlowDelays.Size = new System.Drawing.Size(198, 73);
			this.fraFlowDelays.TabIndex = 4;
			this.fraFlowDelays.TabStop = false;
			this.fraFlowDelays.Text = "Flow Delays";
			// 
			// txtMoistureDelay
			// 
			this.txtMoistureDelay.Location = new System.Drawing.Point(161, 40);
			this.txtMoistureDelay.Name = "txtMoistureDelay";
			this.txtMoistureDelay.Size = new System.Drawing.Size(28, 20);
			this.txtMoistureDelay.TabIndex = 8;
			// 
			// txtYieldDelay
			// 
			this.txtYieldDelay.Location = new System.Drawing.Point(161, 18);
			this.txtYieldDelay.Name = "txtYieldDelay";
			this.txtYieldDelay.Size = new System.Drawing.Size(28, 20);
			this.txtYieldDelay.TabIndex = 7;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(7, 41);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(148, 19);
			this.label3.TabIndex = 6;
			this.label3.Text = "OverrideMoistureDelay:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(7, 19);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(148, 19);
			this.label4.TabIndex = 5;
			this.label4.Text = "OverrideYieldDelay:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// chkMerge
			// 
			this.chkMerge.AutoSize = true;
			this.chkMerge.Location = new System.Drawing.Point(17, 111);
			this.chkMerge.Name = "chkMerge";
			this.chkMerge.Size = new System.Drawing.Size(188, 17);
			this.chkMerge.TabIndex = 5;
			this.chkMerge.Text = "Merge operation regions by variety";
			this.chkMerge.UseVisualStyleBackColor = true;
			// 
			// lblMerge
			// 
			this.lblMerge.Location = new System.Drawing.Point(36, 133);
			this.lblMerge.Name = "lblMerge";
			this.lblMerge.Size = new System.Drawing.Size(397, 40);
			this.lblMerge.TabIndex = 6;
			this.lblMerge.Text = "Warning:  Selecting this option may cause the duplication of existing data that w" +
				"as saved without merging regions.";
			// 
			// lblIgnore
			// 
			this.lblIgnore.Location = new System.Drawing.Point(36, 208);
			this.lblIgnore.Name = "lblIgnore";
			this.lblIgnore.Size = new System.Drawing.Size(397, 40);
			this.lblIgnore.TabIndex = 8;
			this.lblIgnore.Text = "Warning:  Selecting this option may cause the duplication of existing data that w" +
				"as saved without ignoring loads.";
			// 
			// chkIgnore
			// 
			this.chkIgnore.AutoSize = true;
			this.chkIgnore.Location = new System.Drawing.Point(17, 188);
			this.chkIgnore.Name = "chkIgnore";
			this.chkIgnore.Size = new System.Drawing.Size(201, 17);
			this.chkIgnore.TabIndex = 7;
			this.chkIgnore.Text = "Ignore automaticallly generated loads";
			this.chkIgnore.UseVisualStyleBackColor = true;
			// 
			// frmGrainHarvestParameters
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(446, 307);
			this.ControlBox = false;
			this.Controls.Add(this.lblIgnore);
			this.Controls.Add(this.chkIgnore);
			this.Controls.Add(this.lblMerge);
			this.Controls.Add(this.chkMerge);
			this.Controls.Add(this.fraFlowDelays);
			this.Controls.Add(this.fraTransition);
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.cmdOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "frmGrainHarvestParameters";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Grain Harvest Parameters";
			this.fraTransition.ResumeLayout(false);
			this.fraTransition.PerformLayout();
			this.fraFlowDelays.ResumeLayout(false);
			this.fraFlowDelays.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
