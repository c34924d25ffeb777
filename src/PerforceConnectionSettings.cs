/*
 * Holds the Perforce connection values that Program copies from the command line and passes to
 * Builder.
 */
namespace audioDataBuilder
{
	public class PerforceConnectionSettings
	{
		public string Client
		{
			get;
			set;
		}

		public string DepotRoot
		{
			get;
			set;
		}

		public string Host
		{
			get;
			set;
		}

		public string Password
		{
			get;
			set;
		}

		public string Username
		{
			get;
			set;
		}
	}
}
