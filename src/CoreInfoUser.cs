/*
 * Reacts to XML results about core data and tells an owner when a tracked value changes. The
 * abstract base holds the owner, LastValue and an attribute reader that tolerates nulls.
 * ParamsInfoUser tracks the UpdateTime attribute of a ParamsTree element. FileInfoUser tracks the
 * Time of one named file in a FilesInfo list, copies that file from the core location into a
 * target folder, and reports the change only after a copy succeeds. Owners receive the previous
 * and new value through OnCoreInfoValueChanged.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using Lanralin.Misc;
using Lanralin.Core;

namespace Lanralin.CoreClient
{
	public abstract class CoreInfoUser : ICoreInfoUser, ICoreClientBase
	{
		protected ICoreInfoUserOwner m_Owner;

		public CoreInfoUser(ICoreInfoUserOwner owner)
		{
			m_Owner = owner;
		}
    public abstract void ProcessResult(XElement elm);
    /// <summary>
    /// Compared with each incoming result to detect a change; it starts as null.
    /// </summary>
    public string LastValue {get;set;}

    public virtual void OnConnected()
    {

    }
    public void OnPermissions()
    {
    }

    #region static
    /// <summary>
    /// Returns null when either the element or the attribute is missing, so callers get null rather
    /// than an exception.
    /// </summary>
    public static string ElmentAttributeValue(XElement elm, string attrName)
    {
      if (elm == null)
				return null;

      XAttribute atr = elm.Attribute(attrName);
      if (atr == null)
				return null;

      return atr.Value;
    } 
    #endregion

	}

  public class ParamsInfoUser : CoreInfoUser
  {
    public ParamsInfoUser(ICoreInfoUserOwner owner)
      : base(owner)
    {
    }
    public override void ProcessResult(XElement elm)
    {
      if (elm == null)
      {
        return;
      }

      try
      {
        var ptElm = elm.Element("ParamsTree");
        if (ptElm == null)
        {
          return;
        }

        string v = CoreInfoUser.ElmentAttributeValue(ptElm, "UpdateTime");
        // A missing attribute yields null, which still counts as a value. For example, LastValue
        // "A" followed by a result of "B" sends ("A", "B") to the owner; the first result sends
        // (null, value).
        if (v != this.LastValue)
        {
          string prev = this.LastValue;
          this.LastValue = v;
          if (m_Owner != null)
          {
            m_Owner.OnCoreInfoValueChanged(prev, LastValue);
          }
        }
      }
      catch (Exception )
      {
        // Any exception, including one thrown by the owner callback, is dropped. In that case
        // LastValue may already hold the new value.
        return;
      }
    }

    public override void OnConnected()
    {
      if (this.m_Owner != null)
      {
        // On connect, the owner gets the current value as both previous and new, so it can refresh
        // even though nothing changed.
        this.m_Owner.OnCoreInfoValueChanged(this.LastValue, this.LastValue);
      }
    }

    /// <summary>
    /// This hides the base method with new rather than overriding it, so a call through a
    /// CoreInfoUser reference runs the base version.
    /// </summary>
    public new void OnPermissions()
    {
    }

  }

	public class FileInfoUser : CoreInfoUser
	{
		public FileInfoUser(ICoreInfoUserOwner owner, string fname)
			: this(owner, fname, "")
		{
		}

		/// <summary>
		/// MinValue means nothing has been processed yet, so the one-minute throttle below does not
		/// apply to the first result.
		/// </summary>
		DateTime m_LastProcessTime = DateTime.MinValue;
		TimeSpan m_AllowProcessDiff = new TimeSpan(0, 1, 0);

		public FileInfoUser(ICoreInfoUserOwner owner, string fname, string targetFolder)
			: base(owner)
		{
      this.FileName = fname;
			this.TargetFolder = targetFolder;
      this.FileLocation = "";
      this.FileLength = 0;

      // Reads the time and length of any existing local copy, so a file already in place is
      // compared against instead of being treated as missing.
      GetClientFileInfo();
		}

    public string FileLocation { get; private set; }
		public string TargetFolder {get;private set;}
		public string FileName{get;private set;}
		public DateTime FileTime{get;private set;}
    public long FileLength { get; private set; }

    void GetClientFileInfo()
    {
      if (string.IsNullOrEmpty(this.TargetFolder))
      {
        return;
      }

      string fiPath = Path.Combine(this.TargetFolder, this.FileName);
      try
      {
        if (!File.Exists(fiPath))
        {
          return;
        }

        FileInfo fi = new FileInfo(fiPath);
        if (fi == null)
        {
          return;
        }

        this.FileTime = fi.LastWriteTime;
        this.FileLength = fi.Length;
      }
      catch
      {
        // Any IO error is treated as having no local file.
        this.FileTime = DateTime.MinValue;
        this.FileLength = 0;
      }
    }

		public override void ProcessResult(XElement elm)
		{
			// Throttle example: a result processed at 10:00:00 causes one at 10:00:40 to be
			// ignored, while one at 10:01:05 is processed.
			if ((m_LastProcessTime != DateTime.MinValue) && 
				((DateTime.Now - m_LastProcessTime) < m_AllowProcessDiff))
				return;

			// Stamped before the XML is inspected, so a result without FilesInfo or without a
			// matching file still starts a new one-minute window.
			m_LastProcessTime = DateTime.Now;

			var filesInfoElm = elm.Element("FilesInfo");
			if (filesInfoElm == null)
				return;

			var dirAttr = CoreInfoUser.ElmentAttributeValue(filesInfoElm, "Dir");
			if (!string.IsNullOrEmpty(dirAttr))
			{
				// When Dir is absent, the previous FileLocation is kept.
				FileLocation = CoreClient.Instance.GetCorePath(dirAttr);
			}

			var filesEnum = filesInfoElm.Elements().Where(el => el.Name == "File");
			foreach (XElement fileElm in filesEnum)
			{
				if (fileElm.Name != "File")
					continue;

				string name = CoreInfoUser.ElmentAttributeValue(fileElm, "Name");
				// A match requires FileName to equal the lowercased Name attribute.
				if (name.ToLower() != this.FileName)
					continue;

				string strLen = CoreInfoUser.ElmentAttributeValue(fileElm, "Length");

				string strTime = CoreInfoUser.ElmentAttributeValue(fileElm, "Time");

				DateTime t;
				// An unparsable Time ends this result with no change to LastValue or FileTime.
				if (!DateTimeParser.TryParseExact(strTime, out t))
					return;

				string prev = this.LastValue;
				this.LastValue = strTime;

				// Comparing the ToString forms means a difference smaller than the format shows
				// does not trigger a copy.
				if (FileTime.ToString() != t.ToString())
				{
          long len = 0;
          // The length is updated before the copy, even if the copy then fails.
          if (long.TryParse(strLen, out len))
          {
            FileLength = len;
          }
					
					// The owner is told only when a copy really took place; until then FileTime and
					// LastValue stay as they were, so a later call tries the copy again.
					if (this.CopyToClient())
					{
						FileTime = t;
						Logger.WriteInfo("FileInfoUser: copy {0} file from {1} to {2}", 
							FileName , FileLocation, TargetFolder);

						if (m_Owner != null)
							m_Owner.OnCoreInfoValueChanged(prev, LastValue);
					}
					else
					{
						this.LastValue = prev;
					}
				}

				// Only the first File element with a matching name is handled.
				return;
			}

		}

    /// <summary>
    /// Returns true only when a new copy was moved into the target folder. Missing folders, an
    /// unchanged destination and any error all return false.
    /// </summary>
    public bool CopyToClient()
    {
      if(string.IsNullOrEmpty(TargetFolder) || string.IsNullOrEmpty(FileLocation))
      {
        return false;
      }
      string sourcePath = Path.Combine(FileLocation, FileName);
      string destPath = Path.Combine(TargetFolder, FileName);

      try
      {
        DateTime  writeTime = File.GetLastWriteTime(sourcePath);
				// A destination with the same write time counts as already copied. Returning false
				// here makes ProcessResult restore LastValue and skip notifying the owner.
				if (File.Exists(destPath) && (File.GetLastWriteTime(destPath) == writeTime))
				{
					return false;
				}

        // The file is copied to a temporary file first and then moved into place with the source
        // write time. The check above compares against that write time on later calls.
        string tempFile = AceFile.Instance.GetTempFileName("", this.FileName);
        File.Copy(sourcePath, tempFile, true);

        return AceFile.MoveFileWithTime(tempFile, destPath, writeTime);
      }
      catch(Exception ex)
      {
        // Errors are logged and reported as false; nothing is thrown to ProcessResult.
        Logger.WriteException(ex,
          string.Format("FileInfoUser: fail to copy file from {0} to {1}", sourcePath, destPath));
        return false;
      }
    }
	}
}
