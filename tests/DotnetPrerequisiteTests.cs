/*
 * Tests the .NET Framework prerequisite plug-in with xUnit. The status facts run only under Mono,
 * whose registry is moved into a temporary folder; each Status call wipes and rebuilds the v4\Full
 * key, then reads Status from a fresh prerequisite. The other facts cover the translated Name, the
 * set of TranslatableStrings keys, Prepare's output in the archive folder, the XML round trip and
 * the designer's converter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using SharpSetup.Prerequisites.Base;
using Xunit;

namespace DotNetVersion.Tests
{
	public class DotnetPrerequisiteTests
	{
		/// <summary>
		/// The HKLM key whose Install, Release and Version values the status facts write.
		/// </summary>
		private const string FullKey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full";

		/// <summary>
		/// The static constructor runs before any fact touches Registry, so Mono sees the variable
		/// in time. The random folder gives each test run an empty HKLM.
		/// </summary>
		static DotnetPrerequisiteTests()
		{
			// Mono reads this once, at the first registry access: HKLM then lives in a fresh folder.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
		}

		/// <summary>
		/// Configuration.Prerequisite points back at the object so GetTranslationOrDefault can fall
		/// back to its TranslatableStrings. archiveDirectory stays null except in the Prepare fact.
		/// </summary>
		private static DotnetPrerequisite Create(DotnetVersion version, string archiveDirectory = null)
		{
			DotnetPrerequisite prerequisite = new DotnetPrerequisite { VersionRequired = version };
			prerequisite.Configuration = new PrerequisiteConfiguration { Name = "dotnet", Prerequisite = prerequisite, Context = new PrerequisiteContext { ArchiveDirectory = archiveDirectory } };
			return prerequisite;
		}

		// values: the v4\Full key's values as name, value pairs; none leaves the key missing.
		private static PrerequisiteStatus Status(DotnetVersion version, params object[] values)
		{
			// Without the Mono.Runtime type this throws, so the registry facts fail instead of
			// writing HKLM on the running machine.
			if (Type.GetType("Mono.Runtime") == null)
				throw new PlatformNotSupportedException("Mono's registry only");
			// With false, a missing key raises no error. Deleting first keeps one call's values
			// from leaking into the next.
			Registry.LocalMachine.DeleteSubKeyTree(FullKey, false);
			// With no values the key stays absent, which is the "missing" case. Otherwise
			// values[i] is a name and values[i + 1] its value: an int is stored as a DWORD, a
			// string as text.
			if (values.Length > 0)
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FullKey))
					for (int i = 0; i < values.Length; i += 2)
						key.SetValue((string)values[i], values[i + 1]);
			return Create(version).Status;
		}

		[Fact]
		public void Net40IsInstalledWhenInstallIsNonzero()
		{
			PrerequisiteStatus missing = Status(DotnetVersion.Net40);
			Assert.Equal(PrerequisiteStatusType.Required, missing.Type);
			Assert.Equal("This program requires at least Microsoft .Net Framework 4.0." + Environment.NewLine + "http://go.microsoft.com/fwlink/?LinkId=247729", missing.Description);
			// Install 0 and the text "yes" both stay Required; only the DWORD 1 below counts as
			// installed.
			Assert.Equal(PrerequisiteStatusType.Required, Status(DotnetVersion.Net40, "Install", 0).Type);
			Assert.Equal(PrerequisiteStatusType.Required, Status(DotnetVersion.Net40, "Install", "yes").Type);
			PrerequisiteStatus installed = Status(DotnetVersion.Net40, "Install", 1);
			Assert.Equal(PrerequisiteStatusType.AlreadyInstalled, installed.Type);
			Assert.Equal("Microsoft .Net Framework 4.0 Full Profile is already installed on this computer.", installed.Description);
		}

		[Fact]
		public void Net45IsInstalledFromRelease377811()
		{
			PrerequisiteStatus missing = Status(DotnetVersion.Net45);
			Assert.Equal(PrerequisiteStatusType.Required, missing.Type);
			Assert.EndsWith(Environment.NewLine + "http://go.microsoft.com/fwlink/?LinkId=223704", missing.Description);
			// 377810 is one below the threshold, and 377811 is the first value that counts as
			// installed.
			Assert.Equal(PrerequisiteStatusType.Required, Status(DotnetVersion.Net45, "Release", 377810).Type);
			Assert.Equal(PrerequisiteStatusType.AlreadyInstalled, Status(DotnetVersion.Net45, "Release", 377811).Type);
		}

		[Fact]
		public void Net461IsInstalledFromRelease394254()
		{
			PrerequisiteStatus missing = Status(DotnetVersion.Net461);
			Assert.Equal(PrerequisiteStatusType.Required, missing.Type);
			Assert.EndsWith(Environment.NewLine + "https://dotnet.microsoft.com/download/dotnet-framework/thank-you/net461-web-installer", missing.Description);
			// Release 393295 is below 394254, so a Version of 4.6.00079 alone does not make it
			// installed.
			Assert.Equal(PrerequisiteStatusType.Required, Status(DotnetVersion.Net461, "Release", 393295, "Version", "4.6.00079").Type);
			Assert.Equal(PrerequisiteStatusType.AlreadyInstalled, Status(DotnetVersion.Net461, "Release", 394254).Type);
		}

		[Fact]
		public void NameUsesTheSetupsTranslationOverTheDefault()
		{
			DotnetPrerequisite prerequisite = Create(DotnetVersion.Net45);
			// The default text comes from the version's entry under key "dotnet_Net45". After the
			// setup adds its own text for that key, the same key returns the setup's text.
			Assert.Equal("Minumun required Microsoft .Net Framework Version (Microsoft .Net Framework 4.5)", prerequisite.Name);
			prerequisite.Configuration.Translations["dotnet_Net45"] = ".NET 4.5";
			Assert.Equal("Minumun required Microsoft .Net Framework Version (.NET 4.5)", prerequisite.Name);
		}

		[Fact]
		public void TranslatableStringsHoldTheTextsAndEachVersionName()
		{
			DotnetPrerequisite prerequisite = Create(DotnetVersion.Net40);
			// Three fixed keys plus one "dotnet_" + enum name for each DotnetVersion value.
			// Comparing the count as well as checking each key rules out extra keys.
			List<string> expected = new List<string> { "Dotnet_AlreadyInstalled", "Min_Dotnet_Version", "Min_Required_Version" };
			foreach (DotnetVersion version in Enum.GetValues(typeof(DotnetVersion)))
				expected.Add("dotnet_" + version);
			IDictionary<string, string> strings = prerequisite.TranslatableStrings;
			Assert.Equal(expected.Count, strings.Count);
			Assert.All(expected, key => Assert.Contains(key, strings.Keys));
		}

		[Fact]
		public void PrepareWritesTheXmlAndTheAssemblyIntoTheArchiveAgain()
		{
			string archive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			DotnetPrerequisite prerequisite = Create(DotnetVersion.Net45, archive);
			prerequisite.Configuration.Xml = new XmlDocument();
			prerequisite.Configuration.Xml.LoadXml("<prerequisiteObject><VersionRequired>Net45</VersionRequired></prerequisiteObject>");
			// The second call checks that Prepare overwrites the files it already wrote instead of
			// failing.
			prerequisite.Prepare();
			prerequisite.Prepare();
			XmlDocument saved = new XmlDocument();
			saved.Load(Path.Combine(archive, "dotnet.sspf"));
			Assert.Equal(prerequisite.Configuration.Xml.OuterXml, saved.OuterXml);
			string assembly = typeof(DotnetPrerequisite).Assembly.Location;
			Assert.Equal(File.ReadAllBytes(assembly), File.ReadAllBytes(Path.Combine(archive, Path.GetFileName(assembly))));
			Directory.Delete(archive, true);
		}

		[Fact]
		public void XmlRoundTripKeepsVersionRequired()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(DotnetPrerequisite));
			XmlDocument xml = new XmlDocument();
			// AppendChild writes straight into the document. The writer must be disposed before
			// DocumentElement is read.
			using (XmlWriter writer = xml.CreateNavigator().AppendChild())
				serializer.Serialize(writer, new DotnetPrerequisite { VersionRequired = DotnetVersion.Net461 });
			Assert.Equal("prerequisiteObject", xml.DocumentElement.LocalName);
			Assert.Equal("http://sharpsetup.eu/schemas/prerequisite/2011", xml.DocumentElement.NamespaceURI);
			Assert.Equal(DotnetVersion.Net461, ((DotnetPrerequisite)serializer.Deserialize(new XmlNodeReader(xml))).VersionRequired);
		}

		[Fact]
		public void DesignerShowsVersionRequiredAsItsDescription()
		{
			// The converter comes from the VersionRequired property, the same lookup the example
			// program uses. Converting both ways checks the Description text in each direction.
			TypeConverter converter = TypeDescriptor.GetProperties(typeof(DotnetPrerequisite))["VersionRequired"].Converter;
			Assert.Equal("Microsoft .Net Framework 4.5", converter.ConvertToString(DotnetVersion.Net45));
			Assert.Equal(DotnetVersion.Net45, converter.ConvertFromString("Microsoft .Net Framework 4.5"));
		}
	}
}
