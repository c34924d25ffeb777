/*
 * Builds audio wave packs and metadata for each selected platform and records the results in its
 * log. Run picks the platforms. It sets each one as the current platform on the shared project
 * settings, which later path lookups depend on. It then builds the waves, and builds the metadata
 * only if every wave pack succeeded. Each pack and each metadata pass gets its own change list.
 * The wave build and the metadata compiler run as external processes, and their output is logged
 * as an Output XML element. A failure reverts the change list. A success reverts unchanged files,
 * then submits the change list, or deletes it if it is left empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Rockstar.AssetManager.Interfaces;
using rage;
using rage.Compiler;
using rage.Reflection;
using rage.ToolLib.Logging;

namespace audioDataBuilder
{
	public class Builder
	{
		/// <summary>
		/// Static, so it is shared by every Builder instance. Each constructor call overwrites it
		/// only when the project lists JIT paths; otherwise any earlier value, or null, stays.
		/// CheckoutMetadataFiles passes it to the Reflector.
		/// </summary>
		public static string[] JitPaths
		{
			get;
			private set;
		}

		/// <summary>
		/// Only log, assetMgr, projectSettings, perforceConnectionSettings, projectSettingsPath and
		/// syncChangelistNumber are checked. The pack name, platform, temp path and working path
		/// may be null or empty, and each has its own fallback later. The compiler path stays null
		/// when buildMetadata is false; it is only read through BuildMetadata, which
		/// RunMetadataBuild calls only when that flag is set.
		/// </summary>
		public Builder(ILog log, IAssetManager assetMgr, audProjectSettings projectSettings, PerforceConnectionSettings perforceConnectionSettings, string projectSettingsPath, string syncChangelistNumber, string wavePackName, string platform, bool buildMetadata, string tempPath, string workingPath)
		{
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}

			if (assetMgr == null)
			{
				throw new ArgumentNullException("assetMgr");
			}

			if (projectSettings == null)
			{
				throw new ArgumentNullException("projectSettings");
			}

			if (perforceConnectionSettings == null)
			{
				throw new ArgumentNullException("perforceConnectionSettings");
			}

			// Null and empty strings are rejected here, but a whitespace-only string passes.
			if ((projectSettingsPath ?? string.Empty).Length == 0)
			{
				throw new ArgumentException("projectSettingsPath");
			}

			if ((syncChangelistNumber ?? string.Empty).Length == 0)
			{
				throw new ArgumentException("syncChangelistNumber");
			}

			this.m_log = log;
			this.m_assetMgr = assetMgr;
			this.m_projectSettings = projectSettings;
			this.m_perforceConnectionSettings = perforceConnectionSettings;
			this.m_projectSettingsPath = projectSettingsPath;
			this.m_syncChangelistNumber = syncChangelistNumber;
			this.m_wavePackName = wavePackName;
			this.m_platform = platform;
			this.m_buildMetadata = buildMetadata;
			this.m_tempPath = tempPath;
			this.m_workingPath = workingPath;

			/* Resolve various paths */
			Builder.SetJitPaths(assetMgr, projectSettings);
			this.m_waveBuildPath = assetMgr.GetLocalPath(projectSettings.GetBuildPath());
			if (buildMetadata)
			{
				this.m_metadataCompilerPath = assetMgr.GetLocalPath(projectSettings.GetMetadataCompilerPath());
			}
		}

		/// <summary>
		/// Returns true only if every selected platform succeeds. A failed platform does not stop
		/// the later ones. If the platform override matches no tag, nothing is built and the result
		/// is true.
		/// </summary>
		public bool Run()
		{
			bool succeeded = true;

			foreach (PlatformSetting platformSetting in this.m_projectSettings.GetPlatformSettings())
			{
				// BuildEnabled is honoured only when no platform override was given; an explicit
				// platform is built even if it is disabled. The tag comparison ignores case.
				if (null == this.m_platform && false == platformSetting.BuildEnabled)
				{
					continue;
				}

				/* Overriding supplied platform? */
				if (null == this.m_platform || platformSetting.PlatformTag.ToLower() == this.m_platform.ToLower())
				{
					this.m_log.Write("Building data for " + platformSetting.PlatformTag);

					/* Make sure the magic happens for the current platform */
					this.m_projectSettings.SetCurrentPlatform(platformSetting);

					/* Run the waves, and, if needed, the metadata */
					bool succ = this.RunForPlatform(platformSetting.Name, platformSetting.PlatformTag);
					// Once a platform has failed, succeeded stays false, even if later platforms
					// report success.
					if (succeeded)
					{
						succeeded = succ;
					}
				}
			}

			return succeeded;
		}

		/// <summary>
		/// In milliseconds, so 10,800,000 is three hours. It is applied to the process exit and to
		/// each stream-end wait separately, so the total wait can run longer.
		/// </summary>
		private const int WaveBuildTimeout = 10800000;

		/// <summary>
		/// When the project defines no JIT paths, JitPaths is left as it was rather than cleared.
		/// </summary>
		private static void SetJitPaths(IAssetManager assetMgr, audProjectSettings projectSettings)
		{
			if (null != projectSettings.MetadataCompilerJitPaths)
			{
				int numPaths = projectSettings.MetadataCompilerJitPaths.Length;
				Builder.JitPaths = new string[numPaths];

				for (int i = 0; i < numPaths; ++i)
				{
					Builder.JitPaths[i] = assetMgr.GetLocalPath(projectSettings.MetadataCompilerJitPaths[i]);
				}
			}
		}

		private readonly IAssetManager m_assetMgr;
		private readonly bool m_buildMetadata;
		private readonly ILog m_log;
		private readonly string m_metadataCompilerPath;
		private readonly PerforceConnectionSettings m_perforceConnectionSettings;
		private readonly string m_platform;
		private readonly audProjectSettings m_projectSettings;
		private readonly string m_projectSettingsPath;
		private readonly string m_syncChangelistNumber;
		private readonly string m_tempPath;
		private readonly string m_workingPath;
		private readonly string m_waveBuildPath;
		private readonly string m_wavePackName;

		/// <summary>
		/// Only marks files that now exist on disk, meaning the compiler produced them, and that
		/// are not already marked for add. They are added with the binary file type. This must run
		/// after both compiler passes, or the new outputs would not exist yet.
		/// </summary>
		private void AddMetadataFilesToPerforce(IChangeList cl, IEnumerable<string> filesToAdd)
		{
			foreach (string assetPath in filesToAdd)
			{
				if (File.Exists(assetPath))
				{
					if (false == this.m_assetMgr.IsMarkedForAdd(assetPath))
					{
						cl.MarkAssetForAdd(assetPath, "binary");
					}
				}
			}
		}

		/// <summary>
		/// Runs the wave build executable and reads its stdout and stderr asynchronously. It adds a
		/// WaveBuild element with the console text and the IncrediBuild log to the container. It
		/// returns true only for exit code 0.
		/// </summary>
		private bool BuildWaves(IChangeList cl, XContainer container, string pack = null)
		{
			PlatformSetting ps = this.m_projectSettings.GetCurrentPlatform();
			/* Hacking to append PACK name in the build log */
			string incrediBuildLogFile = string.Format("{0}{1}_{2}_{3}", Path.GetTempPath(), ps.PlatformTag, pack, "IncrediBuildLog.txt");
			Console.WriteLine("Logging to {0}", incrediBuildLogFile);

			using (var waveBuildProc = new Process
			{
				StartInfo = new ProcessStartInfo(this.m_waveBuildPath)
				{
					CreateNoWindow = true,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					WorkingDirectory = Path.GetDirectoryName(this.m_waveBuildPath),
					Arguments = GetWaveBuildCommandLine(ps, cl.NumberAsString, incrediBuildLogFile, pack)
				}
			})
			{

				var output = new StringBuilder();
				var error = new StringBuilder();

				using (var outputWaitHandle = new AutoResetEvent(false))
				{
					// A null Data value marks the end of the stream. The wait handle lets the
					// method wait until every buffered line has been appended before it reads the
					// builders; otherwise the captured text could be cut short.
					DataReceivedEventHandler outputHandler = (sender, e) =>
					{
						if (null == e.Data)
						{
							outputWaitHandle.Set();
						}
						else
						{
							output.AppendLine(e.Data);
						}
					};
					using (var errorWaitHandle = new AutoResetEvent(false))
					{
						DataReceivedEventHandler errorHandler = (sender, e) =>
						{
							if (null == e.Data)
							{
								errorWaitHandle.Set();
							}
							else
							{
								error.AppendLine(e.Data);
							}
						};
						// The handlers are attached before Start and BeginOutputReadLine so that
						// no early lines are missed.
						waveBuildProc.OutputDataReceived += outputHandler;
						waveBuildProc.ErrorDataReceived += errorHandler;
						waveBuildProc.Start();
						waveBuildProc.BeginOutputReadLine();
						waveBuildProc.BeginErrorReadLine();
						// On timeout, the method returns before any WaveBuild element is added, so
						// the report for that pack shows "No messages found".
						if (!waveBuildProc.WaitForExit(WaveBuildTimeout)
							|| !outputWaitHandle.WaitOne(WaveBuildTimeout)
							|| !errorWaitHandle.WaitOne(WaveBuildTimeout))
						{
							Console.Error.WriteLine("Wave build process timed out");
							return false;
						}
					}
				}

				// The combined text is stdout, then a blank line, then stderr.
				var finalOutput = new StringBuilder();
				finalOutput.Append(output);
				finalOutput.Append(Environment.NewLine);
				finalOutput.Append(Environment.NewLine);
				finalOutput.Append(error);

				// Kept when the wave build wrote no IncrediBuild log file.
				var incrediBuildOutput = "No incrediBuildOutput";
				if (File.Exists(incrediBuildLogFile))
				{
					using (var inputFile = File.OpenText(incrediBuildLogFile))
					{
						incrediBuildOutput = inputFile.ReadToEnd();
					}
				}
				container.Add(new XElement("WaveBuild",
					new XElement("ConsoleOutput", finalOutput.ToString()),
					new XElement("IncrediBuildOutput", incrediBuildOutput)));

				return waveBuildProc.ExitCode == 0;
			}
		}

		/// <summary>
		/// The working path falls back in order: the explicit one, then the asset manager's local
		/// root, then the project's backup path. For each metadata type, the method checks files
		/// out, compiles in dev and then release mode, and marks new outputs for add. It stops at
		/// the first failure; the caller then reverts the change list, including checkouts from
		/// earlier types.
		/// </summary>
		private bool BuildMetadata(IChangeList cl, XContainer container)
		{
			string workingPath = this.m_workingPath;
			if (string.IsNullOrEmpty(workingPath))
			{
				workingPath = this.m_assetMgr.GetLocalPath(string.Empty);
				if (string.IsNullOrWhiteSpace(workingPath))
				{
					workingPath = this.m_projectSettings.GetBackupWorkingPath();
				}
			}

			foreach (audMetadataType metadataType in this.m_projectSettings.GetMetadataTypes())
			{
				IEnumerable<string> filesToAdd = this.CheckoutMetadataFiles(workingPath, metadataType, cl);
				if (null == filesToAdd)
				{
					return false;
				}

				// Materialised once so that the log loop and the later add pass do not enumerate
				// the sequence twice.
				IList<string> filesToAddAsList = filesToAdd as IList<string> ?? filesToAdd.ToList();

				if (filesToAddAsList.Any())
				{
					this.m_log.Write("Files to add:");
					foreach (string file in filesToAddAsList)
					{
						this.m_log.WriteFormatted("\t{0}", file);
					}
				}
				else
				{
					this.m_log.Write("No new files to add");
				}

				if (false == this.BuildMetadataHelper(workingPath, container, metadataType, "dev"))
				{
					return false;
				}
				if (false == this.BuildMetadataHelper(workingPath, container, metadataType, "release"))
				{
					return false;
				}

				this.AddMetadataFilesToPerforce(cl, filesToAddAsList);
			}

			return true;
		}

		/// <summary>
		/// Runs the compiler synchronously and reads only stdout. It drops any text before the XML
		/// root and reloads that root as an XDocument through a temp file. It appends the root to
		/// the container and fails on any Error or Exception element.
		/// </summary>
		private bool BuildMetadataHelper(string workingPath, XContainer container, audMetadataType metadataType, string runtimeMode)
		{
			string cmdLineParam = this.GetMetadataCompilerCommandLine(workingPath, metadataType, runtimeMode);
			Console.WriteLine("Running metadata compiler with args " + cmdLineParam);
			string cmdLineOutput;
			using (var proc = new Process
			{
				StartInfo = new ProcessStartInfo(this.m_metadataCompilerPath)
				{
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true,
					Arguments = cmdLineParam
				}
			})
			{
				proc.Start();
				// Stdout is read to its end before WaitForExit, so the child cannot block on a
				// full output pipe.
				cmdLineOutput = proc.StandardOutput.ReadToEnd();
				proc.WaitForExit();
			}

			// If the marker is missing, IndexOf returns -1 and Substring throws. RunMetadataBuild
			// catches that exception and reverts the change list.
			int indexOfMetadataCompilerOutput = cmdLineOutput.IndexOf("<MetadataCompilerOutput>");
			cmdLineOutput = cmdLineOutput.Substring(indexOfMetadataCompilerOutput);
			XmlDocument cmdLineOutputAsXmlDocument = new XmlDocument();
			cmdLineOutputAsXmlDocument.LoadXml(cmdLineOutput);
			// The same temp file is used for every run and is overwritten each time.
			string tempFilePath = Path.GetTempPath() + "MetadataCompilerOutput.xml";
			cmdLineOutputAsXmlDocument.Save(tempFilePath);
			var compilerOutputDoc = XDocument.Load(tempFilePath);
			container.Add(compilerOutputDoc.Root);

			if (compilerOutputDoc.Descendants("Error").Any()
				|| compilerOutputDoc.Descendants("Exception").Any())
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Creates an in-process MetaDataCompiler only to load the type definitions and read its
		/// Version, which is the suffix of the output names. Every metadata file of this type has
		/// three outputs: the base file, ".nametable" and ".rel". Existing outputs are checked out
		/// if they are not already; missing ones are returned so they can be added after compiling.
		/// Returns null only when checking out the base file fails; the results of the other two
		/// checkouts are ignored.
		/// </summary>
		private IEnumerable<string> CheckoutMetadataFiles(string workingPath, audMetadataType metadataType, IChangeList cl)
		{
			var assetsToAdd = new List<string>();

			// The null writer discards the messages of this in-process compiler.
			var log = new TextLog(new NullLogWriter(), new ContextStack());

			string soundXmlPath = (workingPath + this.m_projectSettings.GetSoundXmlPath()).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

			MetaDataCompiler metadataCompiler = new MetaDataCompiler(log, workingPath, soundXmlPath, this.m_projectSettings, new Reflector(log, JitPaths), new ObjectSizeTracker(), new StringTable(), new CompiledObjectLookup(), CompilationMode.CreateCatalog | CompilationMode.LoadObjectData);

			metadataCompiler.LoadTypeDefinitions(metadataType.ObjectDefinitions);

			foreach (audMetadataFile metadataFile in this.m_projectSettings.GetMetadataSettings())
			{
				// The type names are compared ignoring case.
				if (string.Compare(metadataType.Type, metadataFile.Type, true) != 0)
				{
					continue;
				}

				// Version is appended straight onto the resolved output path, so path P with
				// version 12 gives "P12". The name-table and map names extend that, giving
				// "P12.nametable" and "P12.rel".
				string devMetaDataPath = this.m_assetMgr.GetLocalPath(this.m_projectSettings.ResolvePath(metadataFile.OutputFile)) + metadataCompiler.Version;
				if (this.m_assetMgr.ExistsAsAsset(devMetaDataPath))
				{
					if (false == this.m_assetMgr.IsCheckedOut(devMetaDataPath))
					{
						if (null != cl.CheckoutAsset(devMetaDataPath, true))
						{
							this.m_log.Write("Checked out asset: " + devMetaDataPath);
						}
						else
						{
							this.m_log.Error("Failed to check out asset: " + devMetaDataPath);
							return null;
						}
					}
				}
				else
				{
					assetsToAdd.Add(devMetaDataPath);
				}

				string nameTableMetaDataPath = devMetaDataPath + ".nametable";
				if (this.m_assetMgr.ExistsAsAsset(nameTableMetaDataPath))
				{
					if (false == this.m_assetMgr.IsCheckedOut(nameTableMetaDataPath))
					{
						cl.CheckoutAsset(nameTableMetaDataPath, false);
					}
				}
				else
				{
					assetsToAdd.Add(nameTableMetaDataPath);
				}

				string xmlMapPath = devMetaDataPath + ".rel";
				if (this.m_assetMgr.ExistsAsAsset(xmlMapPath))
				{
					if (false == this.m_assetMgr.IsCheckedOut(xmlMapPath))
					{
						cl.CheckoutAsset(xmlMapPath, false);
					}
				}
				else
				{
					assetsToAdd.Add(xmlMapPath);
				}
			}

			return assetsToAdd;
		}

		/// <summary>
		/// Builds the argument string for the wave builder. Password, pack and temp path are added
		/// only when non-empty. Only the IncrediBuild log argument is quoted.
		/// </summary>
		private string GetWaveBuildCommandLine(PlatformSetting platformSetting, string changelistNumber, string incrediBuildLogFile, string pack = null)
		{
			var buildCommandLine = new StringBuilder();
			buildCommandLine.Append("-ASSETSERVER ");
			buildCommandLine.Append(this.m_perforceConnectionSettings.Host);
			buildCommandLine.Append(" -ASSETPROJECT ");
			buildCommandLine.Append(this.m_perforceConnectionSettings.Client);
			buildCommandLine.Append(" -ASSETUSERNAME ");
			buildCommandLine.Append(this.m_perforceConnectionSettings.Username);
			if (false == string.IsNullOrEmpty(this.m_perforceConnectionSettings.Password))
			{
				buildCommandLine.Append(" -ASSETPASSWORD ");
				buildCommandLine.Append(this.m_perforceConnectionSettings.Password);
			}
			buildCommandLine.Append(" -PROJECTSETTINGS ");
			buildCommandLine.Append(this.m_assetMgr.GetLocalPath(this.m_projectSettingsPath));
			buildCommandLine.Append(" -PLATFORM ");
			buildCommandLine.Append(platformSetting.PlatformTag);
			buildCommandLine.Append(" -CHANGE ");
			buildCommandLine.Append(changelistNumber);
			buildCommandLine.Append(" -DEPOTROOT ");
			buildCommandLine.Append(this.m_perforceConnectionSettings.DepotRoot);
			buildCommandLine.Append(String.Format(" -ADDITIONAL_INCREDIBUILD_ARGS \"/Log={0}\"", incrediBuildLogFile));
			buildCommandLine.Append(" -SYNCNUMBER ");
			buildCommandLine.Append(this.m_syncChangelistNumber);

			if (!string.IsNullOrEmpty(pack))
			{
				buildCommandLine.Append(" -PACK ");
				buildCommandLine.Append(pack);
			}

			if (!string.IsNullOrEmpty(m_tempPath))
			{
				buildCommandLine.Append(" -TEMPPATH ");
				buildCommandLine.Append(this.m_tempPath);
			}

			return buildCommandLine.ToString();
		}

		/// <summary>
		/// The literal "{Platform}" token is left in the string. ResolvePath is applied to the
		/// whole command line at the end, so that token and any others in it get resolved.
		/// </summary>
		private string GetMetadataCompilerCommandLine(string workingPath, audMetadataType metadataType, string runtimeMode)
		{
			var cmdLineParam = new StringBuilder();
			cmdLineParam.Append(" -workingpath ");
			cmdLineParam.Append(workingPath);
			cmdLineParam.Append(" -project ");
			cmdLineParam.Append(this.m_projectSettingsPath);
			cmdLineParam.Append(" -metadata ");
			cmdLineParam.Append(metadataType.Type);
			cmdLineParam.Append(" -platform ");
			cmdLineParam.Append("{Platform}");
			cmdLineParam.Append(" -logformat XML");
			cmdLineParam.Append(" -runtimemode ");
			cmdLineParam.Append(runtimeMode);

			if (!string.IsNullOrEmpty(this.m_syncChangelistNumber))
			{
				cmdLineParam.Append(" -cl ");
				cmdLineParam.Append(this.m_syncChangelistNumber);
			}

			return this.m_projectSettings.ResolvePath(cmdLineParam.ToString());
		}

		/// <summary>
		/// The metadata build runs only after every wave pack for this platform has succeeded.
		/// </summary>
		private bool RunForPlatform(string platformName, string platformTag)
		{
			/* Build the waves */
			bool success = this.RunWaveBuild(platformTag);

			/* Build the metadata only if the waves were built */
			if (success)
			{
				success = this.RunMetadataBuild(platformName, platformTag);
			}

			return success;
		}

		/// <summary>
		/// A named pack builds just that pack. Otherwise the method reads BuiltWaves_PACK_LIST.xml
		/// under the platform's BuildInfo folder. Each PackFile names an XML file whose first Pack
		/// element gives the pack name. A pack is built only when "PendingWaves/&lt;name&gt;.xml"
		/// exists. A failed pack does not stop the others. If a file is missing or has no Pack
		/// element, the exception is not caught here.
		/// </summary>
		private bool RunWaveBuild(string platformTag)
		{
			if (false == String.IsNullOrEmpty(this.m_wavePackName))
			{
				return RunWaveBuildForPack(platformTag, m_wavePackName);
			}

			bool allSucceeded = true;

			var builtWavePackListPath = Path.Combine(this.m_projectSettings.GetCurrentPlatform().BuildInfo, "BuiltWaves", "BuiltWaves_PACK_LIST.xml");
			var packageListDoc = XDocument.Load(builtWavePackListPath);

			foreach (XElement packageFileElement in packageListDoc.Descendants("PackFile"))
			{
				var pathToBuiltWavesXmlFile = Path.Combine(this.m_projectSettings.GetCurrentPlatform().BuildInfo, "BuiltWaves", packageFileElement.Value);
				var builtWavePackDoc = XDocument.Load(pathToBuiltWavesXmlFile);

				var packElement = builtWavePackDoc.Descendants("Pack").First();
				var packName = packElement.Attribute("name").Value;

				var pathToPendingWavesForPackFile = Path.Combine(this.m_projectSettings.GetCurrentPlatform().BuildInfo, "PendingWaves", packName + ".xml");

				if (!File.Exists(pathToPendingWavesForPackFile))
				{
					continue;
				}

				if (!RunWaveBuildForPack(platformTag, packName))
				{
					allSucceeded = false;
				}
			}

			return allSucceeded;
		}

		/// <summary>
		/// One change list per pack, for example "[Proj] Wave Build - PC (music) @ CL 123". The
		/// Output element logged here is what Reporter later reads, through its platform and waves
		/// attributes. A failure or an exception reverts every file in the change list.
		/// </summary>
		private bool RunWaveBuildForPack(string platformTag, string pack)
		{
			IChangeList cl = this.m_assetMgr.CreateChangeList(string.Format("[{0}] Wave Build - {1} ({2}) @ CL {3}", this.m_projectSettings.GetProjectName(), platformTag, pack, this.m_syncChangelistNumber));
			try
			{
				var output = new XElement("Output");
				output.SetAttributeValue("platform", platformTag.ToUpper());

				if (false == this.BuildWaves(cl, output, pack))
				{
					cl.Revert(true);
					output.SetAttributeValue("waves", "failed");
					this.m_log.Write(output);
					return false;
				}

				output.SetAttributeValue("waves", "succeeded");
				this.m_log.Write(output);
			}
			catch (Exception e)
			{
				this.m_log.Exception(e);
				cl.Revert(true);
				return false;
			}

			return RevertUnchangedAndSubmit(cl);
		}

		/// <summary>
		/// When m_buildMetadata is false, this still creates a change list and logs metadata as
		/// succeeded. The empty change list is then deleted by RevertUnchangedAndSubmit.
		/// </summary>
		private bool RunMetadataBuild(string platformName, string platformTag)
		{
			IChangeList cl = this.m_assetMgr.CreateChangeList(string.Format("[{0}] Metadata Build - {1} @ CL {2}", this.m_projectSettings.GetProjectName(), platformName, this.m_syncChangelistNumber));
			try
			{
				var output = new XElement("Output");
				output.SetAttributeValue("platform", platformTag.ToUpper());

				if (this.m_buildMetadata && false == this.BuildMetadata(cl, output))
				{
					cl.Revert(true);
					output.SetAttributeValue("metadata", "failed");
					this.m_log.Write(output);
					return false;
				}

				output.SetAttributeValue("metadata", "succeeded");
				this.m_log.Write(output);
			}
			catch (Exception e)
			{
				this.m_log.Exception(e);
				cl.Revert(true);
				return false;
			}

			return RevertUnchangedAndSubmit(cl);
		}

		/// <summary>
		/// If RevertUnchanged returns false, the method stops without submitting or deleting the
		/// change list. If it throws, the method only warns and carries on. The change list is
		/// submitted if any assets remain; otherwise it is deleted. Either call's result is
		/// returned.
		/// </summary>
		private bool RevertUnchangedAndSubmit(IChangeList changeList)
		{
			try
			{
				if (false == changeList.RevertUnchanged())
				{
					this.m_log.Warning("Failed to revert unchanged in change list" + changeList.NumberAsString);
					return false;
				}
			}
			catch (Exception e)
			{
				this.m_log.Warning("Failed to revert unchanged in change list" + changeList.NumberAsString, e.Message);
			}

			if (changeList.Assets.Any())
			{
				return changeList.Submit();
			}

			return changeList.Delete();
		}
	}
}
