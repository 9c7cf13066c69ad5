/*
 * Watches one folder for files that match a pattern and tells registered users about each file
 * that is new or has changed. The FileSystemWatcher events only raise a volatile flag. A timer
 * callback checks that flag, rescans the folder and compares each file's write time and length
 * with a snapshot keyed by lowercase name. Initialize must run first: it fills the snapshot before
 * the watcher and timer start, so files already present are never reported. The user list is
 * locked and copied before callbacks run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;

using Lanralin.Misc;

namespace Lanralin.CoreClient
{
	public class CoreFilesWatcher
	{
		/// <summary>
		/// Created lazily on first access; the constructor is private, so this is the only way to
		/// get an instance.
		/// </summary>
		private static CoreFilesWatcher m_Instance;
		public static CoreFilesWatcher Instance
		{
			get
			{
				if (m_Instance == null)
				{
					m_Instance = new CoreFilesWatcher();
				}
				return m_Instance;
			}
		}

		/// <summary>
		/// The last FileInfo seen for each lowercase file name. Each rescan compares against it,
		/// and entries are never removed.
		/// </summary>
		ConcurrentDictionary<string, FileInfo> m_FilesDictionary = new ConcurrentDictionary<string, FileInfo>();
		List<ICoreFileNotifyUser> m_Users = new List<ICoreFileNotifyUser>();

		FileSystemWatcher m_Watcher;
		System.Threading.Timer m_Timer;

		bool m_Initialized;
		/// <summary>
		/// Volatile because watcher event threads set it while the timer thread reads and clears
		/// it.
		/// </summary>
		volatile bool m_FilesChanged;
		public string ClientDown { get; set; }
		public string Pattern { get; set; }
		/// <summary>
		/// In milliseconds; the default of 10 seconds gives 10000.
		/// </summary>
		public Int64 CheckInterval { get; set; }

		private CoreFilesWatcher()
		{
			CheckInterval = (Int64)(new TimeSpan(0, 0, 10).TotalMilliseconds);

			// Created with no due time, so the callback cannot fire until Initialize calls Change.
			m_Timer = new Timer(new TimerCallback(TimerFilesChanged));
		}

		public void Initialize(string targetFolder, string pattern)
		{
			ClientDown = targetFolder;

			if (string.IsNullOrEmpty(ClientDown))
			{
				// A null or empty target falls back to a ClientDown folder under the run
				// directory.
				ClientDown = Path.Combine(AceFile.Instance.RunDir, "ClientDown");
			}

			if (!Directory.Exists(ClientDown))
			{
				Directory.CreateDirectory(ClientDown);
			}

			Pattern = pattern;
			if (string.IsNullOrEmpty(Pattern))
				Pattern = "*.*";

			// The snapshot is taken before watching starts, so files already in the folder are
			// treated as known rather than new.
			GetFirstFiles();

			InitWatcher();

			m_Initialized = true;

			// Fires immediately, then periodically. After the first callback, the Resume call in
			// its finally block switches the timer to one-shot rescheduling.
			m_Timer.Change(0, CheckInterval);
		}

		public void Suspend()
		{
			// Stops the timer completely until Resume is called.
			m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		public void Resume()
		{
			if (m_Initialized)
			{
				// One-shot: fires once after CheckInterval. Because each callback ends by calling
				// Resume, every check schedules the next one, so checks never overlap. Before
				// Initialize this does nothing.
				m_Timer.Change(CheckInterval, Timeout.Infinite);
			}
		}

		void GetFirstFiles()
		{
			List<FileInfo> flist = AceFile.GetFiles(ClientDown, Pattern, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < flist.Count; ++i)
			{
				FileInfo fi = flist[i];
				m_FilesDictionary.GetOrAdd(fi.Name.ToLower(), fi);
			}
		}


		bool InitWatcher()
		{
			// A second call leaves the existing watcher in place.
			if (m_Watcher != null)
				return false;

			if (!Directory.Exists(ClientDown))
				return false;

			m_Watcher = new FileSystemWatcher();
			m_Watcher.Path = ClientDown;

			// Only name and size changes raise events, and Deleted is not subscribed, so a removed
			// file stays in the snapshot.
			m_Watcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.Size);

			// Add event handlers.
			m_Watcher.Changed += new FileSystemEventHandler(this.HandleWatchFolderChanged);
			m_Watcher.Created += new FileSystemEventHandler(this.HandleWatchFolderChanged);
			m_Watcher.Renamed += new RenamedEventHandler(m_Watcher_Renamed);

			// Begin watching.
			m_Watcher.EnableRaisingEvents = true;

			return true;
		}

		private void HandleWatchFolderChanged(object sender, FileSystemEventArgs e)
		{
			// Only the flag is set here, so a burst of events leads to a single rescan on the next
			// tick.
			m_FilesChanged = true;
		}

		private void m_Watcher_Renamed(object sender, RenamedEventArgs e)
		{
			m_FilesChanged = true;
		}

		void TimerFilesChanged(object o)
		{
			try
			{
				if (!m_FilesChanged)
					return;

				// The timer is stopped and the flag cleared before scanning, so events that arrive
				// during the scan set the flag again and trigger another pass later.
				Suspend();

				m_FilesChanged = false;

				GetUpdatedFiles();
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex, "fail to notify core files");
			}
			finally
			{
				// Also runs on the early return above, so the timer is always re-armed.
				Resume();
			}
		}

		void GetUpdatedFiles()
		{
			List<FileInfo> flist = AceFile.GetFiles(ClientDown, Pattern, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < flist.Count; ++i)
			{
				FileInfo fi = flist[i];

				string key = fi.Name.ToLower();
				FileInfo lastf;
				// A file counts as new when its name is unknown or its time or length differ. For
				// example, a.txt rewritten with a new write time is reported again.
				if (!m_FilesDictionary.TryGetValue(key, out lastf) ||
					!EqualFileInfo(fi, lastf))
				{
					Logger.WriteInfo("New Core file {0} ({1}", fi.Name, fi.LastWriteTime);

					// The snapshot is updated before notifying, so the same file is not reported
					// again on the next pass.
					m_FilesDictionary[key] = fi;

					NotifyNewFile(fi);
				}
			}
		}

		private bool EqualFileInfo(FileInfo fi1, FileInfo fi2)
		{
			// Content is not compared; equal write time and length count as unchanged.
			return ((fi1.LastWriteTime == fi2.LastWriteTime) && 
				(fi1.Length == fi2.Length));
		}

		public void RegisterNotifyUser(ICoreFileNotifyUser user)
		{
			if (user == null)
				return;
			lock (m_Users)
			{
				// Null users and duplicate registrations are ignored.
				if (!m_Users.Contains(user))
					m_Users.Add(user);
			}
		}

		public void UnRegisterNotifyUser(ICoreFileNotifyUser user)
		{
			if (user == null)
				return;
			lock (m_Users)
			{
				if (m_Users.Contains(user))
					m_Users.Remove(user);
			}
		}

		private void NotifyNewFile(FileInfo fi)
		{
			ICoreFileNotifyUser[] users;
			lock (m_Users)
			{
				// Callbacks run on a copy outside the lock, so a user may register or unregister
				// during a callback. One user's exception is logged, and the remaining users are
				// still notified.
				users = m_Users.ToArray();
			}
			for (int i = 0; i < users.Length; ++i)
			{
				try
				{
					users[i].OnNotifyCoreFile(fi);
				}
				catch (Exception ex)
				{
					Logger.WriteException(ex, "fail to notify core file " + fi.Name);
				}
			}
		}




	}
}
