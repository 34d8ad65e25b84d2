using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using SharpSetup.Prerequisites.Base;

namespace DotNetVersion.Example
{
	/// <summary>
	/// Does the installer's part for the plug-in: its designer's, then its prerequisite runner's.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Example.exe VERSION ARCHIVE_FOLDER");
				return 2;
			}
			string archive = Directory.CreateDirectory(args[1]).FullName;

			// The designer: VersionRequired through its property's converter, the object as XML, then Prepare().
			DotnetPrerequisite designed = new DotnetPrerequisite();
			designed.VersionRequired = (DotnetVersion)TypeDescriptor.GetProperties(designed)["VersionRequired"].Converter.ConvertFromString(args[0]);
			XmlDocument xml = new XmlDocument();
			using (XmlWriter writer = xml.CreateNavigator().AppendChild())
				new XmlSerializer(typeof(DotnetPrerequisite)).Serialize(writer, designed);
			designed.Configuration = new PrerequisiteConfiguration { Name = "dotnet", Xml = xml, Context = new PrerequisiteContext { ArchiveDirectory = archive }, Prerequisite = designed };
			designed.Prepare();

			// The prerequisite runner: the plug-in's class from the archive by its PrerequisiteId, the object from its .sspf.
			Type type = Directory.GetFiles(archive, "*.dll").SelectMany(file => Assembly.LoadFrom(file).GetTypes())
				.First(candidate => candidate.GetCustomAttribute<PrerequisiteIdAttribute>()?.Id == "dotnetVersion");
			PrerequisiteBase prerequisite;
			using (FileStream sspf = File.OpenRead(Path.Combine(archive, "dotnet.sspf")))
				prerequisite = (PrerequisiteBase)new XmlSerializer(type).Deserialize(sspf);
			prerequisite.Configuration = new PrerequisiteConfiguration { Name = "dotnet", Context = designed.Configuration.Context, Prerequisite = prerequisite };
			PrerequisiteStatus status = prerequisite.Status;
			Console.WriteLine(prerequisite.Name);
			Console.WriteLine(status.Type);
			Console.WriteLine(status.Description);
			return 0;
		}
	}
}
