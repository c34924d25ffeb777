/*
 * Checks CmdLineArgs.Parse against several command lines, reading what it logs through a TextLog
 * whose writer collects text into a StringBuilder. Parse must return true for help and for a full
 * valid set. It must return false, with a logged reason, for unknown options, missing values and
 * missing required options.
 */
using System.Linq;
using System.Text;
using audioDataBuilder;
using rage.ToolLib.Logging;
using Xunit;

namespace audioDataBuilder.Tests
{
	public class CmdLineArgsTests
	{
		/// <summary>
		/// Keeps what the log writes, for the tests to read.
		/// </summary>
		private class StringLogWriter : ILogWriter
		{
			/// <summary>
			/// A fresh writer is made for each Parse call, so this holds that call's whole log.
			/// </summary>
			public readonly StringBuilder Text = new StringBuilder();

			public void Write(string text)
			{
				this.Text.Append(text);
			}
		}

		/// <summary>
		/// Mixes case, as in -assetproject, so option names are expected to match regardless of
		/// case.
		/// </summary>
		private static readonly string[] Required = { "-ASSETSERVER", "depot", "-assetproject", "ws", "-ASSETUSERNAME", "me", "-DEPOTROOT", "//depot/", "-PROJECTSETTINGS", "audio/ProjectSettings.xml" };

		private static bool Parse(string[] args, out CmdLineArgs cmdLineArgs, out string logText)
		{
			var writer = new StringLogWriter();
			cmdLineArgs = new CmdLineArgs(new TextLog(writer, new ContextStack()));
			bool parsed = cmdLineArgs.Parse(args);
			logText = writer.Text.ToString();
			return parsed;
		}

		[Fact]
		public void ParseFollowsTheCommandLineRules()
		{
			CmdLineArgs cmdLineArgs;
			string logText;

			Assert.True(Parse(new[] { "-help" }, out cmdLineArgs, out logText));
			Assert.True(cmdLineArgs.HelpRequested);
			Assert.Contains("Usage:", logText);

			Assert.True(Parse(Required.Concat(new[] { "-pack", "MUSIC", "-BuildMetadata" }).ToArray(), out cmdLineArgs, out logText));
			Assert.Equal(("depot", "ws", "MUSIC", true), (cmdLineArgs.PerforceHost, cmdLineArgs.PerforceClient, cmdLineArgs.PackName, cmdLineArgs.BuildMetadata));
			// Platform stays null when -PLATFORM is not given.
			Assert.Null(cmdLineArgs.Platform);
			Assert.False(cmdLineArgs.HelpRequested);

			Assert.False(Parse(Required.Concat(new[] { "-FOO", "x" }).ToArray(), out cmdLineArgs, out logText));
			Assert.Contains("Unknown option: -FOO", logText);
			Assert.Contains("Usage:", logText);

			Assert.False(Parse(Required.Concat(new[] { "-PLATFORM" }).ToArray(), out cmdLineArgs, out logText));
			Assert.Contains("No value given for -PLATFORM", logText);

			// An option name standing where a value should be counts as no value.
			Assert.False(Parse(new[] { "-CHANGELIST", "-PACK", "MUSIC" }, out cmdLineArgs, out logText));
			Assert.Contains("No value given for -CHANGELIST", logText);

			// Take(8) keeps four pairs, dropping -PROJECTSETTINGS and its value.
			Assert.False(Parse(Required.Take(8).ToArray(), out cmdLineArgs, out logText));
			Assert.Contains("Missing required option -PROJECTSETTINGS", logText);
			Assert.Contains("Usage:", logText);
		}
	}
}
