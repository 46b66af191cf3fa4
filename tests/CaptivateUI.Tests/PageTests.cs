using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DrataVex;
using Interop.FPCLib;
using UICommon;
using Xunit;

namespace CaptivateUI.Tests
{
	public class PageTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test writes its own temp file.
		/// </summary>
		private readonly string path = Path.GetTempFileName();

		/// <summary>Writes an array holding body and loads it through the stand-in.</summary>
		private FPCArrayClass Load(string body, string version = "7.0.9193.540")
		{
			// The array always holds one server, whose version decides TMG or not, and two
			// protocol definitions. Only Guest Portal carries the application filter
			// globals.AppFilterGuid, so rules using it differ from rules using FTP or an undefined
			// HTTP.
			File.WriteAllText(path, "<Array Name='GUESTNET'><Server Name='FW1' ProductVersion='" + version + "' />" +
				"<ProtocolDefinition Name='FTP' /><ProtocolDefinition Name='Guest Portal'>" +
				"<ApplicationFilter Name='" + globals.AppFilterGuid + "' /></ProtocolDefinition>" + body + "</Array>");
			return FPCArrayClass.Load(path);
		}

		private static string Filter(string body)
		{
			return "<WebFilter Name='Captivate Filter' Guid='" + globals.FilterGuid + "'>" + body + "</WebFilter>";
		}

		private static string Settings(string values)
		{
			return "<VendorParametersSet Guid='" + globals.SettingsGuid + "'>" + values + "</VendorParametersSet>";
		}

		private static string Rule(string type, string action, string method, string protocol)
		{
			return string.Format("<PolicyRule Name='R' Type='{0}' Action='{1}' ProtocolSelectionMethod='{2}'>" +
				"<Protocol Name='{3}' /></PolicyRule>", type, action, method, protocol);
		}

		private static ISAUserControl Page(UICommon.ExtendPropertySheet sheet, FPCArrayClass array)
		{
			// The sheet is asked about the first web filter, or about the first policy rule when
			// there is no filter; First throws if the body holds neither. The array itself is
			// passed as the parent, which CreatePage casts to IFPCArray.
			IFPCPersist current = (IFPCPersist)array.WebFilters.FirstOrDefault() ?? array.PolicyRules.First();
			return sheet.CreatePage(current, array);
		}

		[Theory]
		[InlineData("7.0.9193.540", null, "GUESTNET-TMG", " - Expired / Lab mode")]
		[InlineData("6.0.3793.0", 10, "GUESTNET", " - Demo License")]
		public void LicensePage_ShowsArrayNameAndTrialState(string version, int? daysLeft, string name, string state)
		{
			// mFate is written as Unix seconds, a time daysLeft days from now; 10 gives now plus
			// 864000 seconds. It goes in a set keyed by FilterGuid on the array element itself.
			// With null, no set is written, and the test expects the expired state.
			string fate = daysLeft == null ? "" : "<VendorParametersSet Guid='" + globals.FilterGuid + "'><Value Name='mFate'>" +
				(long)(DateTime.UtcNow.AddDays(daysLeft.Value) - new DateTime(1970, 1, 1)).TotalSeconds + "</Value></VendorParametersSet>";
			ISAUserControl page = Page(new LicensePropertySheet(), Load(fate + Filter(""), version));

			Assert.Equal("License", page.Text);
			Assert.Equal(name, page.Controls["ArrayName"].Text);
			Assert.EndsWith(state, page.Controls["ExpirationDate"].Text);
		}

		[Fact]
		public void LicenseKey_IsNormalisedCheckedAndSavedOnApply()
		{
			ISAUserControl page = Page(new LicensePropertySheet(), Load(Filter("")));
			// Setting Text alone triggers the page's handling. The test expects the key
			// uppercased, with l read as 1 and o as 0.
			page.Controls["LicenseKey"].Text = "ab-lo12^";

			Assert.Equal("AB-1012^", page.Controls["LicenseKey"].Text);
			Assert.EndsWith(" - Expired / Lab mode", page.Controls["ExpirationDate"].Text);
			page.Apply();
			// Reloading from the file proves that Apply saved the key through Save() and not only
			// in memory.
			page = Page(new LicensePropertySheet(), FPCArrayClass.Load(path));
			Assert.Equal("AB-1012^", page.Controls["LicenseKey"].Text);
		}

		[Fact]
		public void SettingsPage_LoadsAndSavesTerms()
		{
			ISAUserControl page = Page(new DrataVex.ExtendPropertySheet(), Load(Filter(Settings("<Value Name='Terms'>Be kind</Value>"))));

			Assert.Equal("Settings", page.Text);
			Assert.Equal("Be kind", page.Controls["Terms"].Text);
			page.Controls["Terms"].Text = "Be fair";
			page.Apply();
			page = Page(new DrataVex.ExtendPropertySheet(), FPCArrayClass.Load(path));
			Assert.Equal("Be fair", page.Controls["Terms"].Text);
		}

		[Fact]
		public void FilterWithAnotherGuid_GetsNoPage()
		{
			// This is the only and therefore first web filter, and its Guid differs from
			// globals.FilterGuid, so both sheets must decline it and CreatePage returns null.
			FPCArrayClass array = Load("<WebFilter Name='Other' Guid='{00000000-2DD8-44e8-BC3E-DD7EE7749BCD}' />");

			Assert.Null(Page(new LicensePropertySheet(), array));
			Assert.Null(Page(new DrataVex.ExtendPropertySheet(), array));
		}

		[Theory]
		[InlineData("fpcPolicyAccessRule", "fpcPolicyRuleActionDeny", "fpcSpecifiedProtocols", "HTTP", false)]
		[InlineData("fpcPolicyAccessRule", "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", "HTTP", true)]
		[InlineData("fpcPolicyAccessRule", "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", "Guest Portal", true)]
		[InlineData("fpcPolicyAccessRule", "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", "FTP", false)]
		[InlineData("fpcPolicyAccessRule", "fpcPolicyRuleActionAllow", "fpcAllIpTrafficExcept", "HTTP", false)]
		[InlineData("fpcPolicyAccessRule", "fpcPolicyRuleActionAllow", "fpcAllIpTraffic", "FTP", true)]
		[InlineData("fpcPolicyWebPublishingRule", "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", "FTP", true)]
		public void CaptivatePage_IsOfferedWhereCheckAddPageSays(string type, string action, string method, string protocol, bool offered)
		{
			// Per the data, deny rules and rules naming only FTP or excluding traffic get no page.
			// Allowed rules on HTTP, Guest Portal or all traffic, and web publishing rules, do get
			// one.
			Assert.Equal(offered, Page(new ExtendPolicyPropertySheet(), Load(Rule(type, action, method, protocol))) != null);
		}

		[Theory]
		[InlineData("fpcPolicyAccessRule", "HTTP", false, false)]
		[InlineData("fpcPolicyAccessRule", "Guest Portal", false, true)]
		[InlineData("fpcPolicyWebPublishingRule", "FTP", true, false)]
		public void CaptivatePage_ShowsOncePerSessionAndWarningByRule(string type, string protocol, bool oncePerSession, bool warning)
		{
			ISAUserControl page = Page(new ExtendPolicyPropertySheet(), Load(Rule(type, "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", protocol)));
			((CheckBox)page.Controls["EnableTermSign"]).Checked = true;

			Assert.Equal("Captivate", page.Text);
			Assert.Equal(oncePerSession, page.Controls["OncePerSession"].Visible);
			Assert.Equal(warning, page.Controls["AppFilterWarning"].Visible);
		}

		[Fact]
		public void CaptivatePage_LoadsAndSavesBothCheckBoxes()
		{
			string rule = Rule("fpcPolicyWebPublishingRule", "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", "HTTP");
			// The set holds only OncePerSession, so reading EnableTermSign throws
			// FileNotFoundException inside Initialize and leaves that box unchecked.
			ISAUserControl page = Page(new ExtendPolicyPropertySheet(), Load(rule.Replace("</PolicyRule>", Settings("<Value Name='OncePerSession'>True</Value>") + "</PolicyRule>")));

			Assert.True(((CheckBox)page.Controls["OncePerSession"]).Checked);
			Assert.False(((CheckBox)page.Controls["EnableTermSign"]).Checked);
			((CheckBox)page.Controls["EnableTermSign"]).Checked = true;
			((CheckBox)page.Controls["OncePerSession"]).Checked = false;
			page.Apply();
			page = Page(new ExtendPolicyPropertySheet(), FPCArrayClass.Load(path));
			Assert.True(((CheckBox)page.Controls["EnableTermSign"]).Checked);
			Assert.False(((CheckBox)page.Controls["OncePerSession"]).Checked);
		}

		[Fact]
		public void Apply_AddsTheMissingSetNamedAfterTheFields()
		{
			ISAUserControl page = Page(new ExtendPolicyPropertySheet(), Load(Rule("fpcPolicyAccessRule", "fpcPolicyRuleActionAllow", "fpcSpecifiedProtocols", "HTTP")));
			page.Apply();

			// No set existed, so Apply added one with settings.Add and wrote both check boxes
			// under their field names. The stub stores them as the text "False".
			IFPCVendorParametersSet set = FPCArrayClass.Load(path).PolicyRules.First().VendorParametersSets.Item(globals.SettingsGuid);
			Assert.Equal("False", set.get_Value("EnableTermSign"));
			Assert.Equal("False", set.get_Value("OncePerSession"));
		}
	}
}
