// Stand-in for Interop.FPCLib, the COM interop of ISA Server's administration library, which cannot
// be had here. It holds only the types and members that CaptivateUI and its console call. Every
// object is an element of one XML file, the array's stored configuration, and Save() writes that file
// back. As in COM, Item(...) of something absent throws FileNotFoundException, and Item(1) is the first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Interop.FPCLib
{
	public enum FpcPolicyRuleActions { fpcPolicyRuleActionAllow, fpcPolicyRuleActionDeny }

	public enum FpcPolicyRuleTypes { fpcPolicyAccessRule, fpcPolicyServerPublishingRule, fpcPolicyWebPublishingRule }

	public enum FpcProtocolSelectionType { fpcAllIpTraffic, fpcSpecifiedProtocols, fpcAllIpTrafficExcept }

	public interface IFPCPersist
	{
		IFPCVendorParametersSets VendorParametersSets { get; }
		void Save();
	}

	public interface IFPCArray : IFPCPersist
	{
		string Name { get; }
		IFPCServers Servers { get; }
		IFPCRuleElements RuleElements { get; }
	}

	public interface IFPCWebFilter : IFPCPersist
	{
		string Guid { get; }
	}

	public interface IFPCPolicyRule : IFPCPersist
	{
		FpcPolicyRuleActions Action { get; }
		FpcPolicyRuleTypes Type { get; }
		IFPCAccessProperties AccessProperties { get; }
	}

	public interface IFPCAccessProperties
	{
		FpcProtocolSelectionType ProtocolSelectionMethod { get; }
		IFPCRefs SpecifiedProtocols { get; }
	}

	public interface IFPCRef
	{
		string Name { get; }
	}

	public interface FPCRef : IFPCRef { }

	public interface IFPCRefs : IEnumerable { }

	public interface IFPCServers
	{
		IFPCServer Item(int index);
	}

	public interface IFPCServer
	{
		string ProductVersion { get; }
	}

	public interface IFPCRuleElements
	{
		IFPCProtocolDefinitions ProtocolDefinitions { get; }
	}

	public interface IFPCProtocolDefinitions
	{
		IFPCProtocolDefinition Item(string name);
	}

	public interface IFPCProtocolDefinition
	{
		IFPCRefs ApplicationFilters { get; }
	}

	public interface IFPCVendorParametersSets
	{
		IFPCVendorParametersSet Item(string guid);
		IFPCVendorParametersSet Add(string guid);
	}

	public interface IFPCVendorParametersSet
	{
		object get_Value(string name);
		void set_Value(string name, object value);
	}

	/// <summary>An element of the configuration file.</summary>
	public class FPCObjectClass
	{
		protected readonly XElement element;

		public FPCObjectClass(XElement element)
		{
			this.element = element;
		}

		public string Name
		{
			get { return (string)element.Attribute("Name"); }
		}

		/// <summary>The child element whose attribute key has this value, or null.</summary>
		protected XElement Find(string tag, string key, string value)
		{
			return element.Elements(tag).FirstOrDefault(
				e => string.Equals((string)e.Attribute(key), value, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The child element as COM's Item(...) finds it: absent, it throws.</summary>
		protected XElement Child(string tag, string key, string value)
		{
			XElement child = Find(tag, key, value);
			if (child == null)
			{
				throw new FileNotFoundException(tag + " " + value + " was not found.");
			}
			return child;
		}

		protected T Enum<T>(string attribute)
		{
			return (T)System.Enum.Parse(typeof(T), (string)element.Attribute(attribute));
		}
	}

	/// <summary>An object with vendor parameters that Save() stores: the array, a web filter, a rule.</summary>
	public class FPCPersistClass : FPCObjectClass, IFPCPersist
	{
		public FPCPersistClass(XElement element) : base(element) { }

		public IFPCVendorParametersSets VendorParametersSets
		{
			get { return new FPCVendorParametersSetsClass(element); }
		}

		public void Save()
		{
			element.Document.Save(element.Document.Annotation<string>());
		}
	}

	public class FPCArrayClass : FPCPersistClass, IFPCArray, IFPCServers, IFPCRuleElements, IFPCProtocolDefinitions
	{
		/// <summary>Loads the array from its configuration file, which Save() writes back.</summary>
		public static FPCArrayClass Load(string path)
		{
			XDocument document = XDocument.Load(path);
			document.AddAnnotation(Path.GetFullPath(path));
			return new FPCArrayClass(document.Root);
		}

		public FPCArrayClass(XElement element) : base(element) { }

		public IEnumerable<IFPCWebFilter> WebFilters
		{
			get { return element.Elements("WebFilter").Select(e => new FPCWebFilterClass(e)); }
		}

		public IEnumerable<IFPCPolicyRule> PolicyRules
		{
			get { return element.Elements("PolicyRule").Select(e => new FPCPolicyRuleClass(e)); }
		}

		public IFPCServers Servers
		{
			get { return this; }
		}

		public IFPCServer Item(int index)
		{
			XElement server = element.Elements("Server").ElementAtOrDefault(index - 1);
			if (server == null)
			{
				throw new FileNotFoundException("Server " + index + " was not found.");
			}
			return new FPCServerClass(server);
		}

		public IFPCRuleElements RuleElements
		{
			get { return this; }
		}

		public IFPCProtocolDefinitions ProtocolDefinitions
		{
			get { return this; }
		}

		public IFPCProtocolDefinition Item(string name)
		{
			return new FPCProtocolDefinitionClass(Child("ProtocolDefinition", "Name", name));
		}
	}

	public class FPCServerClass : FPCObjectClass, IFPCServer
	{
		public FPCServerClass(XElement element) : base(element) { }

		public string ProductVersion
		{
			get { return (string)element.Attribute("ProductVersion"); }
		}
	}

	public class FPCWebFilterClass : FPCPersistClass, IFPCWebFilter
	{
		public FPCWebFilterClass(XElement element) : base(element) { }

		public string Guid
		{
			get { return (string)element.Attribute("Guid"); }
		}
	}

	public class FPCPolicyRuleClass : FPCPersistClass, IFPCPolicyRule, IFPCAccessProperties
	{
		public FPCPolicyRuleClass(XElement element) : base(element) { }

		public FpcPolicyRuleActions Action
		{
			get { return Enum<FpcPolicyRuleActions>("Action"); }
		}

		public FpcPolicyRuleTypes Type
		{
			get { return Enum<FpcPolicyRuleTypes>("Type"); }
		}

		public IFPCAccessProperties AccessProperties
		{
			get { return this; }
		}

		public FpcProtocolSelectionType ProtocolSelectionMethod
		{
			get { return Enum<FpcProtocolSelectionType>("ProtocolSelectionMethod"); }
		}

		public IFPCRefs SpecifiedProtocols
		{
			get { return new FPCRefsClass(element.Elements("Protocol")); }
		}
	}

	public class FPCProtocolDefinitionClass : FPCObjectClass, IFPCProtocolDefinition
	{
		public FPCProtocolDefinitionClass(XElement element) : base(element) { }

		public IFPCRefs ApplicationFilters
		{
			get { return new FPCRefsClass(element.Elements("ApplicationFilter")); }
		}
	}

	public class FPCRefClass : FPCObjectClass, FPCRef
	{
		public FPCRefClass(XElement element) : base(element) { }
	}

	public class FPCRefsClass : IFPCRefs
	{
		private readonly IEnumerable<XElement> elements;

		public FPCRefsClass(IEnumerable<XElement> elements)
		{
			this.elements = elements;
		}

		public IEnumerator GetEnumerator()
		{
			return elements.Select(e => new FPCRefClass(e)).GetEnumerator();
		}
	}

	public class FPCVendorParametersSetsClass : FPCObjectClass, IFPCVendorParametersSets
	{
		public FPCVendorParametersSetsClass(XElement element) : base(element) { }

		public IFPCVendorParametersSet Item(string guid)
		{
			return new FPCVendorParametersSetClass(Child("VendorParametersSet", "Guid", guid));
		}

		public IFPCVendorParametersSet Add(string guid)
		{
			XElement set = new XElement("VendorParametersSet", new XAttribute("Guid", guid));
			element.Add(set);
			return new FPCVendorParametersSetClass(set);
		}
	}

	public class FPCVendorParametersSetClass : FPCObjectClass, IFPCVendorParametersSet
	{
		public FPCVendorParametersSetClass(XElement element) : base(element) { }

		public object get_Value(string name)
		{
			return Child("Value", "Name", name).Value;
		}

		public void set_Value(string name, object value)
		{
			XElement setting = Find("Value", "Name", name);
			if (setting == null)
			{
				setting = new XElement("Value", new XAttribute("Name", name));
				element.Add(setting);
			}
			// This stub stores every value as its ToString() text, so get_Value returns a string
			// (a bool comes back as "True" or "False"), unlike the COM set, which keeps the
			// value's variant type; Convert.ToBoolean in Initialize accepts both.
			setting.Value = value.ToString();
		}
	}
}
