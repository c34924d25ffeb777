// Stand-in for the wave builder, an outside program that builds a pack's waves through
// IncrediBuild: it writes the names of the pack's pending waves under the platform's build output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using rage;

namespace WaveBuilder
{
	public class Program
	{
		/// <summary>
		/// Reads the options Builder passes, prints them, builds -PACK for -PLATFORM in the workspace
		/// named by -ASSETPROJECT, and writes the IncrediBuild log named by /Log=. Fails when the pack
		/// has no pending waves.
		/// </summary>
		public static int Main(string[] args)
		{
			var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				options[args[i]] = args[i + 1];
				Console.WriteLine("{0} {1}", args[i], args[i + 1]);
			}

			string logFile = options["-ADDITIONAL_INCREDIBUILD_ARGS"].Substring("/Log=".Length);
			string pack = options["-PACK"];
			var projectSettings = new audProjectSettings(options["-PROJECTSETTINGS"]);
			PlatformSetting platform = projectSettings.GetPlatformSettings().First(p => string.Equals(p.PlatformTag, options["-PLATFORM"], StringComparison.OrdinalIgnoreCase));
			string pendingWavesPath = Path.Combine(options["-ASSETPROJECT"], platform.BuildInfo, "PendingWaves", pack + ".xml");

			Console.WriteLine("Invoking Incredibuild...");
			if (false == File.Exists(pendingWavesPath))
			{
				string error = string.Format("Error: pack {0} has no pending waves for {1} ({2})", pack, platform.PlatformTag, pendingWavesPath);
				File.WriteAllText(logFile, string.Format("{0} {1} | {2}", platform.PlatformTag, pack, error));
				Console.Error.WriteLine(error);
				return 1;
			}

			List<string> waves = XDocument.Load(pendingWavesPath).Root.Elements("Wave").Select(w => (string)w.Attribute("name")).ToList();
			string outputPath = Path.Combine(options["-ASSETPROJECT"], platform.BuildOutput, "Waves", pack + ".pack");
			Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
			File.WriteAllLines(outputPath, waves);
			waves.ForEach(w => Console.WriteLine("Built wave {0}", w));
			File.WriteAllText(logFile, string.Format("{0} {1} | {2} waves built into {3}", platform.PlatformTag, pack, waves.Count, outputPath));
			return 0;
		}
	}
}
