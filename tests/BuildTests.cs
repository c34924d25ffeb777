/*
 * Runs the built program as a separate dotnet process against a throwaway depot folder and
 * workspace, then checks its exit code, console text, XML log and which changelist folders exist
 * afterwards. LayDepot copies the stub depot and the built tools into a new temp folder, and Run
 * starts the program there with the required options plus any extras. Outputs and Changelists turn
 * the log and the depot into arrays for comparison. Each test lays one depot and runs against it
 * several times in order, so later runs see what earlier ones submitted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace audioDataBuilder.Tests
{
	/// <summary>
	/// Runs the program as the README's start command does: on a depot folder laid from stubs/depot,
	/// with the built wave builder and metadata compiler in changelist 1, in a fresh workspace.
	/// </summary>
	public class BuildTests
	{
		/// <summary>
		/// Computed once when the class is first used; ReporterTests also reads it to find the stub
		/// project settings.
		/// </summary>
		public static readonly string Root = FindRoot();

		private static string FindRoot()
		{
			string folder = AppContext.BaseDirectory;
			while (false == File.Exists(Path.Combine(folder, "audioDataBuilder.slnx")))
			{
				// Trimming comes first because BaseDirectory ends in a separator, and
				// GetDirectoryName of such a path returns the same folder, so the first step would
				// not climb.
				folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder));
			}

			return folder;
		}

		private static void CopyFolder(string source, string target)
		{
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string targetFile = Path.Combine(target, Path.GetRelativePath(source, file));
				Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
				File.Copy(file, targetFile, true);
			}
		}

		private static string LayDepot()
		{
			string depot = Directory.CreateTempSubdirectory().FullName;
			CopyFolder(Path.Combine(Root, "stubs", "depot"), depot);
			// The built tools go into changelist 1's tools folder after the stubs are copied, so
			// any stub file with the same name is overwritten.
			CopyFolder(Path.Combine(Root, "bin", "WaveBuilder"), Path.Combine(depot, "1", "tools", "WaveBuilder"));
			CopyFolder(Path.Combine(Root, "bin", "MetadataCompiler"), Path.Combine(depot, "1", "tools", "MetadataCompiler"));
			return depot;
		}

		/// <summary>
		/// Runs the program in a fresh workspace that holds the project settings, with its own
		/// temporary folder; returns the exit code, with the console output and the XML log.
		/// </summary>
		private static int Run(string depot, out string console, out XDocument log, params string[] options)
		{
			string workspace = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(workspace, "audio"));
			File.Copy(Path.Combine(Root, "stubs", "depot", "1", "audio", "ProjectSettings.xml"), Path.Combine(workspace, "audio", "ProjectSettings.xml"));
			// TMPDIR below points the program at this folder, so each run writes
			// AudioDataBuilderLog.xml inside its own workspace, where Run reads it after exit.
			string temp = Directory.CreateDirectory(Path.Combine(workspace, "temp")).FullName + "/";

			var startInfo = new ProcessStartInfo("dotnet")
			{
				WorkingDirectory = workspace,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			startInfo.Environment["TMPDIR"] = temp;
			// Extra options come after the fixed ones, so an option such as -ASSETSERVER can
			// appear twice, and the failure test expects the later value to take effect.
			foreach (string arg in new[] { Path.Combine(Root, "bin", "audioDataBuilder", "audioDataBuilder.dll"), "-ASSETSERVER", depot, "-ASSETPROJECT", workspace, "-ASSETUSERNAME", "builder", "-DEPOTROOT", "//depot/", "-PROJECTSETTINGS", "audio/ProjectSettings.xml", "-BUILDMETADATA" }.Concat(options))
			{
				startInfo.ArgumentList.Add(arg);
			}

			using (Process process = Process.Start(startInfo))
			{
				// Standard error is drained on another task while standard output is read here, so
				// a full error pipe cannot stall the child; console holds output first, then
				// errors.
				var error = process.StandardError.ReadToEndAsync();
				console = process.StandardOutput.ReadToEnd() + error.Result;
				process.WaitForExit();
				string logPath = Path.Combine(temp, "AudioDataBuilderLog.xml");
				log = File.Exists(logPath) ? XDocument.Load(logPath) : null;
				return process.ExitCode;
			}
		}

		private static string[] Outputs(XDocument log, string result)
		{
			// Gives one string per non-platform attribute of each Output element, in document
			// order: for example, platform="PC" waves="succeeded" becomes "PC waves succeeded";
			// only strings ending in result are kept.
			return log.Root.Elements("Output").SelectMany(o => o.Attributes().Where(a => a.Name != "platform").Select(a => o.Attribute("platform").Value + " " + a.Name + " " + a.Value)).Where(o => o.EndsWith(result)).ToArray();
		}

		private static string[] Changelists(string depot)
		{
			return Directory.GetDirectories(depot).Select(Path.GetFileName).OrderBy(n => n).ToArray();
		}

		/// <summary>
		/// The first run, with no -PLATFORM or -PACK, is expected to build two PC wave outputs and
		/// PC metadata and add folder 4; the Linux MUSIC run adds folder 6; a third default run
		/// adds nothing.
		/// </summary>
		[Fact]
		public void BuildSubmitsTheMetadataOnceAndThenFindsItUnchanged()
		{
			string depot = LayDepot();
			string console;
			XDocument log;

			Assert.Equal(0, Run(depot, out console, out log));
			Assert.Contains("Succeeded", console);
			Assert.Equal(new[] { "PC waves succeeded", "PC waves succeeded", "PC metadata succeeded" }, Outputs(log, "succeeded"));
			Assert.Contains("-PACK DIALOGUE", log.Root.Elements("Output").First().Value);
			Assert.Equal(new[] { "1", "4" }, Changelists(depot));
			string[] submitted = Directory.GetFiles(Path.Combine(depot, "4", "audio", "PC", "build", "config")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
			Assert.Equal(new[] { "sounds.dat7", "sounds.dat7.nametable", "sounds.dat7.rel" }, submitted);
			Assert.StartsWith("<SimpleSound name=\"HELLO\"", File.ReadAllText(Path.Combine(depot, "4", "audio", "PC", "build", "config", "sounds.dat7")));

			Assert.Equal(0, Run(depot, out console, out log, "-PLATFORM", "linux", "-PACK", "MUSIC"));
			Assert.Equal(new[] { "LINUX waves succeeded", "LINUX metadata succeeded" }, Outputs(log, "succeeded"));
			Assert.Equal(new[] { "1", "4", "6" }, Changelists(depot));

			Assert.Equal(0, Run(depot, out console, out log));
			Assert.Contains(log.Root.Elements("Message"), m => m.Value.StartsWith("Checked out asset: "));
			Assert.Equal(new[] { "1", "4", "6" }, Changelists(depot));
		}

		[Fact]
		public void FailedBuildsAreRevertedAndLogged()
		{
			string depot = LayDepot();
			string console;
			XDocument log;

			Assert.Equal(255, Run(depot, out console, out log, "-ASSETSERVER", depot + "/missing"));
			Assert.Contains("Failed to create asset manager to connect to Perforce.", console);

			Assert.Equal(255, Run(depot, out console, out log, "-PROJECTSETTINGS", "audio/Missing.xml"));
			Assert.Contains("FileNotFoundException", console);

			Assert.Equal(255, Run(depot, out console, out log, "-PACK", "AMBIENCE"));
			Assert.Equal(new[] { "PC waves failed" }, Outputs(log, "failed"));
			Assert.Contains("pack AMBIENCE has no pending waves", log.Root.Element("Output").Value);
			Assert.Contains("Log file path: ", console);

			string brokenFile = Path.Combine(depot, "2", "audio", "assets", "Objects", "Dialogue.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(brokenFile));
			File.WriteAllText(brokenFile, "<Objects>\n\t<SimpleSound name=\"BROKEN\"\n</Objects>\n");
			Assert.Equal(255, Run(depot, out console, out log));
			Assert.Equal(new[] { "PC metadata failed" }, Outputs(log, "failed"));
			Assert.Equal("[audio/assets/Objects/Dialogue.xml][line 3]", log.Descendants("Error").Single().Attribute("context").Value);
			Assert.Equal(new[] { "1", "2" }, Changelists(depot));

			// With -CHANGELIST 1 the same depot builds successfully despite the broken file in
			// folder 2, and folder 5 is added.
			Assert.Equal(0, Run(depot, out console, out log, "-CHANGELIST", "1"));
			Assert.Equal(new[] { "1", "2", "5" }, Changelists(depot));
		}
	}
}
