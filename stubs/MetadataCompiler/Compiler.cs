// Stand-in for the metadata compiler's library, which can't be
// had: what Builder calls, and the object definitions' version. Builder loads this assembly from
// the synced tools folder (Builder.JitPaths); Program.cs beside it is the compiler program.
using System;
using System.IO;
using System.Xml.Linq;
using rage.Reflection;
using rage.ToolLib.Logging;

namespace rage.Reflection
{
	/// <summary>
	/// Finds the types that object definitions name in the assemblies of the JIT paths; the
	/// stand-in's definitions name none.
	/// </summary>
	public class Reflector
	{
		public Reflector(ILog log, string[] jitPaths)
		{
		}
	}
}

namespace rage.Compiler
{
	/// <summary>
	/// What a compiler is made for.
	/// </summary>
	[Flags]
	public enum CompilationMode
	{
		None = 0,
		CreateCatalog = 1,
		LoadObjectData = 2
	}

	/// <summary>
	/// Tracks the sizes of compiled objects; the stand-in compiles none in this library.
	/// </summary>
	public class ObjectSizeTracker
	{
	}

	/// <summary>
	/// The strings of compiled objects; the stand-in compiles none in this library.
	/// </summary>
	public class StringTable
	{
	}

	/// <summary>
	/// Finds compiled objects by name; the stand-in compiles none in this library.
	/// </summary>
	public class CompiledObjectLookup
	{
	}

	/// <summary>
	/// Compiles metadata from the sound XML; here it loads the object definitions and their version.
	/// </summary>
	public class MetaDataCompiler
	{
		public MetaDataCompiler(ILog log, string workingPath, string soundXmlPath, audProjectSettings projectSettings, Reflector reflector, ObjectSizeTracker sizeTracker, StringTable stringTable, CompiledObjectLookup objectLookup, CompilationMode mode)
		{
			this.m_workingPath = workingPath;
		}

		/// <summary>
		/// The object definitions' version, appended to the output files' names.
		/// </summary>
		public int Version
		{
			get;
			private set;
		}

		/// <summary>
		/// Loads the object definitions file, relative to the working path.
		/// </summary>
		public void LoadTypeDefinitions(string objectDefinitions)
		{
			this.Version = (int)XDocument.Load(Path.Combine(this.m_workingPath, objectDefinitions)).Root.Attribute("version");
		}

		private readonly string m_workingPath;
	}
}
