/*
 * A property page for a firewall policy rule, with two checkboxes and a red warning label.
 * Initialize shows the once-per-session box only for web publishing rules. The checked-changed
 * handler reads the current rule's type and protocols to decide whether the warning shows.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Interop.FPCLib;
using UICommon;

namespace DrataVex
{
	public class PolicyPropertyPageControl : ISAUserControl
	{
		private System.ComponentModel.Container components = null;
		[ParamSetting()]
		private System.Windows.Forms.CheckBox EnableTermSign;
		private System.Windows.Forms.Label AppFilterWarning;
		[ParamSetting()]
		private System.Windows.Forms.CheckBox OncePerSession;
		protected override string SettingsGuid
        {
			get {
                return globals.SettingsGuid;
			}
		}

		public PolicyPropertyPageControl(): base()
		{
			InitializeComponent();
		}

		public override void Initialize(IFPCVendorParametersSets vps)
		{
			base.Initialize(vps);

			// The current object must be a policy rule, or the cast gives null and reading Type
			// throws.
			IFPCPolicyRule policy = ISAParent.isaCurrentObject as IFPCPolicyRule;

			bool isWebPublishingRule = policy.Type == FpcPolicyRuleTypes.fpcPolicyWebPublishingRule;
			OncePerSession.Visible = isWebPublishingRule;
		}

		private void EnableTermSign_CheckedChanged(object sender, EventArgs e)
		{
			IFPCPolicyRule policy = ISAParent.isaCurrentObject as IFPCPolicyRule;
			bool warn = false;

			if (policy.Type == FpcPolicyRuleTypes.fpcPolicyAccessRule)
			{
				IFPCAccessProperties props = policy.AccessProperties;
				IFPCRefs protos = props.SpecifiedProtocols;

				foreach (FPCRef protocol in protos)
				{
					if (protocol.Name == "HTTP" || protocol.Name == "HTTPS")
						warn = true;
					// Each protocol COM reference is released right after its name is read.
					COMRelease.Release(protocol);
				}

				switch (props.ProtocolSelectionMethod)
				{
					// Under all-traffic-except, a listed HTTP protocol means it is excluded, so
					// the flag is inverted.
					case FpcProtocolSelectionType.fpcAllIpTrafficExcept:
						warn = !warn;
						break;
					case FpcProtocolSelectionType.fpcAllIpTraffic:
						warn = true;
						break;
				}

				COMRelease.Release(protos);
				COMRelease.Release(props);
			}
			else if (policy.Type == FpcPolicyRuleTypes.fpcPolicyWebPublishingRule)
			{
				// Web publishing rules always count as HTTP, so they never show the warning.
				warn = true;
			}

			// The label shows when enforcement is on and warn is false, so warn means the rule carries
			// HTTP or HTTPS. Example: all traffic except HTTP sets true, then false, and the warning appears.
			AppFilterWarning.Visible = EnableTermSign.Checked && warn == false;
		}

	#region Component Designer generated code
	
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Stays null unless components are added, so the check is needed.
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

	
		/// <summary>
		/// Both checkboxes use the same handler, so toggling either one re-evaluates the warning.
		/// </summary>
		private void InitializeComponent()
		{
            this.EnableTermSign = new System.Windows.Forms.CheckBox();
            this.AppFilterWarning = new System.Windows.Forms.Label();
            this.OncePerSession = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // EnableTermSign
            // 
            this.EnableTermSign.AutoSize = true;
            this.EnableTermSign.Location = new System.Drawing.Point(12, 14);
            this.EnableTermSign.Name = "EnableTermSign";
            this.EnableTermSign.Size = new System.Drawing.Size(213, 17);
            this.EnableTermSign.TabIndex = 0;
            this.EnableTermSign.Text = "Enforce Captivate policy on this rule";
            this.EnableTermSign.UseVisualStyleBackColor = true;
            this.EnableTermSign.CheckedChanged += new System.EventHandler(this.EnableTermSign_CheckedChanged);
            // 
            // AppFilterWarning
            // 
            this.AppFilterWarning.AutoSize = true;
            this.AppFilterWarning.ForeColor = System.Drawing.Color.Red;
            this.AppFilterWarning.Location = new System.Drawing.Point(79, 56);
            this.AppFilterWarning.Name = "AppFilterWarning";
            this.AppFilterWarning.Size = new System.Drawing.Size(191, 65);
            this.AppFilterWarning.TabIndex = 1;
            this.AppFilterWarning.Text = "Warning\r\nThis rule is not for HTTP traffic.\r\n\r\nTraffic through this rule will be blo" +
                "cked \r\nuntil the user accesses an HTTP rule.";
            this.AppFilterWarning.Visible = false;
            // 
            // OncePerSession
            // 
            this.OncePerSession.AutoSize = true;
            this.OncePerSession.Location = new System.Drawing.Point(12, 36);
            this.OncePerSession.Name = "OncePerSession";
            this.OncePerSession.Size = new System.Drawing.Size(148, 17);
            this.OncePerSession.TabIndex = 0;
            this.OncePerSession.Text = "Once per browser session";
            this.OncePerSession.UseVisualStyleBackColor = true;
            this.OncePerSession.CheckedChanged += new System.EventHandler(this.EnableTermSign_CheckedChanged);
            // 
            // PolicyPropertyPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.AppFilterWarning);
            this.Controls.Add(this.OncePerSession);
            this.Controls.Add(this.EnableTermSign);
            this.Name = "PolicyPropertyPageControl";
            this.Size = new System.Drawing.Size(365, 333);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
}
}
