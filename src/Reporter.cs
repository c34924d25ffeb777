/*
 * Reads the XML log that the builder wrote and emails a failure report. Each Output element
 * carries a platform attribute and an optional waves and metadata attribute. Any value other than
 * "succeeded" adds a section to the body, and a failed wave build also attaches its full log. The
 * mail is sent only if some text was written. Any exception is logged and not rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using rage;
using rage.ToolLib.Logging;
using rage.ToolLib.Mail;

namespace audioDataBuilder
{
	public class Reporter
	{
		/// <summary>
		/// The log file must already exist when the Reporter is constructed, not only when Run is
		/// called.
		/// </summary>
		public Reporter(ILog log, string logFilePath, IMailSender mailSender, audProjectSettings projectSettings)
		{
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}

			if ((logFilePath ?? "").Length == 0)
			{
				throw new ArgumentException("logFilePath");
			}

			if (false == File.Exists(logFilePath))
			{
				throw new ArgumentException(string.Format("File: {0} does not exist!", logFilePath));
			}

			if (null == mailSender)
			{
				throw new ArgumentNullException("mailSender");
			}

			if (null == projectSettings)
			{
				throw new ArgumentNullException("projectSettings");
			}

			this.m_log = log;
			this.m_logFilePath = logFilePath;
			this.m_mailSender = mailSender;
			this.m_projectSettings = projectSettings;
		}

		/// <summary>
		/// The using statement disposes the message, and with it the attachment streams, after
		/// sending. A missing platform attribute makes Value throw; that exception is logged and no
		/// mail is sent.
		/// </summary>
		public void Run()
		{
			try
			{
				using MailMessage mailMessage = this.CreateMailMessage();
				XDocument outputDoc = XDocument.Load(this.m_logFilePath);
				StringBuilder messageTextBuilder = new StringBuilder();
				foreach (XElement outputElement in outputDoc.Root.Descendants("Output"))
				{
					string platform = outputElement.Attribute("platform").Value;
					XAttribute waveBuildAttribute = outputElement.Attribute("waves");
					if (null != waveBuildAttribute && waveBuildAttribute.Value != "succeeded")
					{
						ProcessFailedWaveBuild(platform, mailMessage, messageTextBuilder, outputElement);
					}

					XAttribute metadataBuildAttribute = outputElement.Attribute("metadata");
					if (null != metadataBuildAttribute && metadataBuildAttribute.Value != "succeeded")
					{
						ProcessFailedMetadataBuild(platform, messageTextBuilder, outputElement);
					}
				}
				string message = messageTextBuilder.ToString();
				if (message.Length > 0)
				{
					mailMessage.Body = message;
					this.m_mailSender.Send(mailMessage);
				}
			}
			catch (Exception e)
			{
				this.m_log.Exception(e);
			}
		}

		/// <summary>
		/// The log text is written to a temp file, then read back into memory for the attachment.
		/// </summary>
		private static void AttachWaveLogFileToMessage(MailMessage mailMessage, string waveLogData, string waveLogFileName)
		{
			string filePath = Path.GetTempPath() + waveLogFileName;
			using (StreamWriter outputStream = new StreamWriter(filePath))
			{
				outputStream.Write(waveLogData);
			}
			// The attachment takes its own copy, so the next failed pack on this platform can
			// reuse the temp file, which is deleted here.
			mailMessage.Attachments.Add(new Attachment(new MemoryStream(File.ReadAllBytes(filePath)), waveLogFileName, "text/plain"));
			File.Delete(filePath);
		}

		/// <summary>
		/// Each Error or Exception element under MetadataCompilerOutput adds its bracketed context
		/// parts, one per line, and then its text. For example, the context "a\[x]b[y]" becomes
		/// "a[x]b[y]", which matches "[x]" and "[y]". A missing context attribute throws, and Run
		/// logs the exception.
		/// </summary>
		private static void ProcessFailedMetadataBuild(string platform, StringBuilder messageTextBuilder, XContainer outputElement)
		{
			messageTextBuilder.Append(string.Format("{0} - metadata build failed!", platform));
			messageTextBuilder.Append(Environment.NewLine);
			messageTextBuilder.Append(Environment.NewLine);
			var metadataCompilerErrorElements = from metadataCompilerOutputElement in outputElement.Descendants("MetadataCompilerOutput")
												from subElement in metadataCompilerOutputElement.Descendants()
												where subElement.Name == "Error" || subElement.Name == "Exception"
												select subElement;

			foreach (var errorElement in metadataCompilerErrorElements)
			{
				var context = errorElement.Attribute("context").Value.Replace("\\[", "[");
				var contextMatches = Regex.Matches(context, @"\[.+?\]");
				foreach (var match in contextMatches)
				{
					messageTextBuilder.Append(match);
					messageTextBuilder.Append(Environment.NewLine);
				}
				messageTextBuilder.Append(errorElement.Value);
				messageTextBuilder.Append(Environment.NewLine);
				messageTextBuilder.Append(Environment.NewLine);
			}
		}

		/// <summary>
		/// The body gets short excerpts and the attachment gets the full logs. The console excerpt
		/// starts at "Invoking Incredibuild..."; without that marker it is the last 500 characters,
		/// so a 1200-character output gives characters 700 to 1199. The IncrediBuild excerpt starts
		/// at the last '|'; without one it is the last 1000 characters.
		/// </summary>
		private static void ProcessFailedWaveBuild(string platform, MailMessage mailMessage, StringBuilder messageTextBuilder, XContainer outputElement)
		{
			// The file name depends only on the platform, so several failed packs on one platform
			// attach files of the same name.
			var waveLogFileName = string.Format("{0}-WaveBuildLog.txt", platform);
			messageTextBuilder.Append(string.Format("{0} - wave build failed! See the attached file \"{1}\" for the complete log.", platform, waveLogFileName));
			messageTextBuilder.Append(Environment.NewLine);
			messageTextBuilder.Append(Environment.NewLine);
			StringBuilder waveLogDataBuilder = new StringBuilder();
			// This happens when the wave build timed out, because no WaveBuild element was written
			// then.
			if (outputElement.Descendants("WaveBuild").Count() <= 0)
			{
				waveLogDataBuilder.Append("No messages found");
			}
			else
			{
				XElement waveBuildElement = outputElement.Descendants("WaveBuild").First();
				if(waveBuildElement.Descendants("ConsoleOutput").Count() > 0)
				{
					string consoleOutput = waveBuildElement.Descendants("ConsoleOutput").First().Value;
					waveLogDataBuilder.Append(consoleOutput);
					int indexOfIncrediBuildInvocation = consoleOutput.IndexOf("Invoking Incredibuild...");
					messageTextBuilder.Append(indexOfIncrediBuildInvocation >= 0 ? consoleOutput.Substring(indexOfIncrediBuildInvocation) : consoleOutput.Length > 500 ? consoleOutput.Substring(consoleOutput.Length - 500) : consoleOutput);
				}
				if(waveBuildElement.Descendants("IncrediBuildOutput").Count() > 0)
				{
					string incrediBuildOutput = waveBuildElement.Descendants("IncrediBuildOutput").First().Value;
					waveLogDataBuilder.Append(Environment.NewLine);
					waveLogDataBuilder.Append(Environment.NewLine);
					waveLogDataBuilder.Append(incrediBuildOutput);	
					messageTextBuilder.Append(Environment.NewLine);
					messageTextBuilder.Append(Environment.NewLine);
					int lastPipeInOutput = incrediBuildOutput.LastIndexOf('|');
					messageTextBuilder.Append(lastPipeInOutput >= 0 ? incrediBuildOutput.Substring(lastPipeInOutput) : incrediBuildOutput.Length > 1000 ? incrediBuildOutput.Substring(incrediBuildOutput.Length - 1000) : incrediBuildOutput);
				}
			}
			AttachWaveLogFileToMessage(mailMessage, waveLogDataBuilder.ToString(), waveLogFileName);
		}

		/// <summary>
		/// Builds a high-priority message with the project name in the subject. A malformed address
		/// makes MailAddress throw; Run catches that exception, logs it and sends nothing.
		/// </summary>
		private MailMessage CreateMailMessage()
		{
			AudioDataBuilderMailSettings mailSettings = this.m_projectSettings.AudioDataBuilderSettings.MailSettings;

			var mailMessage = new MailMessage
			{
				Priority = MailPriority.High,
				From = new MailAddress(mailSettings.FromAddress),
				Subject = string.Format("{0} - Audio Data Build Failed", this.m_projectSettings.GetProjectName())
			};

			foreach (string emailAddress in mailSettings.Addresses)
			{
				mailMessage.To.Add(new MailAddress(emailAddress));
			}

			return mailMessage;
		}

		private readonly ILog m_log;
		private readonly string m_logFilePath;
		private readonly IMailSender m_mailSender;
		private readonly audProjectSettings m_projectSettings;
	}
}
