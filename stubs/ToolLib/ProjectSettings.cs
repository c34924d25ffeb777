// Stand-in for the audio project settings, which can't be had: read from
// a plain XML file, as in stubs/depot/1/audio/ProjectSettings.xml, with what src/ calls.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace rage
{
	/// <summary>
	/// A platform the project builds for.
	/// </summary>
	public class PlatformSetting
	{
		public string Name
		{
			get;
			set;
		}

		public string PlatformTag
		{
			get;
			set;
		}

		public bool BuildEnabled
		{
			get;
			set;
		}

		public string BuildInfo
		{
			get;
			set;
		}

		public string BuildOutput
		{
			get;
			set;
		}
	}

	/// <summary>
	/// A type of metadata, with the object definitions that describe it.
	/// </summary>
	public class audMetadataType
	{
		public string Type
		{
			get;
			set;
		}

		public string ObjectDefinitions
		{
			get;
			set;
		}
	}

	/// <summary>
	/// A metadata file compiled for a type; its output path may hold "{Platform}".
	/// </summary>
	public class audMetadataFile
	{
		public string Type
		{
			get;
			set;
		}

		public string OutputFile
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Where the failure report is mailed.
	/// </summary>
	public class AudioDataBuilderMailSettings
	{
		public string Host
		{
			get;
			set;
		}

		public string FromAddress
		{
			get;
			set;
		}

		public string[] Addresses
		{
			get;
			set;
		}
	}

	/// <summary>
	/// The audio data builder's own settings.
	/// </summary>
	public class AudioDataBuilderSettings
	{
		public AudioDataBuilderMailSettings MailSettings
		{
			get;
			set;
		}
	}

	/// <summary>
	/// The project's settings, loaded from an XML file; paths are relative to the workspace root.
	/// </summary>
	public class audProjectSettings
	{
		public audProjectSettings(string path)
		{
			this.m_root = XDocument.Load(path).Root;
			this.m_platforms = this.m_root.Elements("Platform").Select(e => new PlatformSetting
			{
				Name = (string)e.Attribute("Name"),
				PlatformTag = (string)e.Attribute("PlatformTag"),
				BuildEnabled = (bool)e.Attribute("BuildEnabled"),
				BuildInfo = (string)e.Attribute("BuildInfo"),
				BuildOutput = (string)e.Attribute("BuildOutput")
			}).ToList();
			this.m_metadataTypes = this.m_root.Elements("MetadataType").Select(e => new audMetadataType
			{
				Type = (string)e.Attribute("Type"),
				ObjectDefinitions = (string)e.Attribute("ObjectDefinitions")
			}).ToList();
			this.m_metadataFiles = this.m_root.Elements("MetadataFile").Select(e => new audMetadataFile
			{
				Type = (string)e.Attribute("Type"),
				OutputFile = (string)e.Attribute("OutputFile")
			}).ToList();
			XElement mail = this.m_root.Element("MailSettings");
			this.AudioDataBuilderSettings = new AudioDataBuilderSettings
			{
				MailSettings = new AudioDataBuilderMailSettings
				{
					Host = (string)mail.Attribute("Host"),
					FromAddress = (string)mail.Attribute("FromAddress"),
					Addresses = mail.Elements("Address").Select(e => e.Value).ToArray()
				}
			};
			this.MetadataCompilerJitPaths = this.m_root.Elements("MetadataCompilerJitPath").Select(e => e.Value).ToArray();
		}

		public AudioDataBuilderSettings AudioDataBuilderSettings
		{
			get;
			private set;
		}

		public string[] MetadataCompilerJitPaths
		{
			get;
			private set;
		}

		public string GetProjectName()
		{
			return (string)this.m_root.Element("ProjectName");
		}

		public string GetSoundXmlPath()
		{
			return (string)this.m_root.Element("SoundXmlPath");
		}

		public string GetWaveSlotSettings()
		{
			return (string)this.m_root.Element("WaveSlotSettings");
		}

		public string GetBuildPath()
		{
			return (string)this.m_root.Element("BuildPath");
		}

		public string GetBuildToolsPath()
		{
			return (string)this.m_root.Element("BuildToolsPath");
		}

		public string GetMetadataCompilerPath()
		{
			return (string)this.m_root.Element("MetadataCompilerPath");
		}

		public string GetBackupWorkingPath()
		{
			return (string)this.m_root.Element("BackupWorkingPath");
		}

		public IEnumerable<PlatformSetting> GetPlatformSettings()
		{
			return this.m_platforms;
		}

		public IEnumerable<audMetadataType> GetMetadataTypes()
		{
			return this.m_metadataTypes;
		}

		public IEnumerable<audMetadataFile> GetMetadataSettings()
		{
			return this.m_metadataFiles;
		}

		public void SetCurrentPlatform(PlatformSetting platform)
		{
			this.m_currentPlatform = platform;
		}

		public PlatformSetting GetCurrentPlatform()
		{
			return this.m_currentPlatform;
		}

		/// <summary>
		/// Replaces "{Platform}" with the current platform's tag.
		/// </summary>
		public string ResolvePath(string path)
		{
			return path.Replace("{Platform}", this.m_currentPlatform.PlatformTag);
		}

		private readonly XElement m_root;
		private readonly List<PlatformSetting> m_platforms;
		private readonly List<audMetadataType> m_metadataTypes;
		private readonly List<audMetadataFile> m_metadataFiles;
		private PlatformSetting m_currentPlatform;
	}
}
