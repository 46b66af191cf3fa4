/*
 * Provides the management-console property pages for a web filter: a license page, a settings page
 * and a per-rule policy page. Each page comes from a property-sheet class whose attributes
 * register it and whose CheckAddPage decides whether it is shown for the selected object. The
 * license control reads a stored timestamp from the array's vendor parameters and derives install
 * and expiry dates from a fixed evaluation span. It checks a typed key against an MD5 digest of
 * the array name. COM objects fetched along the way are released explicitly once read.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using UICommon;
using FPCLib = Interop.FPCLib;

namespace DrataVex
{
	/// <summary>
	/// Immutable name/value pair; both values are fixed by the constructor and exposed read-only.
	/// </summary>
	public class NVPair
	{
		private string name;
		private string value;
		public string Name
		{
			get { return name; }
		}
		public string Value
		{
			get { return value; }
		}
		public NVPair(string n, string v)
		{
			name = n;
			value = v;
		}
	}

	public class globals
	{
		public const string 
			FilterGuid = "{98ED49B6-2DD8-44e8-BC3E-DD7EE7749BCD}",
			AppFilterGuid = "{98ED49B6-2DD8-44e8-BC3E-DD7EE7749BCE}",
			SettingsGuid = "{B13F7DC9-B7A7-4b39-BB50-06FA083DA465}",
			LicenseGuid = "{6A444DB7-B0F2-4961-9C5C-5040E6FF0E5C}";

		/// <summary>
		/// 30 * 24 * 60 * 60 = 2,592,000 seconds, thirty days; Initialize subtracts it from the
		/// expiry date to show the install date.
		/// </summary>
		public const UInt32 EvalSeconds = (30 * 24 * 60 * 60);

		private globals()
		{
		}
	}

	[ExtendsMMCType(SnapInType.ArrayConfigurationAndMonitoring,
		"{0828ADE3-80DD-49E1-A2B5-ECCE1174B349}")]	// array policy
	[ControlClass(typeof(LicenseControl))]
	[ComVisible(true)]
	[Guid("22A62995-B03C-4ee8-BA77-D9B3ACF5EF1D"),
	 TitleAttribute("License")]
	public class LicensePropertySheet : UICommon.ExtendPropertySheet
	{
		/// <summary>
		/// The page is added only when the selected object is a web filter whose Guid equals
		/// FilterGuid; any other object or filter yields false.
		/// </summary>
		protected override bool CheckAddPage(
			FPCLib.IFPCPersist currentObject, FPCLib.IFPCPersist parentArray)
		{
			FPCLib.IFPCWebFilter f = currentObject as FPCLib.IFPCWebFilter;
			if (f == null)
			{
				return false;
			}

			if (f.Guid != globals.FilterGuid)
			{
				return false;
			}

			return true;
		}
	}

	public class LicenseControl : UICommon.ISAUserControl
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Set by Initialize and read by CheckLicense to choose between demo and expired text, so
		/// Initialize must run before that comparison means anything.
		/// </summary>
		private DateTime expire;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ArrayName = new System.Windows.Forms.TextBox();
			this.LicenseKey = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.ExpirationDate = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.InstallDate = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.linkLabel2 = new System.Windows.Forms.LinkLabel();
			this.label5 = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// ArrayName
			// 
			this.ArrayName.Location = new System.Drawing.Point(104, 119);
			this.ArrayName.Name = "ArrayName";
			this.ArrayName.ReadOnly = true;
			this.ArrayName.Size = new System.Drawing.Size(123, 20);
			this.ArrayName.TabIndex = 20;
			// 
			// LicenseKey
			// 
			this.LicenseKey.Location = new System.Drawing.Point(104, 146);
			this.LicenseKey.MaxLength = 40;
			this.LicenseKey.Name = "LicenseKey";
			this.LicenseKey.Size = new System.Drawing.Size(228, 20);
			this.LicenseKey.TabIndex = 18;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(30, 149);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(68, 13);
			this.label2.TabIndex = 17;
			this.label2.Text = "License Key:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(33, 122);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(65, 13);
			this.label8.TabIndex = 16;
			this.label8.Text = "Array Name:";
			this.label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// ExpirationDate
			// 
			this.ExpirationDate.AutoSize = true;
			this.ExpirationDate.Location = new System.Drawing.Point(104, 44);
			this.ExpirationDate.Name = "ExpirationDate";
			this.ExpirationDate.Size = new System.Drawing.Size(76, 13);
			this.ExpirationDate.TabIndex = 15;
			this.ExpirationDate.Text = "ExpirationDate";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(39, 44);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(59, 13);
			this.label4.TabIndex = 14;
			this.label4.Text = "Expires on:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// InstallDate
			// 
			this.InstallDate.AutoSize = true;
			this.InstallDate.Location = new System.Drawing.Point(104, 15);
			this.InstallDate.Name = "InstallDate";
			this.InstallDate.Size = new System.Drawing.Size(57, 13);
			this.InstallDate.TabIndex = 13;
			this.InstallDate.Text = "InstallDate";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(34, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 13);
			this.label1.TabIndex = 12;
			this.label1.Text = "Installed on:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// linkLabel2
			// 
			this.linkLabel2.AutoSize = true;
			this.linkLabel2.Location = new System.Drawing.Point(171, 93);
			this.linkLabel2.Name = "linkLabel2";
			this.linkLabel2.Size = new System.Drawing.Size(184, 13);
			this.linkLabel2.TabIndex = 28;
			this.linkLabel2.TabStop = true;
			this.linkLabel2.Text = "www.vendor.example/License";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(15, 93);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(154, 13);
			this.label5.TabIndex = 27;
			this.label5.Text = "To get a key for this array, visit:";
			// 
			// linkLabel1
			// 
			this.linkLabel1.AutoSize = true;
			this.linkLabel1.Location = new System.Drawing.Point(171, 67);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(172, 13);
			this.linkLabel1.TabIndex = 26;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "www.vendor.example/Store";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(19, 67);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(150, 13);
			this.label3.TabIndex = 25;
			this.label3.Text = "You can purchase licenses at:";
			// 
			// LicenseControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.linkLabel2);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.ArrayName);
			this.Controls.Add(this.LicenseKey);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.ExpirationDate);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.InstallDate);
			this.Controls.Add(this.label1);
			this.Name = "LicenseControl";
			this.Size = new System.Drawing.Size(380, 350);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		[ParamSetting]
		private System.Windows.Forms.TextBox LicenseKey;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label ExpirationDate;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label InstallDate;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox ArrayName;
		private System.Windows.Forms.LinkLabel linkLabel2;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.Label label3;

		protected override string SettingsGuid
		{
			get
			{
				return globals.SettingsGuid;
			}
		}

		public LicenseControl()
		{
			InitializeComponent();
			
			// Each link stores its own text as LinkData so the single shared handler can open
			// whichever link was clicked.
			this.linkLabel1.Links[0].LinkData = linkLabel1.Text;
			this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel_LinkClicked);
			this.linkLabel2.Links[0].LinkData = linkLabel2.Text;
			this.linkLabel2.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel_LinkClicked);
		}

		private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start(e.Link.LinkData.ToString());
		}

		public override void Initialize(FPCLib.IFPCVendorParametersSets vps)
		{
			base.Initialize(vps);
			int date = 0;
			FPCLib.IFPCVendorParametersSet vp = null;
			FPCLib.IFPCVendorParametersSets vps2 = null;
			try
			{
				// The first ten characters of the stored value are parsed as whole seconds since
				// 1970; if the lookup throws FileNotFoundException, date stays 0.
				vps2 = ISAParent.isaParentArray.VendorParametersSets;
				vp = vps2.Item(globals.FilterGuid);
				date = int.Parse(vp.get_Value("mFate").ToString().Substring(0, 10));
			}
			catch (FileNotFoundException)
			{
			}
			// Both COM references are released after the try block whether or not the lookup
			// succeeded, then nulled.
			if (null != vp)
			{
				UICommon.COMRelease.Release(vp); 
			    vp = null;
			}
			if (null != vps2)
			{
				UICommon.COMRelease.Release(vps2);
			    vps2 = null;
			}

			TimeSpan evalTime = new TimeSpan(0, 0, (int)globals.EvalSeconds);
			// LocalOffset is UTC minus local time, so subtracting it turns the UTC epoch time into
			// local time: in UTC+2 the offset is minus two hours and two hours are added. With
			// date 0, expire is the epoch in local time and the install date is thirty days before
			// it.
			TimeSpan LocalOffset = DateTime.UtcNow - DateTime.Now;
			expire = (new DateTime(1970, 1, 1)).Add(new TimeSpan(0, 0, date)).Subtract(LocalOffset);
			DateTime Installed = expire.Subtract(evalTime);

			this.InstallDate.Text = Installed.ToString();
			this.ArrayName.Text = GetKey();
			// Hooked only after expire is computed, so typing triggers CheckLicense against a real
			// expiry date.
			this.LicenseKey.TextChanged +=new EventHandler(LicenseKey_TextChanged);
			CheckLicense();
		}

		#region Event handlers

		private void LicenseKey_TextChanged(object sender, EventArgs e)
		{
			// Setting Text moves the caret, so its position is saved first and restored
			// afterwards.
			int oldstart = LicenseKey.SelectionStart;
			// Normalises the key, e.g. "ab-ol" becomes "AB-01"; the reassignment raises
			// TextChanged again, but that pass finds no change and does not reassign.
			string newLicense = 
				LicenseKey.Text.ToUpper().Replace('O', '0').Replace('L', '1');
			if (newLicense != LicenseKey.Text)
			{
				LicenseKey.Text = newLicense;
			}
			LicenseKey.SelectionStart = oldstart;
			CheckLicense();
		}

		#endregion

		/// <summary>
		/// The first two characters are a prefix. The rest, uppercased and with dashes removed,
		/// must equal Hash(prefix + uppercased GetKey()). A key shorter than two characters makes
		/// Substring throw, which leaves okay false. A match shows no expiry; otherwise the text
		/// depends on whether the current time is past expire.
		/// </summary>
		private void CheckLicense()
		{
			string prefix = "";
			string suffix = "";
			bool okay = false;
			try
			{
				prefix = LicenseKey.Text.Substring(0, 2);
				suffix = LicenseKey.Text.Substring(2).ToUpper().Replace("-", "");
				okay = (suffix == Hash(prefix + GetKey().ToUpper()));
			}
			catch (Exception){}
			if (okay)
			{
				ExpirationDate.Text = "License activated, no expiration";
			}
			else if (DateTime.Now > expire)
			{
				ExpirationDate.Text = expire.ToString() + " - Expired / Lab mode";
			}
			else
			{
				ExpirationDate.Text = expire.ToString() + " - Demo License";
			}
		}

		/// <summary>
		/// Returns the array name, with "-TMG" appended when the major version of the server at
		/// index 1 is above 6. For example, version "7.0.1" gives "Name-TMG" and "4.0" gives
		/// "Name".
		/// </summary>
		private string GetKey()
		{
			FPCLib.IFPCArray parentArray = ISAParent.isaParentArray as FPCLib.IFPCArray;
			string key = parentArray.Name;
			string isaVersion = ((FPCLib.IFPCServer)((FPCLib.IFPCServers)parentArray.Servers).Item(1)).ProductVersion;
			string[] Version = isaVersion.Split('.');
			string vSuffix = "";
			if (Version.Length > 0 && short.Parse(Version[0]) > 6)
			{
				vSuffix = "-TMG";
			}
			return key + vSuffix;
		} 

		/// <summary>
		/// LicenseGuid is prepended before hashing. MD5 yields 16 bytes, which become 32 uppercase
		/// hex characters, and Substring(20) keeps the last 12. A valid key suffix is therefore 12
		/// hex characters once its dashes are removed.
		/// </summary>
		private string Hash(string input)
		{
			input = globals.LicenseGuid + input;
			MD5CryptoServiceProvider Provider = new MD5CryptoServiceProvider();
			byte[] chars = UTF8Encoding.UTF8.GetBytes(input);
			chars = Provider.ComputeHash(chars);
			StringBuilder output = new StringBuilder();
			foreach (byte b in chars)
			{
				output.Append(b.ToString("x2").ToUpper());
			}
			return output.ToString().Substring(20);
		}
	}

	/// <summary>
	/// Lists the three sheet classes for the base installer class; RunInstaller lets installer
	/// tools pick this class up.
	/// </summary>
	[RegClass(typeof(ExtendPropertySheet),
	typeof(ExtendPolicyPropertySheet),
	typeof(LicensePropertySheet))
	]
	[RunInstaller(true)]
	public class InstallUtilSupport : UICommon.InstallUtilSupport
	{
	}

	[ExtendsMMCType(SnapInType.ArrayConfigurationAndMonitoring,
		"{0828ADE3-80DD-49E1-A2B5-ECCE1174B349}")]	// array policy
	[ControlClass(typeof(PropertyPageControl))]
	[ComVisible(true)]
	[Guid("22A62995-B03C-4ee8-BA77-D9B3ACF5EF1C"),
	 TitleAttribute("Settings")]
	public class ExtendPropertySheet : UICommon.ExtendPropertySheet
	{
		/// <summary>
		/// Same test as the license sheet, so the settings and license pages appear for the same
		/// filter.
		/// </summary>
		protected override bool CheckAddPage(
			FPCLib.IFPCPersist currentObject, FPCLib.IFPCPersist parentArray)
		{
			FPCLib.IFPCWebFilter f = currentObject as FPCLib.IFPCWebFilter;
			if (f == null)
			{
				return false;
			}

			if (f.Guid != globals.FilterGuid)
			{
				return false;
			}
			
			return true;
		}
	}

	[ExtendsMMCType(SnapInType.ArrayConfigurationAndMonitoring,
	"{9F1DBD83-12D1-408C-BD4C-6A5EFE4866D1}", // Web Policy Node
	"{69ABB525-260D-44A8-BA8A-5CA00B5232A8}") // TMG
	]
	[ControlClass(typeof(PolicyPropertyPageControl))]
	[ComVisible(true)]
	[Guid("6EF4DB49-F98B-4bf9-9971-400DFAF0D2A7"),
	 TitleAttribute("Captivate")]
	public class ExtendPolicyPropertySheet : UICommon.ExtendPropertySheet
	{
		/// <summary>
		/// Only allow rules can get the page; the rule type and protocols then decide.
		/// </summary>
		protected override bool CheckAddPage(
			FPCLib.IFPCPersist currentObject, FPCLib.IFPCPersist parentArray)
		{
			FPCLib.IFPCPolicyRule pr =
				currentObject as FPCLib.IFPCPolicyRule;

			if (pr == null)
			{
				return false;
			}

			if (pr.Action != FPCLib.FpcPolicyRuleActions.fpcPolicyRuleActionAllow)
			{
				return false;
			}

			return IsHTTPRuleOrHooked(pr, parentArray as FPCLib.IFPCArray);
		}

		// check whether it's an HTTP rule, or one that uses our application filter
		private bool IsHTTPRuleOrHooked(
			FPCLib.IFPCPolicyRule pr,
			FPCLib.IFPCArray parentArray)
		{
			using (Tracer trace = new Tracer())
			{
				FPCLib.IFPCRuleElements res = parentArray.RuleElements;
				FPCLib.IFPCProtocolDefinitions pds = res.ProtocolDefinitions;

				bool rv = false;

				// Access and server publishing rules are judged by their protocols, web publishing
				// rules always pass, and any other type returns false.
				if (pr.Type == FPCLib.FpcPolicyRuleTypes.fpcPolicyAccessRule ||
					pr.Type == FPCLib.FpcPolicyRuleTypes.fpcPolicyServerPublishingRule)
				{
					// for this check, we need to look at the protocols
					FPCLib.IFPCAccessProperties ap =
						pr.AccessProperties;
					FPCLib.IFPCRefs rs = ap.SpecifiedProtocols;
					// rv becomes true if any listed protocol is HTTP or HTTPS or has an
					// application filter named AppFilterGuid; nothing in the loop resets it to
					// false.
					foreach (FPCLib.FPCRef r in rs)
					{
						// HTTP or HTTPS? Good enough
						if (r.Name == "HTTP" || r.Name == "HTTPS")
						{
							rv = true;
						}
						else
						{
							// not HTTP, but if it uses our application
							// filter, that's good enough
							FPCLib.IFPCProtocolDefinition pd =
								pds.Item(r.Name);
							FPCLib.IFPCRefs afs = pd.ApplicationFilters;
							foreach (FPCLib.FPCRef af in afs)
							{
								if (af.Name == globals.AppFilterGuid)
								{
									rv = true;
								}
								COMRelease.Release(af);
							}
							COMRelease.Release(afs);
							afs = null;
							COMRelease.Release(pd);
							pd = null;
						}
						COMRelease.Release(r);
					}
					// the selected protocols may be an exception list
					switch (ap.ProtocolSelectionMethod)
					{
						// With "all IP traffic except", the list names excluded protocols, so the
						// result is inverted. A rule excluding HTTP yields false; one excluding
						// only unrelated protocols yields true.
						case FPCLib.FpcProtocolSelectionType.fpcAllIpTrafficExcept:
							rv = !rv;
							break;
						// All IP traffic includes HTTP, so the protocol list is ignored.
						case FPCLib.FpcProtocolSelectionType.fpcAllIpTraffic:
							rv = true;
							break;
					}
					COMRelease.Release(rs);
					rs = null;
					COMRelease.Release(ap);
					ap = null;
				}
				else if (pr.Type == FPCLib.FpcPolicyRuleTypes.fpcPolicyWebPublishingRule)
				{
				// if it's a web publishing rule, we just apply anyway
					rv = true;
				}
				// Released from inner to outer after use, matching the per-item releases inside
				// the loops.
				COMRelease.Release(pds);
				pds = null;
				COMRelease.Release(res);
				res = null;
				return rv;
			}
		}
	}
}
