/*
 * Runs InstallUtilSupport's Install and then Uninstall against a Mono file registry redirected to
 * a fresh temp folder. It checks that each of three property sheets is registered under its MMC
 * node type with its title, and under its CLSID with its class and assembly path. It then checks
 * that uninstalling removes both.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CaptivateUI.Tests
{
	public class InstallTests
	{
		[Fact]
		public void Install_RegistersTheThreeSheetsAndUninstallRemovesThem()
		{
			string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			// Set before any registry call, so every key lands in this empty folder and not in the
			// machine's own registry store.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			// Columns: MMC node type, sheet CLSID, page title, class name in DrataVex.
			string[,] sheets = {
				{ "{0828ADE3-80DD-49E1-A2B5-ECCE1174B349}", "{22A62995-B03C-4EE8-BA77-D9B3ACF5EF1D}", "License", "LicensePropertySheet" },
				{ "{0828ADE3-80DD-49E1-A2B5-ECCE1174B349}", "{22A62995-B03C-4EE8-BA77-D9B3ACF5EF1C}", "Settings", "ExtendPropertySheet" },
				{ "{69ABB525-260D-44A8-BA8A-5CA00B5232A8}", "{6EF4DB49-F98B-4BF9-9971-400DFAF0D2A7}", "Captivate", "ExtendPolicyPropertySheet" } };
			DrataVex.InstallUtilSupport installer = new DrataVex.InstallUtilSupport();

			installer.Install(new Hashtable());
			// Install must have created files under the temp folder, which shows the redirect took
			// effect.
			Assert.StartsWith(registry, Directory.GetDirectories(registry)[0]);
			for (int i = 0; i < sheets.GetLength(0); i++)
			{
				string node = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MMC\NodeTypes\" + sheets[i, 0] + @"\Extensions\PropertySheet";
				string server = @"HKEY_CLASSES_ROOT\CLSID\" + sheets[i, 1] + @"\InprocServer32";
				Assert.Equal(sheets[i, 2], Registry.GetValue(node, sheets[i, 1], null));
				Assert.Equal("DrataVex." + sheets[i, 3], Registry.GetValue(server, "Class", null));
				Assert.EndsWith("/CaptivateUI.dll", (string)Registry.GetValue(server, "CodeBase", null));
			}

			installer.Uninstall(new Hashtable());
			for (int i = 0; i < sheets.GetLength(0); i++)
			{
				// Unregister deletes only the CLSID value and leaves the PropertySheet key, so the
				// test checks that the value is gone. The whole CLSID key, by contrast, was
				// deleted as a tree.
				Assert.Null(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MMC\NodeTypes\" + sheets[i, 0] + @"\Extensions\PropertySheet", sheets[i, 1], null));
				Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + sheets[i, 1]));
			}
		}
	}
}
