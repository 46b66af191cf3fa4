using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Interop.FPCLib;

namespace UICommon
{
	public enum SnapInType
	{
		ArrayConfigurationAndMonitoring
	}

	/// <summary>The MMC node types whose property sheets the class extends.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ExtendsMMCTypeAttribute : Attribute
	{
		public readonly SnapInType SnapIn;
		public readonly string[] NodeTypes;

		public ExtendsMMCTypeAttribute(SnapInType snapIn, params string[] nodeTypes)
		{
			SnapIn = snapIn;
			NodeTypes = nodeTypes;
		}
	}

	/// <summary>The ISAUserControl that a property sheet shows as its page.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ControlClassAttribute : Attribute
	{
		public readonly Type ControlType;

		public ControlClassAttribute(Type controlType)
		{
			ControlType = controlType;
		}
	}

	/// <summary>The page's title.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TitleAttribute : Attribute
	{
		public readonly string Title;

		public TitleAttribute(string title)
		{
			Title = title;
		}
	}

	/// <summary>A TextBox or CheckBox that is stored as a setting named after the field.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ParamSettingAttribute : Attribute
	{
	}

	/// <summary>The property sheets that the installer registers.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class RegClassAttribute : Attribute
	{
		public readonly Type[] Types;

		public RegClassAttribute(params Type[] types)
		{
			Types = types;
		}
	}

	public static class COMRelease
	{
		public static void Release(object o)
		{
			if (o != null && Marshal.IsComObject(o))
			{
				Marshal.ReleaseComObject(o);
			}
		}
	}

	/// <summary>Traces entering its caller, and leaving it when disposed.</summary>
	public sealed class Tracer : IDisposable
	{
		private readonly string caller;

		public Tracer([CallerMemberName] string caller = "")
		{
			this.caller = caller;
			Trace.WriteLine("Enter " + caller);
		}

		public void Dispose()
		{
			Trace.WriteLine("Leave " + caller);
		}
	}

	/// <summary>A property sheet extension: the console asks it for a page on each object it opens.</summary>
	public abstract class ExtendPropertySheet
	{
		public IFPCPersist isaCurrentObject;
		public IFPCArray isaParentArray;

		protected abstract bool CheckAddPage(IFPCPersist currentObject, IFPCPersist parentArray);

		/// <summary>The page for this object, or null where the sheet adds none.</summary>
		public ISAUserControl CreatePage(IFPCPersist currentObject, IFPCPersist parentArray)
		{
			if (!CheckAddPage(currentObject, parentArray))
			{
				return null;
			}
			isaCurrentObject = currentObject;
			isaParentArray = (IFPCArray)parentArray;
			Type type = GetType();
			ControlClassAttribute control = (ControlClassAttribute)Attribute.GetCustomAttribute(type, typeof(ControlClassAttribute));
			ISAUserControl page = (ISAUserControl)Activator.CreateInstance(control.ControlType);
			page.Text = ((TitleAttribute)Attribute.GetCustomAttribute(type, typeof(TitleAttribute))).Title;
			page.ISAParent = this;
			page.Initialize(currentObject.VendorParametersSets);
			return page;
		}
	}

	/// <summary>A page whose [ParamSetting] fields load from, and save to, the vendor parameters set SettingsGuid.</summary>
	public abstract class ISAUserControl : UserControl
	{
		public ExtendPropertySheet ISAParent;
		private IFPCVendorParametersSets settings;

		protected abstract string SettingsGuid { get; }

		private IEnumerable<FieldInfo> ParamSettings()
		{
			return GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(f => f.IsDefined(typeof(ParamSettingAttribute), false));
		}

		/// <summary>Loads the settings; a missing set or value leaves the control as it is.</summary>
		public virtual void Initialize(IFPCVendorParametersSets vps)
		{
			settings = vps;
			IFPCVendorParametersSet set;
			try
			{
				set = vps.Item(SettingsGuid);
			}
			catch (FileNotFoundException)
			{
				return;
			}
			foreach (FieldInfo field in ParamSettings())
			{
				Control control = (Control)field.GetValue(this);
				try
				{
					object value = set.get_Value(field.Name);
					if (control is CheckBox)
					{
						((CheckBox)control).Checked = Convert.ToBoolean(value);
					}
					else
					{
						control.Text = value.ToString();
					}
				}
				catch (FileNotFoundException)
				{
				}
			}
			COMRelease.Release(set);
		}

		/// <summary>Writes the settings, adding the set when it is missing, and saves the object.</summary>
		public void Apply()
		{
			IFPCVendorParametersSet set;
			try
			{
				set = settings.Item(SettingsGuid);
			}
			catch (FileNotFoundException)
			{
				set = settings.Add(SettingsGuid);
			}
			foreach (FieldInfo field in ParamSettings())
			{
				Control control = (Control)field.GetValue(this);
				CheckBox box = control as CheckBox;
				set.set_Value(field.Name, box != null ? (object)box.Checked : control.Text);
			}
			COMRelease.Release(set);
			ISAParent.isaCurrentObject.Save();
		}
	}

	/// <summary>Registers each [RegClass] property sheet for the MMC node types it extends, as installutil runs it.</summary>
	public class InstallUtilSupport : Installer
	{
		private static string PropertySheets(string nodeType)
		{
			return @"SOFTWARE\Microsoft\MMC\NodeTypes\" + nodeType + @"\Extensions\PropertySheet";
		}

		private Type[] Sheets()
		{
			return ((RegClassAttribute)Attribute.GetCustomAttribute(GetType(), typeof(RegClassAttribute))).Types;
		}

		private static string Clsid(Type sheet)
		{
			return sheet.GUID.ToString("B").ToUpper();
		}

		private static string[] NodeTypesOf(Type sheet)
		{
			return ((ExtendsMMCTypeAttribute)Attribute.GetCustomAttribute(sheet, typeof(ExtendsMMCTypeAttribute))).NodeTypes;
		}

		private bool uninstalling;

		// Mono's installutil, given /u, calls OnBeforeUninstall, then Install, then OnAfterUninstall.
		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			uninstalling = true;
			base.OnBeforeUninstall(savedState);
		}

		public override void Install(IDictionary stateSaver)
		{
			if (uninstalling)
			{
				Unregister();
				return;
			}
			base.Install(stateSaver);
			foreach (Type sheet in Sheets())
			{
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsid(sheet) + @"\InprocServer32"))
				{
					key.SetValue("", "mscoree.dll");
					key.SetValue("Class", sheet.FullName);
					key.SetValue("Assembly", sheet.Assembly.FullName);
					key.SetValue("CodeBase", sheet.Assembly.CodeBase);
				}
				string title = ((TitleAttribute)Attribute.GetCustomAttribute(sheet, typeof(TitleAttribute))).Title;
				foreach (string node in NodeTypesOf(sheet))
				{
					using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PropertySheets(node)))
					{
						key.SetValue(Clsid(sheet), title);
					}
				}
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
			Unregister();
		}

		private void Unregister()
		{
			foreach (Type sheet in Sheets())
			{
				Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + Clsid(sheet), false);
				foreach (string node in NodeTypesOf(sheet))
				{
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PropertySheets(node), true))
					{
						if (key != null)
						{
							key.DeleteValue(Clsid(sheet), false);
						}
					}
				}
			}
		}
	}
}
