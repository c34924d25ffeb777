/*
 * Feeds Reporter a hand-written XML build log with one succeeded and three failed outputs, then
 * checks the single mail it would send. KeptMailSender stands in for IMailSender and keeps the
 * message and a summary of its attachments, so nothing is actually mailed.
 */
using System.IO;
using System.Linq;
using System.Net.Mail;
using rage;
using rage.ToolLib.Logging;
using rage.ToolLib.Mail;
using Xunit;

namespace audioDataBuilder.Tests
{
	public class ReporterTests
	{
		/// <summary>
		/// Keeps the messages it is given instead of sending them.
		/// </summary>
		private class KeptMailSender : IMailSender
		{
			public MailMessage Message;
			public string[] Attachments;

			public void Send(MailMessage message)
			{
				this.Message = message;
				// Each attachment becomes its name plus the first line of its content, for example
				// "PC-WaveBuildLog.txt -PACK AMBIENCE".
				this.Attachments = message.Attachments.Select(a => a.Name + " " + new StreamReader(a.ContentStream).ReadLine()).ToArray();
			}
		}

		[Fact]
		public void ReporterMailsEachFailure()
		{
			string logPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AudioDataBuilderLog.xml");
			File.WriteAllText(logPath,
@"<AudioDataBuilderLog>
	<Output platform=""PC"" waves=""succeeded""><WaveBuild><ConsoleOutput>fine</ConsoleOutput></WaveBuild></Output>
	<Output platform=""PC"" waves=""failed"">
		<WaveBuild>
			<ConsoleOutput>-PACK AMBIENCE
Invoking Incredibuild...
Error: no pending waves</ConsoleOutput>
			<IncrediBuildOutput>start | PC AMBIENCE | failed</IncrediBuildOutput>
		</WaveBuild>
	</Output>
	<Output platform=""PC"" waves=""failed""><WaveBuild><ConsoleOutput>-PACK MUSIC</ConsoleOutput></WaveBuild></Output>
	<Output platform=""LINUX"" metadata=""failed"">
		<MetadataCompilerOutput>
			<Error context=""[Objects/Dialogue.xml]\[line 3]"">Bad XML</Error>
		</MetadataCompilerOutput>
	</Output>
</AudioDataBuilderLog>");
			var settings = new audProjectSettings(Path.Combine(BuildTests.Root, "stubs", "depot", "1", "audio", "ProjectSettings.xml"));
			var mailSender = new KeptMailSender();

			// NullLogWriter discards Reporter's own log text; only the mail is checked.
			new Reporter(new TextLog(new NullLogWriter(), new ContextStack()), logPath, mailSender, settings).Run();

			MailMessage message = mailSender.Message;
			Assert.Equal("Example - Audio Data Build Failed", message.Subject);
			Assert.Equal("audio-team@localhost", message.To.Single().Address);
			// One section is expected per failure and none for the success. The AMBIENCE section
			// drops its -PACK line and keeps only "| failed" from the IncrediBuild line. The
			// backslash in the metadata context becomes a line break. Line endings are normalised
			// first.
			Assert.Equal(
				"PC - wave build failed! See the attached file \"PC-WaveBuildLog.txt\" for the complete log.\n\n" +
				"Invoking Incredibuild...\nError: no pending waves\n\n| failed" +
				"PC - wave build failed! See the attached file \"PC-WaveBuildLog.txt\" for the complete log.\n\n-PACK MUSIC" +
				"LINUX - metadata build failed!\n\n[Objects/Dialogue.xml]\n[line 3]\nBad XML\n\n",
				message.Body.Replace("\r\n", "\n"));
			// Only the two wave failures carry attachments, each holding that output's full
			// console text.
			Assert.Equal(new[] { "PC-WaveBuildLog.txt -PACK AMBIENCE", "PC-WaveBuildLog.txt -PACK MUSIC" }, mailSender.Attachments);
		}
	}
}
