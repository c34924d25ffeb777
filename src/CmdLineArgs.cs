/*
 * Turns the program's arguments into the read-only values of ICmdLineArgs. The constructor builds
 * a table that maps each option taking a value to a setter for its property. Parse walks the
 * arguments and handles the two flag options itself. For any other option it passes the following
 * argument to the matching setter, then checks that every required option appeared. Each failure
 * goes through Fail, which logs the error and then the usage text. Until Parse has run, the string
 * properties are null and the flags false.
 */
using System;
using System.Collections.Generic;

using rage.ToolLib.Logging;

namespace audioDataBuilder
{
	/// <summary>
	/// Reads the command line. Option names are case-insensitive; a value given twice keeps the last.
	/// </summary>
	public class CmdLineArgs : ICmdLineArgs
	{
		private const string USAGE =
@"Usage: audioDataBuilder -ASSETSERVER <server> -ASSETPROJECT <workspace> -ASSETUSERNAME <user>
                        -DEPOTROOT <depot root> -PROJECTSETTINGS <project settings> [options]
  -ASSETSERVER <server>          version-control server to sync from and submit to
  -ASSETPROJECT <workspace>      workspace (client) to work in
  -ASSETUSERNAME <user>          user to connect as
  -ASSETPASSWORD <password>      that user's password
  -DEPOTROOT <depot root>        depot path of the workspace's root, like //depot/
  -PROJECTSETTINGS <path>        project settings file, already synced to the workspace
  -CHANGELIST <number>           changelist to sync the data at (default: head)
  -PACK <pack>                   build only this wave pack
  -PLATFORM <platform tag>       build only this platform, even when it is disabled for build
  -BUILDMETADATA                 build the metadata after the waves
  -TEMPPATH <path>               temporary folder handed to the wave builder
  -WORKINGPATH <path>            working path for the metadata compiler (default: workspace root)
  -HELP                          print this and exit";

		/// <summary>
		/// Checked only once every argument has been read, and not at all when -HELP was given.
		/// </summary>
		private static readonly string[] REQUIRED_OPTIONS = { "-ASSETSERVER", "-ASSETPROJECT", "-ASSETUSERNAME", "-DEPOTROOT", "-PROJECTSETTINGS" };

		public CmdLineArgs( ILog log )
		{
			this.m_log = log;
			// Keys compare case-insensitively, so "-pack" and "-PACK" reach the same setter. An
			// argument that is neither a key here nor one of the two flags is reported as an
			// unknown option.
			this.m_valueOptions = new Dictionary<string, Action<string>>( StringComparer.OrdinalIgnoreCase )
			{
				{ "-ASSETSERVER", value => this.PerforceHost = value },
				{ "-ASSETPROJECT", value => this.PerforceClient = value },
				{ "-ASSETUSERNAME", value => this.PerforceUsername = value },
				{ "-ASSETPASSWORD", value => this.PerforcePassword = value },
				{ "-DEPOTROOT", value => this.PerforceDepotRoot = value },
				{ "-PROJECTSETTINGS", value => this.ProjectSettings = value },
				{ "-CHANGELIST", value => this.ChangeListNumber = value },
				{ "-PACK", value => this.PackName = value },
				{ "-PLATFORM", value => this.Platform = value },
				{ "-TEMPPATH", value => this.TempPath = value },
				{ "-WORKINGPATH", value => this.WorkingPath = value }
			};
		}

		public string PerforceHost
		{
			get;
			private set;
		}

		public string PerforceClient
		{
			get;
			private set;
		}

		public string PerforceUsername
		{
			get;
			private set;
		}

		public string PerforcePassword
		{
			get;
			private set;
		}

		public string PerforceDepotRoot
		{
			get;
			private set;
		}

		public string ProjectSettings
		{
			get;
			private set;
		}

		public string ChangeListNumber
		{
			get;
			private set;
		}

		public string PackName
		{
			get;
			private set;
		}

		public string Platform
		{
			get;
			private set;
		}

		public bool BuildMetadata
		{
			get;
			private set;
		}

		public string TempPath
		{
			get;
			private set;
		}

		public string WorkingPath
		{
			get;
			private set;
		}

		public bool HelpRequested
		{
			get;
			private set;
		}

		/// <summary>
		/// Reads the options; false, with the error and the usage written to the log, when they are
		/// not valid. With -HELP the usage is written and the required options are not asked for.
		/// </summary>
		public bool Parse( string[] args )
		{
			// Uses the same case rule as the table, so "-assetserver" satisfies the required
			// "-ASSETSERVER" check below.
			HashSet<string> given = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
			for ( int i = 0; i < args.Length; ++i )
			{
				string option = args[i];
				Action<string> setValue;
				if ( string.Equals( option, "-HELP", StringComparison.OrdinalIgnoreCase ) )
				{
					this.HelpRequested = true;
				}
				else if ( string.Equals( option, "-BUILDMETADATA", StringComparison.OrdinalIgnoreCase ) )
				{
					this.BuildMetadata = true;
				}
				else if ( !this.m_valueOptions.TryGetValue( option, out setValue ) )
				{
					return this.Fail( "Unknown option: " + option );
				}
				else if ( i + 1 == args.Length || args[i + 1].StartsWith( "-" ) )
				{
					return this.Fail( "No value given for " + option );
				}
				else
				{
					// The pre-increment consumes the value, so the loop's own ++i lands on the
					// next option. With {"-PACK", "foo", "-BUILDMETADATA"}, i = 0 sets PackName to
					// "foo", i becomes 1, and the loop continues at 2.
					setValue( args[++i] );
					given.Add( option );
				}
			}

			// Help is honoured only after the whole list is read, so an unknown option or a
			// missing value still fails before the usage is printed.
			if ( this.HelpRequested )
			{
				this.m_log.Write( USAGE );
				return true;
			}

			foreach ( string option in REQUIRED_OPTIONS )
			{
				if ( !given.Contains( option ) )
				{
					return this.Fail( "Missing required option " + option );
				}
			}

			return true;
		}

		/// <summary>
		/// Returns false so that Parse can return the result of Fail directly.
		/// </summary>
		private bool Fail( string error )
		{
			this.m_log.Error( error );
			this.m_log.Write( USAGE );
			return false;
		}

		private readonly ILog m_log;
		private readonly Dictionary<string, Action<string>> m_valueOptions;
	}
}
