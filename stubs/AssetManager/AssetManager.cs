// Stand-in for the asset manager and its version-control server, which can't be had: it works on
// a local depot folder instead. The depot holds one numbered folder for each submitted changelist,
// with the files that changelist submitted; the head is the highest number. The workspace is a
// local folder, and the depot root (like //depot/) is the depot path that stands for its root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rockstar.AssetManager.Infrastructure;
using Rockstar.AssetManager.Infrastructure.Enums;
using Rockstar.AssetManager.Interfaces;
using rage.ToolLib.Logging;

namespace Rockstar.AssetManager.Infrastructure.Enums
{
	/// <summary>
	/// The kinds of version control an asset manager can connect to.
	/// </summary>
	public enum AssetManagerType
	{
		Perforce
	}
}

namespace Rockstar.AssetManager.Interfaces
{
	/// <summary>
	/// A connection to version control through a workspace.
	/// </summary>
	public interface IAssetManager
	{
		/// <summary>
		/// Copies into the workspace the newest revision, at or below the changelist (head when
		/// none is given), of the file at the path or of each file under that folder.
		/// </summary>
		void GetLatest(string path, bool force, string changeListNumber = null);

		int GetLatestChangeListNumber();

		/// <summary>
		/// Maps a depot path or a workspace-relative path into the workspace.
		/// </summary>
		string GetLocalPath(string path);

		bool ExistsAsAsset(string path);

		bool IsCheckedOut(string path);

		bool IsMarkedForAdd(string path);

		IChangeList CreateChangeList(string description);

		void Disconnect();
	}

	/// <summary>
	/// A pending changelist and the files opened in it.
	/// </summary>
	public interface IChangeList
	{
		string NumberAsString
		{
			get;
		}

		IEnumerable<string> Assets
		{
			get;
		}

		/// <summary>
		/// Opens a submitted file for edit; null when it can't be.
		/// </summary>
		string CheckoutAsset(string path, bool lockAsset);

		bool MarkAssetForAdd(string path, string fileType);

		bool Revert(bool deleteChangeList);

		/// <summary>
		/// Reverts the files opened for edit that are the same as their depot revision.
		/// </summary>
		bool RevertUnchanged();

		bool Submit();

		bool Delete();
	}
}

namespace Rockstar.AssetManager.Main
{
	/// <summary>
	/// Creates asset managers.
	/// </summary>
	public static class AssetManagerFactory
	{
		/// <summary>
		/// Connects to the depot folder named by the host, through the workspace folder named by the
		/// client; a local folder asks for no user or password. Throws when there is no such depot.
		/// </summary>
		public static IAssetManager GetInstance(AssetManagerType type, ILog log, string host, string client, string user, string password, string depotRoot)
		{
			return new DepotFolderAssetManager(host, client, depotRoot);
		}
	}
}

namespace Rockstar.AssetManager.Infrastructure
{
	/// <summary>
	/// An asset manager on a depot folder. Opened files are kept for the life of the connection.
	/// </summary>
	public class DepotFolderAssetManager : IAssetManager
	{
		public DepotFolderAssetManager(string depot, string workspace, string depotRoot)
		{
			if (false == Directory.Exists(depot))
			{
				throw new DirectoryNotFoundException("No depot folder at " + depot);
			}

			this.m_depot = Path.GetFullPath(depot);
			this.m_workspace = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspace)) + Path.DirectorySeparatorChar;
			this.m_depotRoot = depotRoot;
			this.m_lastNumber = this.GetLatestChangeListNumber();
		}

		public void GetLatest(string path, bool force, string changeListNumber = null)
		{
			// Every file is copied, as a forced sync would.
			int last = changeListNumber == null ? int.MaxValue : int.Parse(changeListNumber);
			string relativePath = this.GetDepotRelativePath(path);
			foreach (int number in this.GetSubmittedNumbers().Where(n => n <= last))
			{
				string changeListFolder = Path.Combine(this.m_depot, number.ToString());
				string source = Path.Combine(changeListFolder, relativePath);
				string[] files = Directory.Exists(source) ? Directory.GetFiles(source, "*", SearchOption.AllDirectories) : File.Exists(source) ? new[] { source } : new string[0];
				foreach (string file in files)
				{
					CopyFile(file, this.m_workspace + Path.GetRelativePath(changeListFolder, file));
				}
			}
		}

		public int GetLatestChangeListNumber()
		{
			return this.GetSubmittedNumbers().LastOrDefault();
		}

		public string GetLocalPath(string path)
		{
			string localPath = path.Replace('\\', '/');
			if (localPath.StartsWith(this.m_depotRoot))
			{
				localPath = localPath.Substring(this.m_depotRoot.Length).TrimStart('/');
			}

			return Path.Combine(this.m_workspace, localPath);
		}

		public bool ExistsAsAsset(string path)
		{
			return null != this.GetHeadRevision(path);
		}

		public bool IsCheckedOut(string path)
		{
			return this.GetOpenedAction(path) == DepotFolderChangeList.Edit;
		}

		public bool IsMarkedForAdd(string path)
		{
			return this.GetOpenedAction(path) == DepotFolderChangeList.Add;
		}

		public IChangeList CreateChangeList(string description)
		{
			var changeList = new DepotFolderChangeList(this, ++this.m_lastNumber);
			this.m_changeLists.Add(changeList);
			return changeList;
		}

		public void Disconnect()
		{
		}

		/// <summary>
		/// The depot file of the newest revision of the file at a path, or null.
		/// </summary>
		internal string GetHeadRevision(string path)
		{
			string relativePath = this.GetDepotRelativePath(path);
			return this.GetSubmittedNumbers().Reverse()
				.Select(n => Path.Combine(this.m_depot, n.ToString(), relativePath))
				.FirstOrDefault(File.Exists);
		}

		/// <summary>
		/// Writes files from the workspace into the depot as a changelist after the head.
		/// </summary>
		internal void Submit(int number, IEnumerable<string> localPaths)
		{
			string changeListFolder = Path.Combine(this.m_depot, Math.Max(number, this.GetLatestChangeListNumber() + 1).ToString());
			foreach (string localPath in localPaths)
			{
				CopyFile(localPath, Path.Combine(changeListFolder, this.GetDepotRelativePath(localPath)));
			}
		}

		internal static void CopyFile(string source, string target)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(source, target, true);
		}

		private string GetOpenedAction(string path)
		{
			string localPath = this.GetLocalPath(path);
			return this.m_changeLists.Select(c => c.GetAction(localPath)).FirstOrDefault(a => a != null);
		}

		private string GetDepotRelativePath(string path)
		{
			return Path.GetRelativePath(this.m_workspace, this.GetLocalPath(path));
		}

		private IEnumerable<int> GetSubmittedNumbers()
		{
			var numbers = new List<int>();
			foreach (string folder in Directory.GetDirectories(this.m_depot))
			{
				int number;
				if (int.TryParse(Path.GetFileName(folder), out number))
				{
					numbers.Add(number);
				}
			}

			numbers.Sort();
			return numbers;
		}

		private readonly List<DepotFolderChangeList> m_changeLists = new List<DepotFolderChangeList>();
		private readonly string m_depot;
		private readonly string m_depotRoot;
		private readonly string m_workspace;
		private int m_lastNumber;
	}

	/// <summary>
	/// A pending changelist on a depot folder.
	/// </summary>
	public class DepotFolderChangeList : IChangeList
	{
		internal const string Edit = "edit";
		internal const string Add = "add";

		internal DepotFolderChangeList(DepotFolderAssetManager assetMgr, int number)
		{
			this.m_assetMgr = assetMgr;
			this.m_number = number;
		}

		public string NumberAsString
		{
			get
			{
				return this.m_number.ToString();
			}
		}

		public IEnumerable<string> Assets
		{
			get
			{
				return this.m_opened.Keys.ToList();
			}
		}

		public string CheckoutAsset(string path, bool lockAsset)
		{
			string localPath = this.m_assetMgr.GetLocalPath(path);
			if (false == this.m_assetMgr.ExistsAsAsset(localPath) || this.m_assetMgr.IsCheckedOut(localPath))
			{
				return null;
			}

			this.m_opened[localPath] = Edit;
			return localPath;
		}

		public bool MarkAssetForAdd(string path, string fileType)
		{
			string localPath = this.m_assetMgr.GetLocalPath(path);
			if (this.m_assetMgr.ExistsAsAsset(localPath) || this.m_assetMgr.IsMarkedForAdd(localPath))
			{
				return false;
			}

			this.m_opened[localPath] = Add;
			return true;
		}

		public bool Revert(bool deleteChangeList)
		{
			// Files opened for edit get their depot revision back; added files stay as they are.
			foreach (string localPath in this.m_opened.Where(o => o.Value == Edit).Select(o => o.Key))
			{
				this.m_assetMgr.GetLatest(localPath, true);
			}

			this.m_opened.Clear();
			return true;
		}

		public bool RevertUnchanged()
		{
			foreach (string localPath in this.m_opened.Where(o => o.Value == Edit).Select(o => o.Key).ToList())
			{
				if (File.ReadAllBytes(localPath).SequenceEqual(File.ReadAllBytes(this.m_assetMgr.GetHeadRevision(localPath))))
				{
					this.m_opened.Remove(localPath);
				}
			}

			return true;
		}

		public bool Submit()
		{
			if (0 == this.m_opened.Count)
			{
				return false;
			}

			this.m_assetMgr.Submit(this.m_number, this.m_opened.Keys);
			this.m_opened.Clear();
			return true;
		}

		/// <summary>
		/// Deletes the changelist, which can only be done when it holds no files.
		/// </summary>
		public bool Delete()
		{
			return 0 == this.m_opened.Count;
		}

		internal string GetAction(string localPath)
		{
			string action;
			return this.m_opened.TryGetValue(localPath, out action) ? action : null;
		}

		private readonly DepotFolderAssetManager m_assetMgr;
		private readonly int m_number;
		private readonly Dictionary<string, string> m_opened = new Dictionary<string, string>();
	}
}
