// Stand-in for the tool library's mail, which can't be had: sends through
// System.Net.Mail to the host it is given.
using System.Net.Mail;
using rage.ToolLib.Logging;

namespace rage.ToolLib.Mail
{
	/// <summary>
	/// Sends mail messages.
	/// </summary>
	public interface IMailSender
	{
		void Send(MailMessage message);
	}

	/// <summary>
	/// Sends mail over SMTP to a host on its default port.
	/// </summary>
	public class SmtpMailSender : IMailSender
	{
		public SmtpMailSender(ILog log, string host)
		{
			this.m_log = log;
			this.m_host = host;
		}

		public void Send(MailMessage message)
		{
			using (SmtpClient client = new SmtpClient(this.m_host))
			{
				client.Send(message);
			}
			this.m_log.Write(string.Format("Sent \"{0}\" through {1}", message.Subject, this.m_host));
		}

		private readonly ILog m_log;
		private readonly string m_host;
	}
}
