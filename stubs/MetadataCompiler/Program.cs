// Stand-in for the metadata compiler program, an outside program: compiles the objects of the
// sound XML into each metadata file of a type, and prints one <MetadataCompilerOutput> document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using rage.Compiler;
using rage.Reflection;
using rage.ToolLib.Logging;

namespace rage
{
	public class Program
	{
		/// <summary>
		/// Reads -workingpath, -project, -metadata, -platform, -runtimemode and -cl. Writes for each
		/// metadata file the objects (the output file with the version appended), their names
		/// (.nametable) and each name's offset in the output (.rel). A sound XML file that can't be
		/// parsed is reported as an Error, and nothing is written.
		/// </summary>
		public static int Main(string[] args)
		{
			var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				options[args[i]] = args[i + 1];
			}

			string workingPath = options["-workingpath"];
			var projectSettings = new audProjectSettings(Path.Combine(workingPath, options["-project"]));
			projectSettings.SetCurrentPlatform(projectSettings.GetPlatformSettings().First(p => string.Equals(p.PlatformTag, options["-platform"], StringComparison.OrdinalIgnoreCase)));
			audMetadataType metadataType = projectSettings.GetMetadataTypes().First(t => string.Equals(t.Type, options["-metadata"], StringComparison.OrdinalIgnoreCase));

			ILog log = new TextLog(new NullLogWriter(), new ContextStack());
			string soundXmlPath = Path.Combine(workingPath, projectSettings.GetSoundXmlPath());
			var compiler = new MetaDataCompiler(log, workingPath, soundXmlPath, projectSettings, new Reflector(log, null), new ObjectSizeTracker(), new StringTable(), new CompiledObjectLookup(), CompilationMode.LoadObjectData);
			compiler.LoadTypeDefinitions(metadataType.ObjectDefinitions);

			var output = new XElement("MetadataCompilerOutput");
			var objects = new List<XElement>();
			foreach (string file in Directory.GetFiles(soundXmlPath, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				try
				{
					objects.AddRange(XDocument.Load(file).Root.Elements());
				}
				catch (XmlException e)
				{
					output.Add(new XElement("Error", new XAttribute("context", string.Format("[{0}][line {1}]", Path.GetRelativePath(workingPath, file), e.LineNumber)), e.Message));
				}
			}

			if (false == output.HasElements)
			{
				foreach (audMetadataFile metadataFile in projectSettings.GetMetadataSettings().Where(f => string.Equals(f.Type, metadataType.Type, StringComparison.OrdinalIgnoreCase)))
				{
					string outputPath = Path.Combine(workingPath, projectSettings.ResolvePath(metadataFile.OutputFile)) + compiler.Version;
					WriteMetadata(outputPath, objects);
					output.Add(new XElement("Message", string.Format("Compiled {0} objects into {1} ({2}, changelist {3})", objects.Count, outputPath, options["-runtimemode"], options["-cl"])));
				}
			}

			Console.WriteLine(output);
			return output.Element("Error") == null ? 0 : 1;
		}

		private static void WriteMetadata(string outputPath, IEnumerable<XElement> objects)
		{
			var data = new StringBuilder();
			var names = new StringBuilder();
			var offsets = new StringBuilder();
			int offset = 0;
			foreach (XElement obj in objects)
			{
				string name = (string)obj.Attribute("name");
				string compiled = obj.ToString(SaveOptions.DisableFormatting) + "\n";
				names.Append(name).Append('\0');
				offsets.AppendFormat("{0} {1}\n", name, offset);
				data.Append(compiled);
				offset += Encoding.UTF8.GetByteCount(compiled);
			}

			Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
			File.WriteAllText(outputPath, data.ToString());
			File.WriteAllText(outputPath + ".nametable", names.ToString());
			File.WriteAllText(outputPath + ".rel", offsets.ToString());
		}
	}
}
