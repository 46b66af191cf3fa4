/*
 * A settings page with one multiline text box, Terms, which ISAUserControl loads and saves in the
 * vendor parameters set globals.SettingsGuid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using UICommon;

namespace DrataVex
{
	public class PropertyPageControl : ISAUserControl
	{
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// The stored value is named after this field, so renaming the field orphans saved text.
		/// </summary>
		[ParamSetting()]
		private System.Windows.Forms.TextBox Terms;
		protected override string SettingsGuid
		{
			get {
				return globals.SettingsGuid;
			}
		}

		public PropertyPageControl(): base()
		{
			InitializeComponent();
		}

	#region Component Designer generated code

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.Terms = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(133, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Terms users must accept:";
			// 
			// Terms
			// 
			this.Terms.Location = new System.Drawing.Point(12, 32);
			this.Terms.Multiline = true;
			this.Terms.Name = "Terms";
			this.Terms.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.Terms.Size = new System.Drawing.Size(340, 280);
			this.Terms.TabIndex = 1;
			// 
			// PropertyPageControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.Terms);
			this.Controls.Add(this.label1);
			this.Name = "PropertyPageControl";
			this.Size = new System.Drawing.Size(365, 333);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
