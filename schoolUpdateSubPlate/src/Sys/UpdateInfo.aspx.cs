/*
 * Renders the progress of an update run by reading log files from a backup folder. Page_Load
 * derives a BackUp folder beside the site and picks the subfolder named by the BD query value or,
 * failing that, the same name ending in ".1". It then fills five labels in a fixed order:
 * download, unzip, database backup, SQL scripts and cleanup, each from its own log, with a waiting
 * message when the log is missing. ClearInfo must run last because it rewrites the backup and
 * script waiting messages and sets hdIsOver once the cleanup log exists.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.IO;
using System.Text;

namespace schoolUpdateSubPlate.Sys
{
    public class UpdateInfo : System.Web.UI.Page
    {
        protected HtmlHead Head1;
        protected HtmlLink Link1;
        protected HtmlLink Link2;
        protected HtmlLink Link3;
        protected HtmlForm form1;
        protected Label lbDown;
        protected Label lbUnZip;
        protected Label lbBak;
        protected Label lbSql;
        protected Label lbClear;
        protected HtmlInputHidden hdIsOver;

        private string BackUpDirectory = "";
        /// <summary>
        /// Built up in Page_Load, first as the BackUp root and then with the chosen subfolder; it
        /// always ends with a backslash, so log file names can be appended directly.
        /// </summary>
        private string BackUpPath = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.QueryString["BD"] != null)
            {
                BackUpDirectory = Request.QueryString["BD"];
            }
            // Example: if MapPath gives D:\web\site\, the split is "D:", "web", "site", "";
            // keeping all but the last two parts yields D:\web\ and then D:\web\BackUp\.
            string[] pathParts=Server.MapPath("../").Split(new char[]{'\\','/'});
            for(int i=0;i<pathParts.Length-2;i++)
            {
                BackUpPath += pathParts[i] + "\\";
            }
            BackUpPath += "BackUp\\";

            int dirSuffix=-1;
            // The BD folder is used only if its full path stays inside the BackUp root and the
            // folder exists, so a value such as ..\other is refused.
            if(IsUnderBase(BackUpPath, BackUpPath + BackUpDirectory + "\\") && Directory.Exists(BackUpPath + BackUpDirectory + "\\"))
            {
                dirSuffix=0;
                BackUpPath+=BackUpDirectory + "\\";
            }
            else  //判断是否存在备份目录 .1
            {
                // The fallback drops the last two characters of BD and appends ".1": "Run.0"
                // becomes "Run.1", and a BD shorter than two characters becomes just ".1".
                string runningDir=BackUpDirectory.Substring(0, Math.Max(0, BackUpDirectory.Length - 2)) + ".1";
                if (IsUnderBase(BackUpPath, BackUpPath + runningDir + "\\") && Directory.Exists(BackUpPath + runningDir + "\\"))
                {
                    dirSuffix=1;
                    BackUpPath+=runningDir + "\\";
                }
            }
            // dirSuffix stays -1 only when neither folder qualifies; the page then writes a
            // message and ends the response without filling any label.
            if (dirSuffix >= 0)
            {
                DownInfo();
                UnZipInfo();
                BakInfo();
                SqlInfo();
                ClearInfo();
            }
            else
            {
                Response.Write("对不起，找不到指定的更新目录！");
                Response.End();
            }
        }

        /// <summary>
        /// 下载信息
        /// </summary>
        private void DownInfo()
        {
            string info = "";
            string logFile = BackUpPath + "DownLog.txt";
            if (File.Exists(logFile))
            {
                // FileShare.ReadWrite lets the log be opened while another process still holds it
                // open for writing.
                using (FileStream file = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(file);
                    info = sr.ReadToEnd();
                    sr.Close();
                }
            }
            else
            {
                info = "正在下载...";
            }
            lbDown.Text = info;
        }

        /// <summary>
        /// 解压信息
        /// </summary>
        private void UnZipInfo()
        {
            string logFile = BackUpPath + "UnZipLog.txt";
            if (File.Exists(logFile))
            {
                int failCount = 0;
                int warnCount = 0;
                int fileCount = 0;
                int countAll = 0;
                bool isFinished = false;
                string info = "";
                using (FileStream file = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(file);
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // An AllCount= line marks the unzip as finished and carries the total; a
                        // non-numeric total leaves countAll at 0.
                        if (line.StartsWith("AllCount="))  //解压完成标记
                        {
                            isFinished = true;
                            int.TryParse(line.Substring(9), out countAll);
                        }
                        else
                        {
                            // Entry lines start with 0 or 1, are longer than three characters and
                            // carry their text from index 3. Example: "001x.dll" is a failure,
                            // "100x.dll" a first-kind warning and "020x.dll" a second-kind
                            // warning; every entry line adds to fileCount.
                            if ((line.StartsWith("1") || line.StartsWith("0")) && line.Length>3)
                            {
                                if (line.Substring(2,1)=="1")   //失败
                                {
                                    failCount++;
                                    info += "错误" + failCount + "." + line.Substring(3) + "<br/>";
                                }
                                else if (line.Substring(0,1)=="1" || line.Substring(1,1)=="2")  //警告
                                {
                                    warnCount++;
                                    info += "警告" + warnCount + "." + line.Substring(3) + "(" + (line.Substring(0, 1)=="1" ? "覆盖.org文件" : "旧文件覆盖新文件") + ")<br/>";
                                }
                                fileCount++;
                            }
                            else
                            {
                                info += line + "<br/>";
                            }
                        }
                    }
                    sr.Close();
                }
                // The summary goes above the detail lines, and the total appears only once the
                // AllCount= line has been read.
                info = (isFinished ? "共" + countAll + "个文件，" : "") + "已解压" + fileCount + "个文件，其中失败" + failCount + "个，警告" + warnCount + "个<br/>" + info;
                lbUnZip.Text = info;
            }
            else
            {
                lbUnZip.Text = "等待解压中...";
            }
        }

        /// <summary>
        /// 备份信息
        /// </summary>
        private void BakInfo()
        {
            string info = "";
            string[] dbTags=new string[]{"","2","3","4","5","m"};
            for (int i = 0; i < dbTags.Length; i++)
            {
                string logFile=BackUpPath + "BakLog" + dbTags[i] + ".txt";
                try
                {
                    // A missing or unreadable BakLog file throws and is skipped by the empty
                    // catch, so only existing logs are listed; the unsuffixed log is shown as
                    // database 1.
                    info += "数据库(" + ((i == 0) ? "1" : dbTags[i]) + ")备份完成<br/>" + Txt2Html(File.ReadAllText(logFile, Encoding.Default)).Replace("---", "") + "<br/>--------------------<br/>";
                }
                catch { }
            }
            // Each entry ends with a 30-character separator, 20 dashes between two <br/> tags, so
            // removing the last 30 characters drops the separator after the final entry.
            if (info.Length <= 0) info = "等待数据库备份中...";
            else info = info.Substring(0, info.Length - 30);
            lbBak.Text = info;
        }

        /// <summary>
        /// 脚本信息
        /// </summary>
        private void SqlInfo()
        {
            string info="";
            string[] dbTags = new string[] { "", "2", "3", "4", "5", "m" };
            for (int i = 0; i < dbTags.Length; i++)
            {
                string dbInfo="";
                // Per-script logs are named like script_SqlLogN.txt, and the name shown is the
                // file name up to its last underscore.
                string[] logFiles=Directory.GetFiles(BackUpPath, "*_SqlLog" + dbTags[i] + ".txt");
                for(int j=0;j<logFiles.Length;j++)
                {
                    string scriptName = Path.GetFileNameWithoutExtension(logFiles[j]);
                    scriptName = scriptName.Substring(0, scriptName.LastIndexOf('_'));
                    dbInfo += "<br/>" + scriptName + "<br/>";
                    using (FileStream file = new FileStream(logFiles[j], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        StreamReader sr = new StreamReader(file, Encoding.Default);
                        dbInfo+=Txt2Html(sr.ReadToEnd()).Replace("<br/><br/>", "<br/>");
                        sr.Close();
                    }
                }
                string sqlLogFile = BackUpPath + "SqlLog" + dbTags[i] + ".txt";
                // A summary SqlLogN.txt marks that database's scripts as finished, and its text
                // goes before the script details. Without it, existing script logs are labelled as
                // still running; with neither, the database is left out.
                if (File.Exists(sqlLogFile))
                {
                    using (FileStream file = new FileStream(sqlLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        StreamReader sr = new StreamReader(file);
                        dbInfo = "数据库(" + ((i == 0) ? "1" : dbTags[i]) + ")脚本执行完成，" + sr.ReadToEnd() + dbInfo;
                        sr.Close();
                    }
                }
                else
                {
                    if (dbInfo.Length > 0)
                    {
                        dbInfo = "数据库(" + ((i == 0) ? "1" : dbTags[i]) + ")脚本执行中..." + dbInfo;
                    }
                }
                if (dbInfo.Length > 0) info +=dbInfo+ "<br/><br/>------------------------------<br/><br/>";
            }

            // Same trimming as in BakInfo, here for the 50-character separator of 30 dashes
            // between two doubled <br/> pairs.
            if (info.Length <= 0) info = "等待脚本执行中...";
            else info = info.Substring(0, info.Length - 50);
            lbSql.Text = info;
        }

        /// <summary>
        /// 清理信息
        /// </summary>
        private void ClearInfo()
        {
            string info = "";
            string logFile = BackUpPath + "ClearLog.txt";
            if (File.Exists(logFile))
            {
                // Once the cleanup log exists, waiting texts still left by BakInfo and SqlInfo are
                // replaced with nothing-to-do texts.
                if (lbBak.Text == "等待数据库备份中...") lbBak.Text = "没有需要备份的数据库";
                if (lbSql.Text == "等待脚本执行中...") lbSql.Text = "没有需要执行的脚本";

                using (FileStream file = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(file);
                    info = sr.ReadToEnd().Replace("\r\n","").Replace("\n","");
                    sr.Close();
                }
                if (info.Length > 0) info = Txt2Html(info);
                else info = "文件整理完成";

                hdIsOver.Value = "1";
            }
            else
            {
                info = "等待文件整理中...";
            }
            lbClear.Text = info;
        }

        /// <summary>
        /// 判断路径是否位于基准目录之内
        /// </summary>
        private static bool IsUnderBase(string basePath, string path)
        {
            try
            {
                // Both paths are made absolute and given backslashes and a trailing backslash
                // before the prefix test, so C:\B\BackUp2\ does not count as inside C:\B\BackUp\;
                // a path that cannot be resolved gives false.
                string b = Path.GetFullPath(basePath).Replace('/', '\\');
                if (!b.EndsWith("\\")) b += "\\";
                string p = Path.GetFullPath(path).Replace('/', '\\');
                if (!p.EndsWith("\\")) p += "\\";
                return p.StartsWith(b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 文本转HTML简单格式
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string Txt2Html(string txt)
        {
            // Order matters: runs of five spaces are removed before the remaining spaces become
            // &nbsp;, so six spaces in a row become a single &nbsp;. Only CRLF line ends become
            // <br/>.
            return txt.Replace("\r\n", "<br/>").Replace("     ", "").Replace(" ", "&nbsp;");
        }
    }
}
