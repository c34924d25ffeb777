/*
 * Syncs audio data, build outputs and tools from Perforce, then runs the audio Builder and returns
 * 0 on success or -1 on failure. Main parses the command line, connects through an asset manager,
 * and loads project settings from the local copy of the given settings file. It syncs data at a
 * single changelist and syncs build and tool paths at head. It then hooks assembly resolution to
 * Builder.JitPaths and runs the builder, which writes to an XML log in the temp folder. On
 * failure, Reporter mails that log.
 */
using System;
using System.IO;
using System.Reflection;

using Rockstar.AssetManager.Main;
using Rockstar.AssetManager.Infrastructure;
using Rockstar.AssetManager.Infrastructure.Enums;
using Rockstar.AssetManager.Interfaces;

using rage;
using rage.ToolLib.Logging;
using rage.ToolLib.Mail;

namespace audioDataBuilder
{
	class Program
	{
		private const string ASSET_MGR_CREATION_FAILED = "Failed to create asset manager to connect to Perforce.";

		/// <summary>
		/// Appended to a simple assembly name to form the file name probed in each JIT path.
		/// </summary>
		private const string DLL_EXTENSION = ".dll";

		/// <summary>
		/// Creates an asset manager instance which we will use to get latest.
		/// </summary>
		private static IAssetManager CreateAssetManager( ILog log, string host, string client, string user, string passwd, string depotRoot )
		{
			// Stays null if the factory throws, after the exception is logged, and Main treats
			// null as a failed connection.
			IAssetManager assetMgr = null;
			try
			{
				assetMgr = AssetManagerFactory.GetInstance( AssetManagerType.Perforce,
					null,
					host,
					client,
					user,
					passwd,
					depotRoot );
			}
			catch ( System.Exception ex )
			{
				try
				{
					if ( assetMgr != null )
					{
						assetMgr.Disconnect();
						assetMgr = null;
					}
				}
				catch ( System.Exception disconnectEx )
				{
					log.Exception( disconnectEx );
				}

				log.Exception( ex );
			}

			return assetMgr;
		}

		private static PerforceConnectionSettings CreatePerforceConnectionSettings( ICmdLineArgs cmdLineArgs )
		{
			// Mirrors the five values used to create the asset manager, so Builder gets the same
			// connection details.
			return new PerforceConnectionSettings
			{
				Client = cmdLineArgs.PerforceClient,
				Host = cmdLineArgs.PerforceHost,
				Username = cmdLineArgs.PerforceUsername,
				Password = cmdLineArgs.PerforcePassword,
				DepotRoot = cmdLineArgs.PerforceDepotRoot
			};
		}

		private static void GetLatest( IAssetManager assetMgr, string path, string changelistNumber )
		{
			// Any exception from the first attempt triggers one retry with the flag set to true.
			// An exception from the retry reaches the catch in Main.
			try
			{
				assetMgr.GetLatest( path, false, changelistNumber );
			}
			catch ( System.Exception )
			{
				assetMgr.GetLatest( path, true, changelistNumber );
			}
		}

		private static void GetLatest( IAssetManager assetMgr, string path )
		{
			try
			{
				assetMgr.GetLatest( path, false );
			}
			catch ( System.Exception )
			{
				assetMgr.GetLatest( path, true );
			}
		}

		private static void GetLatestBuild( IAssetManager assetMgr, audProjectSettings projSettings )
		{
			foreach ( PlatformSetting platformSetting in projSettings.GetPlatformSettings() )
			{
				// Each platform's build info and output are synced at head, without the changelist
				// number used for data.
				string buildInfoPath = assetMgr.GetLocalPath( platformSetting.BuildInfo );
				string buildOutputPath = assetMgr.GetLocalPath( platformSetting.BuildOutput );

				GetLatest( assetMgr, buildInfoPath );
				GetLatest( assetMgr, buildOutputPath );
			}
		}

		private static void GetLatestData( IAssetManager assetMgr, audProjectSettings projSettings, string changelistNumber )
		{
			// Sound XML and wave slot settings use the caller's changelist, so both match what
			// Builder is given.
			string soundXmlPath = assetMgr.GetLocalPath( projSettings.GetSoundXmlPath() );
			string waveSlotSettingsPath = assetMgr.GetLocalPath( projSettings.GetWaveSlotSettings() );

			GetLatest( assetMgr, soundXmlPath, changelistNumber );
			GetLatest( assetMgr, waveSlotSettingsPath, changelistNumber );
		}

		private static void GetLatestTools( IAssetManager assetMgr, audProjectSettings projSettings )
		{
			string buildPath = assetMgr.GetLocalPath( projSettings.GetBuildPath() );
			string buildToolsPath = assetMgr.GetLocalPath( projSettings.GetBuildToolsPath() );
			// The compiler's directory plus a trailing separator is passed, so the whole folder is
			// targeted. For example, X:\tools\mc\compiler.exe becomes X:\tools\mc\.
			string metadataCompilerPath = assetMgr.GetLocalPath( Path.GetDirectoryName( projSettings.GetMetadataCompilerPath() ) + "\\" );

			GetLatest( assetMgr, buildPath );
			GetLatest( assetMgr, buildToolsPath );
			GetLatest( assetMgr, metadataCompilerPath );
		}

		/// <summary>
		/// Gets the version of this application.
		/// </summary>
		private static string GetVersion()
		{
			return Assembly.GetEntryAssembly().GetName().Version.ToString();
		}

		private static int Main( string[] args )
		{
			// Console log for progress, separate from the XML file log that Builder and Reporter
			// use.
			ILog log = new TextLog( new ConsoleLogWriter(), new ContextStack() );

			CmdLineArgs cmdLineArgs = new CmdLineArgs( log );
			// A parse failure returns -1 and a help request returns 0, both before any Perforce
			// connection.
			if ( !cmdLineArgs.Parse( args ) )
			{
				return -1;
			}

			if ( cmdLineArgs.HelpRequested )
			{
				return 0;
			}

			IAssetManager assetMgr = CreateAssetManager( log,
				cmdLineArgs.PerforceHost,
				cmdLineArgs.PerforceClient,
				cmdLineArgs.PerforceUsername,
				cmdLineArgs.PerforcePassword,
				cmdLineArgs.PerforceDepotRoot );

			if ( assetMgr == null )
			{
				log.Error( ASSET_MGR_CREATION_FAILED );
				return -1;
			}

			audProjectSettings projSettings;
			try
			{
				// The settings path is mapped to a local path here, while Builder later receives
				// the unmapped command-line value.
				projSettings = new audProjectSettings( assetMgr.GetLocalPath( cmdLineArgs.ProjectSettings ) );
			}
			catch ( System.Exception ex )
			{
				log.Exception( ex );
				return -1;
			}
			
			int returnValue = 0;

			// Fixed file name in the temp folder, so each run replaces the previous log.
			string logPath = Path.GetTempPath() + "AudioDataBuilderLog.xml";
			using ( FileLogWriter fileLogWriter = new FileLogWriter( logPath ) )
			using ( XmlLog xmlLog = new XmlLog( fileLogWriter, new ContextStack(), "AudioDataBuilderLog" ) )
			{
				log.Write( "Audio Data Builder v" + GetVersion() );
				log.Write( string.Empty );

				try
				{
					string changelistNumber = cmdLineArgs.ChangeListNumber;
					// Without an explicit changelist, the server's latest number is fixed once, so
					// data sync and Builder share it.
					if ( string.IsNullOrEmpty( changelistNumber ) )
					{
						changelistNumber = assetMgr.GetLatestChangeListNumber().ToString();
					}

					// Get latest data
					log.Write( "Getting latest data..." );
					GetLatestData( assetMgr, projSettings, changelistNumber );

					// Get latest build
					log.Write( "Getting latest build..." );
					GetLatestBuild( assetMgr, projSettings );

					// Get latest tools.
					log.Write( "Getting latest tools..." );
					GetLatestTools( assetMgr, projSettings );

					// Attach the event handler for loading just-in-time assemblies.
					AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler( OnAssemblyResolve );

					// Run
					Builder builder = new Builder( xmlLog,
						assetMgr,
						projSettings,
						CreatePerforceConnectionSettings( cmdLineArgs ),
						cmdLineArgs.ProjectSettings,
						changelistNumber,
						cmdLineArgs.PackName,
						cmdLineArgs.Platform,
						cmdLineArgs.BuildMetadata,
						cmdLineArgs.TempPath,
						cmdLineArgs.WorkingPath );

					// Builder.Run returning false and any exception thrown in this block both set
					// the return value to -1.
					log.Write( "Running builder module..." );

					if ( builder.Run() )
					{
						log.Write( "Succeeded" );
					}
					else
					{
						log.Write( "Failed" );
						returnValue = -1;
					}
				}
				catch ( System.Exception ex )
				{
					// Written to the XML file log as well as the console, so the failure email
					// includes it.
					xmlLog.Exception( ex );
					log.Exception( ex );
					log.WriteFormatted( "Failed" );
					returnValue = -1;
				}

				// Remove the event handler, which should not be necessary since we are about to exit.
				AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler( OnAssemblyResolve );
			}

			// Kick off the reporter utility if we failed.
			if ( returnValue == -1 )
			{
				// Both using blocks are disposed by this point, so the log file is closed before
				// Reporter reads it. The mail host comes from the project settings.
				Console.Error.WriteLine( string.Format( "Log file path: {0}", logPath ) );

				// Run the reporter utility.
				Console.Error.WriteLine( "Sending failure email" );
				Reporter reporter = new Reporter( log,
					logPath,
					new SmtpMailSender( log, projSettings.AudioDataBuilderSettings.MailSettings.Host ),
					projSettings );
				reporter.Run();
			}

			return returnValue;
		}

		private static Assembly OnAssemblyResolve( object sender, ResolveEventArgs args )
		{
			// With no JIT paths set, the handler returns null and the load fails as it would
			// without the handler.
			if ( Builder.JitPaths != null )
			{
				// Get the assembly name, this is huge so we sometimes just ask for the "short" name by appending ".dll".
				AssemblyName assemblyName = new AssemblyName( args.Name );

				foreach ( string jitPath in Builder.JitPaths )
				{
					// Try to load the assembly file for its short name, returning it if found.
					string assemblyFile = Path.Combine( jitPath, assemblyName.Name + DLL_EXTENSION );
					if ( File.Exists( assemblyFile ) )
					{
						return Assembly.LoadFile( assemblyFile );
					}
				}
			}

			return null;
		}
	}
}
