/*
 * Read-only options the program starts with, as filled in by CmdLineArgs.Parse; HelpRequested
 * lives only on the class.
 */
namespace audioDataBuilder
{
	/// <summary>
	/// The options the program is started with.
	/// </summary>
	public interface ICmdLineArgs
	{
		string PerforceHost
		{
			get;
		}

		string PerforceClient
		{
			get;
		}

		string PerforceUsername
		{
			get;
		}

		string PerforcePassword
		{
			get;
		}

		string PerforceDepotRoot
		{
			get;
		}

		string ProjectSettings
		{
			get;
		}

		string ChangeListNumber
		{
			get;
		}

		string PackName
		{
			get;
		}

		string Platform
		{
			get;
		}

		bool BuildMetadata
		{
			get;
		}

		string TempPath
		{
			get;
		}

		string WorkingPath
		{
			get;
		}
	}
}
