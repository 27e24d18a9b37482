/*
 * Installs and builds password-protected zip packages with SharpZipLib. Create scans a directory
 * through FileSystemScanner callbacks into a new archive, leaving out files whose extension is in
 * the filter list. Extract and Extract2 walk every entry and hand files to ExtractFile or
 * ExtractFile2. Those methods redirect an entry to a ".org" twin when one exists, copy any file
 * they replace into the backup directory and stamp the entry's time on the written file. Extract
 * writes a JSON summary, while Extract2 logs each step, takes sites offline, brings them back
 * online and zips each backup tree before deleting it. backupDir is joined by plain concatenation,
 * so it must end with a separator.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Permissions;
using System.Collections;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
namespace base_level
{
	public class base_zip
	{
	  /// <summary>
	  /// Applied to every archive this class opens or creates, except those written by
	  /// CompressWithoutPassword.
	  /// </summary>
	  private string password_="ZIP_PASSWORD_PLACEHOLDER";
		private UseZip64 useZip64_= UseZip64.Off;
		/// <summary>
		/// The archive being built by Create; the scanner callbacks add to it, so it only holds a
		/// meaningful value during a Create call.
		/// </summary>
		private ZipFile activeZipFile_;
		/// <summary>
		/// Extension list set by Create and read by ProcessFile from inside the scanner callback.
		/// </summary>
		private ArrayList fileFilter_=null;
		private bool recursive_=true;
		private bool addEmptyDirectoryEntries_=true;
		private int bufferSize_=4096;
		/// <summary>
		/// Allocated lazily by GetBuffer and then shared by every ExtractFile and ExtractFile2 call
		/// on this instance.
		/// </summary>
		private byte[] buffer_;

		/// <summary>
		/// Returns true once the update commits; any exception, including one from the scan, is
		/// swallowed and reported as false.
		/// </summary>
		public bool Create(string zipFileName, string directoryName, ArrayList fileFilter)
		{
		  try
		  {
		    fileFilter_=fileFilter;
		    using(ZipFile zipFile = ZipFile.Create(zipFileName))
        {
          zipFile.Password=this.password_;

		    zipFile.UseZip64 = useZip64_;
		    zipFile.BeginUpdate();

		    activeZipFile_ = zipFile;

		    string sourceDirectory=Path.GetFullPath(directoryName);
		    // The last path segment of directoryName plus "*", turned into a regex by
		    // WildcardToRegex, becomes the scanner's file filter; it matches the full path of every
		    // file below that directory, also when the directory name has a dot.
		    string directoryFilter=Path.GetFileName(directoryName)+"*";
		    // Entry names are made relative to sourceDirectory, so the archive does not contain
		    // absolute paths.
		    zipFile.NameTransform = new ZipNameTransform(sourceDirectory);

		    FileSystemScanner scanner = new FileSystemScanner(base_zip.WildcardToRegex(directoryFilter));
		    scanner.ProcessFile = new ProcessFileHandler(this.ProcessFile);
		    scanner.ProcessDirectory += this.ProcessDirectory;
		    scanner.Scan(sourceDirectory, recursive_);

		    // Nothing queued since BeginUpdate reaches the archive until this call.
		    zipFile.CommitUpdate();
			}
			return true;
		  }
		  catch
		  {
		    return false;
		  }
		}

    /// <summary>
    /// Skips a file whose extension matches any filter entry, ignoring case; filter entries must
    /// include the dot, e.g. ".log", because Path.GetExtension returns it. A failing Add is
    /// ignored, so that file is simply absent from the archive.
    /// </summary>
    private void ProcessFile(object sender, ICSharpCode.SharpZipLib.Core.ScanEventArgs args)
    {
      if (fileFilter_ != null)
      {
        foreach (string s in fileFilter_)
        {
          string fileExt=Path.GetExtension(args.Name).ToLower();
          string fileFilterExt=s.ToLower();
          if (fileExt.CompareTo(fileFilterExt)==0){
            return;
          }
        }
      }

			try{
			  activeZipFile_.Add(args.Name);
			}
			catch{}
    }

    private void ProcessDirectory(object sender, ICSharpCode.SharpZipLib.Core.DirectoryEventArgs args)
    {
      // Only directories without matching files get an explicit entry; the others appear
      // implicitly through the paths of their files.
      if (!args.HasMatchingFiles && addEmptyDirectoryEntries_) {
        try{
			      activeZipFile_.AddDirectory(args.Name);
			  }
		    catch{}
      }
    }

    /// <summary>
    /// Dots are escaped before "?" and "*" introduce regex dots. For example, "*.txt" becomes
    /// "*\.txt", then ".*\.txt", and then ".*\.txt$" because dotIndex 1 is not the last index. A
    /// trailing dot, as in "name.", adds no "$" anchor.
    /// </summary>
    private static string WildcardToRegex(string wildcard)
    {
      int dotIndex = wildcard.IndexOf('.');
      bool hasFileSuffix = (dotIndex >= 0) && (dotIndex < wildcard.Length-1);
      string pattern = wildcard.Replace(".", @"\.");
      pattern = pattern.Replace("?", ".");
      pattern = pattern.Replace("*", ".*");
      pattern = pattern.Replace("(", @"\(");
      pattern = pattern.Replace(")", @"\)");
      if ( hasFileSuffix ) {
        pattern += "$"; // Only files with desired extension
      }
      return pattern;
    }

    /// <summary>
    /// With an empty backupDir, replaced files are backed up relative to the current directory and
    /// no log file is written.
    /// </summary>
    public bool Extract(string fileName,string targetDir)
    {
      return Extract(fileName,targetDir,"");
    }

    /// <summary>
    /// Extracts every file entry, allowing up to three attempts each, and builds a JSON report. The
    /// report lists only entries that used a ".org" target, replaced a file or failed. It returns
    /// true only if the archive has entries and none of them failed. AllCount and SuccessCount
    /// include directory entries, since both are based on zipFile.Count.
    /// </summary>
    public bool Extract(string fileName,string targetDir,string backupDir)
    {
      int    OrgCount=0;
      int    BackUpCount=0;
      int    FailCount=0;

      StringBuilder sb = new StringBuilder();

      StringWriter sw = new StringWriter(sb);
      JsonWriter jw = new JsonTextWriter(sw);
      jw.Formatting = Formatting.Indented;

      jw.WriteStartObject();
      jw.WritePropertyName("FileList");
      jw.WriteStartArray();

      ZipFile zipFile = new ZipFile(fileName);
      zipFile.Password=this.password_;

      for (int i = 0; i < zipFile.Count; ++i)
      {
        ZipEntry theEntry = zipFile[i];

        if (theEntry.IsFile)
        {
          int    IsOrg=0;
          int    IsBackUp=0;
          string FailInfo="";
          // A success breaks out of the loop, while an exception keeps only its message and
          // retries with a freshly opened entry stream. FailInfo therefore stays non-empty only
          // when all three attempts failed.
          for(int j=0;j<3;j++)
          {
            try
            {
              int ExtractResult=ExtractFile(zipFile.GetInputStream(theEntry), theEntry,targetDir,backupDir);
              // Unpacks ExtractFile's result, where the tens digit is IsOrg and the units digit is
              // IsBackUp. For example, 12 means a ".org" target whose disk copy was newer than the
              // archive.
              IsOrg=ExtractResult/10;
              IsBackUp=ExtractResult%10;
              FailInfo="";
            }
            catch(Exception EE)
            {
              FailInfo=EE.Message;
              continue;
            }
            break;
          }

          if (IsOrg>0||IsBackUp>0||FailInfo.Length>0)
          {
            if (IsOrg>0) OrgCount++;
            if (IsBackUp>0) BackUpCount++;
            if (FailInfo.Length>0) FailCount++;

            jw.WriteStartObject();
            jw.WritePropertyName("FileName");
            jw.WriteValue(theEntry.Name);
            jw.WritePropertyName("IsOrg");
            jw.WriteValue(IsOrg);
            jw.WritePropertyName("IsBackUp");
            jw.WriteValue(IsBackUp);
            jw.WritePropertyName("FailInfo");
            jw.WriteValue(FailInfo);
            jw.WriteEndObject();
          }
        }
        else if (theEntry.IsDirectory)
        {
          // Directory names end with a slash, so GetDirectoryName of the full path yields the
          // directory itself; e.g. "bin/" gives targetDir\bin. A directory entry that resolves
          // outside targetDir is skipped without a report.
          string targetFileName = Path.Combine(targetDir,theEntry.Name);
          if (IsInsideDir(targetDir,targetFileName))
          {
            string targetDirName=Path.GetDirectoryName(Path.GetFullPath(targetFileName));
            Directory.CreateDirectory(targetDirName);
          }
        }
      }

      jw.WriteEndArray();
      jw.WritePropertyName("AllCount");
      jw.WriteValue(zipFile.Count);
      jw.WritePropertyName("SuccessCount");
      jw.WriteValue(zipFile.Count-FailCount);
      jw.WritePropertyName("FailCount");
      jw.WriteValue(FailCount);
      jw.WritePropertyName("OrgCount");
      jw.WriteValue(OrgCount);
      jw.WritePropertyName("BackUpCount");
      jw.WriteValue(BackUpCount);
      jw.WriteEndObject();

      // Overwrites rather than appends, so each call to Extract replaces the previous log.
      if (backupDir.Length>0)
      {
        StreamWriter swLog = new StreamWriter(backupDir+"UnZipLog.txt",false);
        swLog.WriteLine(sb.ToString());
        swLog.Close();
      }

      bool bReturn=zipFile.Count>0 && FailCount==0;
      zipFile.Close();
      return bReturn;
    }

    /// <summary>
    /// Writes one entry and returns IsOrg*10+IsBackUp. It throws an IOException when the entry or
    /// its backup path resolves outside its base directory.
    /// </summary>
    private int ExtractFile(Stream inputStream, ZipEntry theEntry,string targetDir,string backupDir)
    {
      string entryFilename;
      // Strips the root from rooted names so that they combine under targetDir; e.g. "C:\a\b.txt"
      // loses "C:\" and becomes "a\b.txt".
      if (Path.IsPathRooted(theEntry.Name))
      {
        string localEntryName=Path.GetPathRoot(theEntry.Name);
        localEntryName=theEntry.Name.Substring(localEntryName.Length);
        entryFilename = Path.Combine(
                      Path.GetDirectoryName(localEntryName),
                      Path.GetFileName(theEntry.Name));
      }
      else entryFilename=theEntry.Name;

      // Any entry whose path contains "Sql Script" (matched case-sensitively) goes to backupDir
      // instead of the site.
      if (entryFilename.IndexOf("Sql Script")>=0) targetDir=backupDir;
      string targetFileName = Path.Combine(targetDir, entryFilename);
      if (!IsInsideDir(targetDir,targetFileName))
      {
        throw new IOException("路径超出目标目录");
      }
      string targetDirName=Path.GetDirectoryName(Path.GetFullPath(targetFileName));

      int   IsOrg=0;
      // When a sibling directory named like the target's directory plus ".org" exists, the file
      // goes there; e.g. "site\bin\x.dll" goes to "site\bin.org\x.dll". After that, an existing
      // file named target plus ".org" takes precedence over the plain name.
      if (Directory.Exists(targetDirName+".org"))
      {
        IsOrg=1;
        targetDirName=targetDirName+".org";
        targetFileName=Path.Combine(targetDirName,Path.GetFileName(Path.GetFullPath(targetFileName)));
      }

      if (File.Exists(targetFileName+".org"))
      {
        IsOrg=1;
        targetFileName=targetFileName+".org";
      }

      if (!Directory.Exists(targetDirName))
      {
        Directory.CreateDirectory(targetDirName);
      }

      int   IsBackUp=0;
      string backupFileName=null;
      if (File.Exists(targetFileName))
      {
        FileInfo oldInfo=new FileInfo(targetFileName);
        // Clears the read-only flag that this method sets on every file it writes, so that
        // File.Create below can overwrite the file.
        File.SetAttributes(targetFileName,FileAttributes.Normal);

        // A backup is made only when the timestamps differ: IsBackUp is 1 when the archive copy is
        // newer and 2 when it is older. Equal timestamps overwrite without a backup.
        if (theEntry.DateTime!=oldInfo.LastWriteTime)
        {
          IsBackUp=theEntry.DateTime>oldInfo.LastWriteTime?1:2;

          // The backup keeps the entry's relative path with ".old" appended and is overwritten on
          // every run.
          backupFileName = Path.Combine(backupDir, entryFilename+".old");
          if (!IsInsideDir(backupDir,backupFileName))
          {
            throw new IOException("路径超出目标目录");
          }
          string backupDirName=Path.GetDirectoryName(Path.GetFullPath(backupFileName));
          if (!Directory.Exists(backupDirName))
          {
            Directory.CreateDirectory(backupDirName);
          }
          File.Copy(targetFileName,backupFileName,true);
          File.SetLastWriteTime(backupFileName,oldInfo.LastWriteTime);
        }
      }

      try
      {
        using (FileStream outputStream = File.Create(targetFileName))
        {
          StreamUtils.Copy(inputStream, outputStream, GetBuffer());
        }
      }
      catch
      {
        // A write that fails midway puts the original back from its backup, so a retry backs up
        // the original again instead of the truncated file.
        if (backupFileName!=null) File.Copy(backupFileName,targetFileName,true);
        throw;
      }

      // Copying the entry time means that a repeated run sees equal timestamps and skips the
      // backup.
      File.SetLastWriteTime(targetFileName, theEntry.DateTime);

      File.SetAttributes(targetFileName,FileAttributes.ReadOnly);

      return IsOrg*10+IsBackUp;
    }

		/// <summary>
		/// Compares full paths, ignoring case, after giving the base exactly one trailing
		/// separator, so "C:\site" does not accept "C:\site2\x". An empty base means the current
		/// directory.
		/// </summary>
		private static bool IsInsideDir(string baseDir, string path)
		{
			string fullBase = Path.GetFullPath(baseDir.Length > 0 ? baseDir : ".").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		private byte[] GetBuffer()
		{
			if (buffer_ == null) {
				buffer_ = new byte[bufferSize_];
			}
			return buffer_;
		}

		/// <summary>
		/// Installs a package and reports through UnZipLog.txt instead of a return value. Each file
		/// is extracted once with no retry, and ExtractFile2 logs its own failures. Afterwards the
		/// sites are brought online and each backup tree is zipped and deleted.
		/// </summary>
		public void Extract2(string fileName,string targetDir,string backupDir,int SubPlate_ID)
    {
      ZipFile zipFile = new ZipFile(fileName);
      zipFile.Password=this.password_;
      int    AllCount=0;
      try
      {
        for (int i = 0; i < zipFile.Count; ++i)
        {
          ZipEntry theEntry = zipFile[i];

          if (theEntry.IsFile)
          {
            ExtractFile2(zipFile.GetInputStream(theEntry), theEntry, targetDir,backupDir,SubPlate_ID);
            // Counts every file entry, including entries that ExtractFile2 skips or fails on.
            AllCount++;
          }
          else if (theEntry.IsDirectory)
          {
            string targetFileName = Path.Combine(targetDir,theEntry.Name);
            if (IsInsideDir(targetDir,targetFileName))
            {
              string targetDirName=Path.GetDirectoryName(Path.GetFullPath(targetFileName));
              Directory.CreateDirectory(targetDirName);
            }
          }
        }
        UnZipLog(backupDir,"AllCount="+AllCount);
      }
      finally
      {
        // Also when an entry throws, the archive is released and the sites come back online.
        zipFile.Close();
        site_online(targetDir,backupDir);
      }
      // These directories exist in backupDir only if ExtractFile2 backed up files from those
      // trees; CompressWithoutPassword deletes them after zipping.
      if (Directory.Exists(backupDir+"WebSite"))
      {
        this.CompressWithoutPassword(backupDir+"WebSite",backupDir+"origin.zip");
      }
      if (Directory.Exists(backupDir+"WebCore"))
      {
        this.CompressWithoutPassword(backupDir+"WebCore",backupDir+"origincore.zip");
      }
    }

    /// <summary>
    /// Unlike ExtractFile, this method never throws for path problems: escapes and exceptions are
    /// logged. A protected file that already exists is left untouched, and no log line is written
    /// for it.
    /// </summary>
    private void ExtractFile2(Stream inputStream, ZipEntry theEntry,string targetDir,string backupDir,int SubPlate_ID)
    {
      string entryFilename;
      if (Path.IsPathRooted(theEntry.Name))
      {
        string localEntryName=Path.GetPathRoot(theEntry.Name);
        localEntryName=theEntry.Name.Substring(localEntryName.Length);
        entryFilename = Path.Combine(
                      Path.GetDirectoryName(localEntryName),
                      Path.GetFileName(theEntry.Name));
      }
      else entryFilename=theEntry.Name;


      // Takes the lowercased text after the last dot, so "web.config" gives "config". A name whose
      // only dot is at index 0 gets no extension.
      string entryFileExName="";
      if (entryFilename.LastIndexOf('.')>0)
      {
        entryFileExName=entryFilename.Substring(entryFilename.LastIndexOf('.')+1).Trim().ToLower();
      }
      // The prefix checks ignore case. The first WebCore or WebSite entry writes the matching
      // offline marker, and later entries find the marker already present.
      if (entryFilename.ToLower().StartsWith("sql script"))
      {
        targetDir=backupDir;
      }
      else if (entryFilename.ToLower().StartsWith("webcore")){
        this.site_offline(true,targetDir,backupDir);
      }
      else if (entryFilename.ToLower().StartsWith("website")){
         this.site_offline(false,targetDir,backupDir);
      }
      string targetFileName = Path.Combine(targetDir, entryFilename);
      if (!IsInsideDir(targetDir,targetFileName))
      {
        UnZipLog(backupDir,"001 "+entryFilename+"("+theEntry.DateTime+")"+"路径超出目标目录");
        return;
      }
      string targetDirName=Path.GetDirectoryName(Path.GetFullPath(targetFileName));

      int   IsOrg=0;
      if (Directory.Exists(targetDirName+".org"))
      {
        IsOrg=1;
        targetDirName=targetDirName+".org";
        targetFileName=Path.Combine(targetDirName,Path.GetFileName(Path.GetFullPath(targetFileName)));
      }

      if (File.Exists(targetFileName+".org"))
      {
        IsOrg=1;
        targetFileName=targetFileName+".org";
      }

      if (!Directory.Exists(targetDirName))
      {
        Directory.CreateDirectory(targetDirName);
      }

      int    IsBackUp=0;

      int   IsException=0;
      string FailInfo="";

      try{
          if (File.Exists(targetFileName))
          {
            // These skips apply only when the target already exists, so a fresh install still
            // receives the files.
            if (entryFilename.ToLower()=="website/default.aspx")
            {
              return;
            }
            if (entryFilename.ToLower()=="website/bin/service/tlc.dll")
            {
              return;
            }
            if(entryFilename.ToLower()=="website/bin/goodowzt.dll"&&SubPlate_ID==1)
            {
              return;
            }
            if (entryFilename.ToLower()=="webcore/appsettings.json")
            {
              return;
            }
            // Every existing ".config" file is kept, except "webcore/web.config".
            if (entryFileExName=="config"&&entryFilename.ToLower()!="webcore/web.config")
            {
              return;
            }
            int NumTest=0;
            if(SubPlate_ID==1&&entryFilename.ToLower().StartsWith("webcore/")&&entryFilename.ToLower().EndsWith(".dll"))
            {
              // Index 8 is the first character after "webcore/" and always exists, because the
              // name also ends with ".dll". For example, "webcore/3rd.dll" is kept when
              // SubPlate_ID is 1.
              if (int.TryParse(entryFilename.ToLower().Substring(8,1),out NumTest)||entryFilename.ToLower()=="webcore/goodowztapi.dll"||
                  entryFilename.ToLower()=="webcore/goodsapplycore.dll"||
                  entryFilename.ToLower()=="webcore/innovationliteracy.dll"||
                  entryFilename.ToLower()=="webcore/microvideo.dll"||
                  entryFilename.ToLower()=="webcore/processevaluationsystem.dll")
              {
                return;
              }
            }

            FileInfo oldInfo=new FileInfo(targetFileName);
            File.SetAttributes(targetFileName,FileAttributes.Normal);

            // Equal timestamps leave IsBackUp at 0, but unlike ExtractFile the file is still
            // backed up.
            if (theEntry.DateTime>oldInfo.LastWriteTime)  IsBackUp=1;
            if (theEntry.DateTime<oldInfo.LastWriteTime)  IsBackUp=2;

            // The backup mirrors the entry path without a ".old" suffix. Because the copy does not
            // overwrite, an existing backup makes it throw, and the target is then logged as
            // failed and left unchanged.
            string backupFileName = Path.Combine(backupDir, entryFilename);
            if (!IsInsideDir(backupDir,backupFileName))
            {
              // Thrown only so that the catch below logs it.
              throw new IOException("路径超出目标目录");
            }
            string backupDirName=Path.GetDirectoryName(Path.GetFullPath(backupFileName));
            if (!Directory.Exists(backupDirName))
            {
              Directory.CreateDirectory(backupDirName);
            }
            File.Copy(targetFileName,backupFileName,false);
            File.SetLastWriteTime(backupFileName,oldInfo.LastWriteTime);
          }

          using (FileStream outputStream = File.Create(targetFileName))
          {
            StreamUtils.Copy(inputStream, outputStream, GetBuffer());
          }

          File.SetLastWriteTime(targetFileName, theEntry.DateTime);

          // Configuration and JSON files stay writable, while every other written file is made
          // read-only.
          if (entryFileExName!="config"&&
              entryFileExName!="json")
              File.SetAttributes(targetFileName,FileAttributes.ReadOnly);
      }
      catch(Exception EE){
        IsException=1;
        FailInfo=EE.Message;
      }
      // The line starts with three digits: IsOrg, IsBackUp and IsException. For example, "110"
      // means a ".org" target, a newer archive copy and no error.
      UnZipLog(backupDir,(IsOrg.ToString() +
                              IsBackUp.ToString()+
                              IsException.ToString()+" "+
                              entryFilename+"("+theEntry.DateTime+")"+
            FailInfo));
    }

    /// <summary>
    /// Writes app_offline.htm into WebSite or WebCore under targetDir, logs the outcome and waits
    /// ten seconds after a successful write. It does nothing if the marker already exists, so only
    /// the first entry for each tree triggers the wait.
    /// </summary>
    internal void site_offline(bool IsNetCore,string targetDir,string backupDir)
    {
      string app_offlinePath=targetDir+"\\WebSite\\app_offline.htm";
      if (IsNetCore) app_offlinePath=targetDir+"\\WebCore\\app_offline.htm";
      if (File.Exists(app_offlinePath))
      {
        return;
      }

      string FailInfo="";
      try{
          StreamWriter so=new StreamWriter(app_offlinePath,false,System.Text.Encoding.UTF8);
          so.Write("<!DOCTYPE HTML><html><head><title>系统升级维护中...</title></head><body><h1>系统升级维护中...</h1></body></html>");
          so.Close();
      }
      catch(Exception EE){
        FailInfo=EE.Message;
      }
      UnZipLog(backupDir,(IsNetCore?"WebCore":"WebSite")+"系统下线"+(FailInfo.Length<=0?"成功":("失败："+FailInfo)));
      if (FailInfo.Length<=0) System.Threading.Thread.Sleep(10000);
    }

    /// <summary>
    /// Deletes both markers when either one exists, and logs a single outcome for both.
    /// </summary>
    internal void site_online(string targetDir,string backupDir)
    {
      string app_offlinePath=targetDir+"\\WebSite\\app_offline.htm";
      string app_offlinePath1=targetDir+"\\WebCore\\app_offline.htm";
      if (!File.Exists(app_offlinePath)&&
          !File.Exists(app_offlinePath1))
      {
        return;
      }

      string FailInfo="";
      try
      {
          File.Delete(app_offlinePath);
          File.Delete(app_offlinePath1);
      }
      catch(Exception EE){
        FailInfo=EE.Message;
      }
      UnZipLog(backupDir,"系统上线"+(FailInfo.Length<=0?"成功":("失败："+FailInfo)));
    }

    internal void UnZipLog(string backupDir,string LogInfo)
    {
      // Append mode creates the file if it is missing, and FileShare.Read lets readers open the
      // log while a line is written.
      using (FileStream fs = new FileStream(backupDir+"UnZipLog.txt", FileMode.Append,FileAccess.Write, FileShare.Read))
      {
           using (StreamWriter sw = new StreamWriter(fs))
           {
              sw.WriteLine(LogInfo);
              sw.Flush();       //清空缓冲区
           }
      }
    }



		/// <summary>
		/// Returns the full text of "Sql Script/name.txt", matched ignoring case, or "" when the
		/// archive has no such entry.
		/// </summary>
		public string NameTxt_Get(string fileName)
    {
      string Name="";
      ZipFile zipFile = new ZipFile(fileName);
      zipFile.Password=this.password_;
      int zindex=zipFile.FindEntry(@"Sql Script/name.txt",true);
      if (zindex>=0)
      {
        using (Stream strmReader = zipFile.GetInputStream(zindex))
        {
          StreamReader objSReader = new StreamReader(strmReader);
          Name = objSReader.ReadToEnd();
          objSReader.Close();
        }
      }
      zipFile.Close();

      return Name;
    }


    public enum CompressResult
		{
			Success=0,
			UnExistDir=1,
			UnKnownError=-1
		}

		public class DirNode
		{
			public object Value = null;
			public DirNode Next = null;
			public DirNode(object value) :
				this(value, null)
			{
			}

			public DirNode(object value, DirNode next)
			{
				this.Next = next;
				this.Value = value;
			}
		}
		/// <summary>
		/// Append-only list; a walk from First also reaches nodes added during the walk, which lets
		/// CompressWithoutPassword use it as a breadth-first queue.
		/// </summary>
		public class DirNodeList
		{
			private DirNode m_First = null;
			private DirNode m_Last = null;
			private int m_Count = 0;
			public bool Empty
			{
				get { return m_First == null; }
			}

			public int Count
			{
				get { return m_Count; }
			}

			public DirNode First
			{
				get { return m_First; }
			}

			public void Add(object value)
			{
				DirNode node = new DirNode(value);

				// The first Add sets both m_Last and m_First to the same node.
				if (this.m_Last == null)
				{
					this.m_Last = node;
				}
				else
				{
					this.m_Last.Next = node;
					this.m_Last = this.m_Last.Next;
				}

				if (this.m_First == null)
				{
					m_First = node;
				}
				m_Count++;
			}
		}

		/// <summary>
		/// Zips a directory tree without a password at level 9, then deletes the source. It returns
		/// UnExistDir when the source is missing and UnKnownError for any exception.
		/// </summary>
		public CompressResult CompressWithoutPassword(string SourceDir,string Target)
		{
			SourceDir = SourceDir.Replace("/","\\");
			SourceDir = SourceDir.Replace(@"\\",@"\");
			string DirName = SourceDir.TrimEnd(new char[] { '\\' });

			if (!Directory.Exists(SourceDir))
			{
				return CompressResult.UnExistDir;
			}
			else
			{
				try
				{
					DirNodeList DirList = new DirNodeList();
					DirList.Add(SourceDir);

					using (ZipOutputStream z = new ZipOutputStream(File.Create(Target)))
					{
						for (DirNode Node = DirList.First; Node != null; Node = Node.Next)
						{
							string[] CurrentDirs = Directory.GetDirectories(Node.Value.ToString());

							foreach (string Dir in CurrentDirs)
							{
								DirList.Add(Dir);
							}

							string CurrentDir = Node.Value.ToString();
							if(CurrentDir.LastIndexOf("\\") != CurrentDir.Length - 1)    //不加该判断就没办法自动创建填充zip的123文件夹
								CurrentDir += "\\";
							// Entry paths are relative to the source's parent; e.g.
							// "D:\bak\WebSite" at "D:\bak\WebSite\bin\" yields "WebSite\bin\".
							string CurrentPath = CurrentDir.Substring(SourceDir.LastIndexOf("\\") + 1);     //从指定目录中进行压缩
							//获取文件列表
							string[] CurrentFiles = Directory.GetFiles(CurrentDir);
							// Empty folders get an entry of their own so that they survive in the
							// archive.
							if(CurrentFiles.Length==0 && CurrentPath.Length>0)
							{
							  ZipEntry entry = new ZipEntry(CurrentPath);
                entry.DateTime = DateTime.Now;
                z.PutNextEntry(entry);
							}

							z.SetLevel(9);
							byte[] Data = new byte[bufferSize_];

							foreach (string FilePath in CurrentFiles)
							{
								FileInfo objFileInfo = new FileInfo(FilePath);
								DateTime objFileDate = objFileInfo.LastWriteTime;

								ZipEntry Entry = new ZipEntry(CurrentPath + Path.GetFileName(FilePath));
								Entry.DateTime = objFileDate;
								z.PutNextEntry(Entry);

								using (FileStream fs = File.OpenRead(FilePath))
								{
									int count = 0;
									// The final pass writes zero bytes, when Read returns 0.
									do
									{
										count = fs.Read(Data, 0, Data.Length);
										z.Write(Data, 0, count);
									}
									while (count > 0);
								}
							}
						}
						z.Finish();
						z.Close();
					}
					// Runs only after the archive has been closed, so an exception during zipping
					// leaves the source in place.
					Directory.Delete(SourceDir,true);
					return CompressResult.Success;
				}
				catch
				{
					return CompressResult.UnKnownError;
				}
			}
		}
	}
}
