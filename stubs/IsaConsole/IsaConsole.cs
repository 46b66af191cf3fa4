// Stand-in for the ISA Server Management console (an MMC snap-in), the host that loads CaptivateUI and
// cannot run here. It lists the array's web filters and policy rules; opening one shows the property
// pages that the extensions registered by installutil give it, found in the registry as MMC finds them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Interop.FPCLib;
using Microsoft.Win32;
using UICommon;

namespace IsaConsole
{
	public class ConsoleForm : Form
	{
		private readonly FPCArrayClass array;
		private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(new ConsoleForm(FPCArrayClass.Load(args[0])));
		}

		public ConsoleForm(FPCArrayClass array)
		{
			this.array = array;
			Text = "ISA Server Management - " + array.Name;
			list.Items.AddRange(array.WebFilters.Concat<object>(array.PolicyRules).ToArray());
			list.DoubleClick += delegate
			{
				if (list.SelectedItem != null)
				{
					Open((FPCPersistClass)list.SelectedItem);
				}
			};
			Controls.Add(list);
		}

		/// <summary>The MMC node type of a web filter, or of a policy rule in this product version.</summary>
		private string NodeType(FPCPersistClass item)
		{
			if (item is IFPCWebFilter)
			{
				return "{0828ADE3-80DD-49E1-A2B5-ECCE1174B349}";
			}
			bool tmg = int.Parse(array.Servers.Item(1).ProductVersion.Split('.')[0]) > 6;
			return tmg ? "{69ABB525-260D-44A8-BA8A-5CA00B5232A8}" : "{9F1DBD83-12D1-408C-BD4C-6A5EFE4866D1}";
		}

		/// <summary>Shows the object's property sheet: a tab for each page the registered extensions give.</summary>
		private void Open(FPCPersistClass item)
		{
			List<ISAUserControl> pages = new List<ISAUserControl>();
			TabControl tabs = new TabControl { Dock = DockStyle.Fill };
			string extensions = @"SOFTWARE\Microsoft\MMC\NodeTypes\" + NodeType(item) + @"\Extensions\PropertySheet";
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(extensions))
			{
				foreach (string clsid in key == null ? new string[0] : key.GetValueNames())
				{
					using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
					{
						Assembly assembly = Assembly.LoadFrom((string)server.GetValue("CodeBase"));
						ExtendPropertySheet sheet = (ExtendPropertySheet)assembly.CreateInstance((string)server.GetValue("Class"));
						ISAUserControl page = sheet.CreatePage(item, array);
						if (page != null)
						{
							pages.Add(page);
							TabPage tab = new TabPage(page.Text);
							tab.Controls.Add(page);
							tabs.TabPages.Add(tab);
						}
					}
				}
			}

			Form dialog = new Form { Text = item.Name + " Properties", ClientSize = new Size(400, 430) };
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			Button apply = new Button { Text = "Apply" };
			EventHandler applyAll = delegate { pages.ForEach(page => page.Apply()); };
			ok.Click += applyAll;
			apply.Click += applyAll;
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			buttons.Controls.AddRange(new Control[] { apply, cancel, ok });
			dialog.Controls.Add(tabs);
			dialog.Controls.Add(buttons);
			dialog.AcceptButton = ok;
			dialog.CancelButton = cancel;
			dialog.ShowDialog(this);
		}
	}
}
