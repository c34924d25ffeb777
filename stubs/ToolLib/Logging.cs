// Stand-in for the tool library's logging, which can't be had: only what
// src/ and the other stand-ins call. TextLog writes lines; XmlLog writes one XML document.
using System;
using System.IO;
using System.Xml.Linq;

namespace rage.ToolLib.Logging
{
	/// <summary>
	/// A log of messages, warnings, errors, exceptions and XML elements.
	/// </summary>
	public interface ILog
	{
		void Write(string message);

		void Write(XElement element);

		void WriteFormatted(string format, params object[] args);

		void Error(string message);

		void Warning(string message);

		void Warning(string message, string detail);

		void Exception(Exception exception);
	}

	/// <summary>
	/// Where a log's text goes.
	/// </summary>
	public interface ILogWriter
	{
		void Write(string text);
	}

	/// <summary>
	/// The context of the messages being logged; nothing in this program pushes one.
	/// </summary>
	public class ContextStack
	{
	}

	/// <summary>
	/// Writes to the console.
	/// </summary>
	public class ConsoleLogWriter : ILogWriter
	{
		public void Write(string text)
		{
			Console.Write(text);
		}
	}

	/// <summary>
	/// Drops everything written to it.
	/// </summary>
	public class NullLogWriter : ILogWriter
	{
		public void Write(string text)
		{
		}
	}

	/// <summary>
	/// Writes to a file, replacing what it held.
	/// </summary>
	public class FileLogWriter : ILogWriter, IDisposable
	{
		public FileLogWriter(string path)
		{
			this.m_writer = new StreamWriter(path);
		}

		public void Write(string text)
		{
			this.m_writer.Write(text);
		}

		public void Dispose()
		{
			this.m_writer.Dispose();
		}

		private readonly StreamWriter m_writer;
	}

	/// <summary>
	/// Routes every kind of entry to Add, by the name of its kind.
	/// </summary>
	public abstract class LogBase : ILog
	{
		protected LogBase(ILogWriter writer)
		{
			this.m_writer = writer;
		}

		public void Write(string message)
		{
			this.Add("Message", message);
		}

		public abstract void Write(XElement element);

		public void WriteFormatted(string format, params object[] args)
		{
			this.Add("Message", string.Format(format, args));
		}

		public void Error(string message)
		{
			this.Add("Error", message);
		}

		public void Warning(string message)
		{
			this.Add("Warning", message);
		}

		public void Warning(string message, string detail)
		{
			this.Add("Warning", message + ": " + detail);
		}

		public void Exception(Exception exception)
		{
			this.Add("Exception", exception.ToString());
		}

		protected abstract void Add(string kind, string text);

		protected readonly ILogWriter m_writer;
	}

	/// <summary>
	/// Writes each entry as a line of text; all but messages are prefixed with their kind.
	/// </summary>
	public class TextLog : LogBase
	{
		public TextLog(ILogWriter writer, ContextStack contextStack) : base(writer)
		{
		}

		public override void Write(XElement element)
		{
			this.Add("Message", element.ToString());
		}

		protected override void Add(string kind, string text)
		{
			this.m_writer.Write((kind == "Message" ? text : kind + ": " + text) + Environment.NewLine);
		}
	}

	/// <summary>
	/// Collects the entries as children of one root element, and writes the document when disposed.
	/// </summary>
	public class XmlLog : LogBase, IDisposable
	{
		public XmlLog(ILogWriter writer, ContextStack contextStack, string rootName) : base(writer)
		{
			this.m_root = new XElement(rootName);
		}

		public override void Write(XElement element)
		{
			this.m_root.Add(element);
		}

		public void Dispose()
		{
			this.m_writer.Write(new XDocument(this.m_root).ToString());
		}

		protected override void Add(string kind, string text)
		{
			this.m_root.Add(new XElement(kind, text));
		}

		private readonly XElement m_root;
	}
}
