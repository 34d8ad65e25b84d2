/*
 * Checks whether the .Net Framework version chosen in VersionRequired is installed by reading the
 * v4 Full setup key under HKLM. It reports AlreadyInstalled or Required, and a Required result
 * carries a translated message and a download link. Name and Status build "dotnet_" translation
 * keys from the enum member name, and TranslatableStrings registers those same keys with English
 * defaults. Prepare copies the configuration and this assembly into the archive directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;
using SharpSetup.Base;
using SharpSetup.Prerequisites.Base;

namespace DotNetVersion
{
	/// <summary>
	/// Prerequisite checking for a minimum installed .Net Framework version
	/// </summary>
	[XmlRoot("prerequisiteObject", Namespace = "http://sharpsetup.eu/schemas/prerequisite/2011")]
	[PrerequisiteId("dotnetVersion", "Dotnet")]
	public class DotnetPrerequisite : PrerequisiteBase
	{
		/// <summary>
		/// The enum member name also forms translation keys: Net45, for example, becomes
		/// "dotnet_Net45" in Name and Status.
		/// </summary>
		[Category("Check")]
		[Description("Version of .Net Framework Version to check for.")]
		[TypeConverter(typeof(DescriptionAttributeEnumTypeConverter_DotnetVersion))]
		public DotnetVersion VersionRequired { get; set; }

		/// <summary>
		/// English default names per version, which TranslatableStrings turns into "dotnet_" keys.
		/// </summary>
		private Dictionary<DotnetVersion, string> _versionNames = new Dictionary<DotnetVersion, string>();
		
		/// <summary>
		/// Links appended to the Required message. Each case in Status indexes its own entry here.
		/// </summary>
		private Dictionary<DotnetVersion, string> _downloadUrls = new Dictionary<DotnetVersion, string>();

		/// <summary>
		/// Creates a new DotnetPrerequisite instance
		/// </summary>
		public DotnetPrerequisite()
		{
			_versionNames.Add(DotnetVersion.Net40, "Microsoft .Net Framework 4.0");
			_versionNames.Add(DotnetVersion.Net45, "Microsoft .Net Framework 4.5");
            _versionNames.Add(DotnetVersion.Net461, "Microsoft .Net Framework 4.6.1");

            _downloadUrls.Add(DotnetVersion.Net40, "http://go.microsoft.com/fwlink/?LinkId=247729");
			_downloadUrls.Add(DotnetVersion.Net45, "http://go.microsoft.com/fwlink/?LinkId=223704");
            _downloadUrls.Add(DotnetVersion.Net461, "https://dotnet.microsoft.com/download/dotnet-framework/thank-you/net461-web-installer");
        }

		public override void Prepare()
		{
			// Saves the configuration as Name + ".sspf" in the archive directory, then copies the
			// running assembly beside it, overwriting any earlier copy.
			Configuration.Xml.Save(Path.Combine(Configuration.Context.ArchiveDirectory, Configuration.Name + ".sspf"));
			File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(Configuration.Context.ArchiveDirectory, Path.GetFileName(Assembly.GetExecutingAssembly().Location)), true);
		}
	
		public override void Download()
		{
		}

		public override void Install()
		{
		}

		[Browsable(false)]
		public override string Name
		{
			// Fills the "Min_Dotnet_Version" template with the version's translated name. For
			// Net461 the inner key is "dotnet_Net461".
			get { return string.Format(Configuration.GetTranslationOrDefault("Min_Dotnet_Version"), Configuration.GetTranslationOrDefault("dotnet_" + VersionRequired)); }
		}

		[Browsable(false)]
		public override PrerequisiteStatus Status
		{
			get
			{
				// Stays 0 when the key is missing. TryParse also writes 0 when the value fails to
				// parse, and each case treats 0 as not installed.
				int intVersion = 0;
				// This is null when the v4 Full key is absent. It is opened here and closed only
				// after the switch has read its value.
				RegistryKey installedVersions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full");
				// Returned with no type or description set if VersionRequired matches no case.
				PrerequisiteStatus returnValue = new PrerequisiteStatus();
				switch (this.VersionRequired)
				{
                    case DotnetVersion.Net40:
                        // For 4.0 any nonzero Install value counts: Install = 1 gives
                        // AlreadyInstalled, while a missing value gives Required.
                        if (installedVersions != null)
                            int.TryParse(installedVersions.GetValue("Install", "0").ToString(), out intVersion);
                        if (intVersion == 0)
                        {
                            returnValue.Type = PrerequisiteStatusType.Required;
                            returnValue.Description = string.Format(Configuration.GetTranslationOrDefault("Min_Required_Version"), Configuration.GetTranslationOrDefault("dotnet_" + VersionRequired)) + Environment.NewLine + _downloadUrls[DotnetVersion.Net40];
                        }
                        else
                        {
                            returnValue.Type = PrerequisiteStatusType.AlreadyInstalled;
                            returnValue.Description = string.Format(Configuration.GetTranslationOrDefault("Dotnet_AlreadyInstalled"), "Microsoft .Net Framework 4.0 Full Profile");
                        }
                        break;
                        
					case DotnetVersion.Net45:
						// 4.5 is judged by the Release number, so a Release of 377810 or a missing
						// key gives Required.
						if (installedVersions != null)
							int.TryParse(installedVersions.GetValue("Release", "0").ToString(), out intVersion);
						if (intVersion < 377811)
						{
							returnValue.Type = PrerequisiteStatusType.Required;
							returnValue.Description = string.Format(Configuration.GetTranslationOrDefault("Min_Required_Version"), Configuration.GetTranslationOrDefault("dotnet_" + VersionRequired)) + Environment.NewLine + _downloadUrls[DotnetVersion.Net45];
						}
						else
						{
							returnValue.Type = PrerequisiteStatusType.AlreadyInstalled;
							returnValue.Description = string.Format(Configuration.GetTranslationOrDefault("Dotnet_AlreadyInstalled"), "Microsoft .Net Framework 4.5");
						}
						break;
					case DotnetVersion.Net461:
						if (installedVersions != null)
							int.TryParse(installedVersions.GetValue("Release", "0").ToString(), out intVersion);
						// Release values below 394254, the lowest of 4.6.1, count as not installed.
						if (intVersion < 394254)
						{
							returnValue.Type = PrerequisiteStatusType.Required;
							returnValue.Description = string.Format(Configuration.GetTranslationOrDefault("Min_Required_Version"), Configuration.GetTranslationOrDefault("dotnet_" + VersionRequired)) + Environment.NewLine + _downloadUrls[DotnetVersion.Net461];
						}
						else
						{
							returnValue.Type = PrerequisiteStatusType.AlreadyInstalled;
							returnValue.Description = string.Format(Configuration.GetTranslationOrDefault("Dotnet_AlreadyInstalled"), "Microsoft .Net Framework 4.6.1");
						}
						break;
				}

				if (installedVersions != null)
					installedVersions.Close();
				return returnValue;
			}
		}

		[Browsable(false)]
		public override IDictionary<string, string> TranslatableStrings
		{
			get
			{
				// Starts from the base class strings. The indexer overwrites the three fixed
				// templates, while the per-version names are added with Add.
				IDictionary<string, string> returnValue = base.TranslatableStrings;
				returnValue["Dotnet_AlreadyInstalled"] = "{0} is already installed on this computer.";
				returnValue["Min_Dotnet_Version"] = "Minumun required Microsoft .Net Framework Version ({0})";
				returnValue["Min_Required_Version"] = "This program requires at least {0}.";
				
				foreach (var kvp in _versionNames)
					returnValue.Add("dotnet_" + kvp.Key, kvp.Value);

				return returnValue;
			}
		}

		/// <summary>
		/// Binds the generic enum converter to DotnetVersion so it can be named in the
		/// TypeConverter attribute on VersionRequired.
		/// </summary>
		private class DescriptionAttributeEnumTypeConverter_DotnetVersion : DescriptionAttributeEnumTypeConverter<DotnetVersion>
		{
			public DescriptionAttributeEnumTypeConverter_DotnetVersion()
			{
			}
		}
	}

	/// <summary>
	/// Each member carries a display text in Description, and the member name itself feeds the
	/// "dotnet_" translation keys.
	/// </summary>
	public enum DotnetVersion
	{
		[Description("Microsoft .Net Framework 4.0 Full Profile")]
        Net40,
        [Description("Microsoft .Net Framework 4.5")]
		Net45,
		[Description("Microsoft .Net Framework 4.6.1")]
        Net461,
    }
}
