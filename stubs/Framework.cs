// Stand-in for the installer framework that the plug-in plugs into; no package registry serves it.
// It holds only the members that src/DotnetPrerequisite.cs, the example and the tests call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace SharpSetup.Base
{
	/// <summary>
	/// Shows each value of the enum T as the text of its [Description] and turns that text back into the value.
	/// </summary>
	public class DescriptionAttributeEnumTypeConverter<T> : EnumConverter
	{
		public DescriptionAttributeEnumTypeConverter()
			: base(typeof(T))
		{
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is T)
			{
				DescriptionAttribute description = typeof(T).GetField(value.ToString()).GetCustomAttribute<DescriptionAttribute>();
				if (description != null)
					return description.Description;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				DescriptionAttribute description = field.GetCustomAttribute<DescriptionAttribute>();
				if (description != null && description.Description == value as string)
					return field.GetValue(null);
			}
			return base.ConvertFrom(context, culture, value);
		}
	}
}

namespace SharpSetup.Prerequisites.Base
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PrerequisiteIdAttribute : Attribute
	{
		public PrerequisiteIdAttribute(string id, string name)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; private set; }
		public string Name { get; private set; }
	}

	public abstract class PrerequisiteBase
	{
		[XmlIgnore]
		public PrerequisiteConfiguration Configuration { get; set; }

		public abstract void Prepare();
		public abstract void Download();
		public abstract void Install();
		public abstract string Name { get; }
		public abstract PrerequisiteStatus Status { get; }

		[XmlIgnore]
		public virtual IDictionary<string, string> TranslatableStrings
		{
			get { return new Dictionary<string, string>(); }
		}
	}

	public class PrerequisiteConfiguration
	{
		public string Name { get; set; }
		public XmlDocument Xml { get; set; }
		public PrerequisiteContext Context { get; set; }
		public PrerequisiteBase Prerequisite { get; set; }
		public IDictionary<string, string> Translations { get; } = new Dictionary<string, string>();

		/// <summary>
		/// The setup's own translation of the key, else the prerequisite's default text.
		/// </summary>
		public string GetTranslationOrDefault(string key)
		{
			string text;
			return Translations.TryGetValue(key, out text) ? text : Prerequisite.TranslatableStrings[key];
		}
	}

	public class PrerequisiteContext
	{
		public string ArchiveDirectory { get; set; }
	}

	public class PrerequisiteStatus
	{
		public PrerequisiteStatusType Type { get; set; }
		public string Description { get; set; }
	}

	public enum PrerequisiteStatusType
	{
		Required,
		AlreadyInstalled,
	}
}
