/*
 * Static helpers for a background updater. GetCurrentPath must run first, because it fills
 * ExecutePath and WebSitePath, and every other member builds its paths from them. GetUpdateTask
 * claims the oldest pending folder under BackUp by renaming its trailing .0 to .1. DownloadFile
 * finds a package URL in an XML listing fetched through PostXml_get_xd and streams the package to
 * disk. GetSQLConnection reads database settings from the site's Web.config, and ExecSQLScript
 * writes SQL to a file and runs it with the SQLCMD.EXE build picked by Distinguish64or32System.
 * Most failures are caught and become return values or lines that OperateLog_Add appends to dated
 * files under ExecutePath.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;


namespace UpdateByTimer
{
    /// <summary>
    /// Holds only static fields and methods, so the two path fields are shared by every caller in
    /// the process.
    /// </summary>
    class Method
    {
        //全局变量
        public static string WebSitePath = "";
        /// <summary>
        /// Both paths use backslashes and stay empty until GetCurrentPath runs; WebSitePath is the
        /// grandparent folder of ExecutePath.
        /// </summary>
        public static string ExecutePath = "";  //执行程序目录

        //获取当前站点目录
        public static void GetCurrentPath()
        {	
			// Separators are normalized to backslashes so that the split and the LastIndexOf calls
			// below only have to look for '\\'.
			ExecutePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).Replace('/', '\\');
            string[] siteString = ExecutePath.Split('\\');
            // WebSitePath is set only when the path has at least three segments; otherwise it
            // keeps its earlier value. For example, C:\Site\Exec\Updater gives temPath
            // C:\Site\Exec and WebSitePath C:\Site.
            if (siteString.Length > 2)
            {

                string temPath = ExecutePath.Substring(0, ExecutePath.LastIndexOf('\\'));
                WebSitePath = temPath.Substring(0, temPath.LastIndexOf('\\'));
            }
        }


        //Backup文件夹中择期更新包
        /// <summary>
        /// 获取升级任务文件夹
        /// </summary>
        /// <param name="UpdateDir"></param>
        /// <returns></returns>
        public static bool GetUpdateTask(out string UpdateDir)
        {
            // The out value must be assigned on every path, so it starts empty and stays empty
            // unless a folder is claimed.
            UpdateDir = "";
            try
            {
                //判断目录是否存在
                if (Directory.Exists(WebSitePath + "\\BackUp\\"))
                {
                    //获取最老的未安装备份文件夹
                    DirectoryInfo di = new DirectoryInfo(WebSitePath + "\\BackUp\\");
                    // Only top-level folders whose names fit this pattern and end in .0 count as
                    // pending; a claimed folder ends in .1 and no longer matches.
                    DirectoryInfo[] BackDirs = di.GetDirectories("????????.*.*.*.????.0", SearchOption.TopDirectoryOnly);
                    //退出
                    if (BackDirs.Length > 0)
                    {
                        // Sorting by creation time, oldest first, puts the oldest pending folder
                        // at index 0; each call claims only that one.
                        Array.Sort(BackDirs, (x, y) => { return x.CreationTime.CompareTo(y.CreationTime); });

                        //找到最旧的升级文件夹
                        string UpdateFullDir = BackDirs[0].FullName.Replace('/', '\\');
                        // LastIndexOf finds the suffix because the name ends in .0, so
                        // AAAAAAAA.3.15.7.BBBB.0 becomes AAAAAAAA.3.15.7.BBBB.1.
                        UpdateFullDir = UpdateFullDir.Substring(0, UpdateFullDir.LastIndexOf(".0")) + ".1";
                        // The rename is the claim. Once it succeeds, later calls move on to the
                        // next folder, even if this update fails.
                        BackDirs[0].MoveTo(UpdateFullDir);   //按时间顺序排序，第一个最旧。将升级文件夹修改属性
                        // Only the bare folder name is returned, and callers rebuild the full path
                        // under WebSitePath\BackUp.
                        UpdateDir = UpdateFullDir.Substring(UpdateFullDir.LastIndexOf('\\') + 1);

                        return true;
                    }

                    //退出
                    return false;
                }

                //退出
                return false;
            }
            catch (Exception e)
            {
                UpdateDir = "";
                // An error such as a failed rename is logged and reported the same way as having
                // no task.
                Method.OperateLog_Add(e.Message);
                return false;
            }
        }

        /// <summary>
        /// 保存操作日志
        /// </summary>
        /// <param name="LogMessage">日志内容</param>
        /// <returns></returns>
        public static bool OperateLog_Add(string LogMessage)
        {
            //日志目录
            string LogPath = ExecutePath + "\\UpdateLog";
            //创建更新日志目录
            if (!Directory.Exists(LogPath))
            {
                // The folder is created outside the try block, so a failure here is thrown to the
                // caller instead of returning false.
                Directory.CreateDirectory(LogPath);
            }

            //保存升级日志
            string LogFile = LogPath + @"\" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            StreamWriter sw;
            try
            {
                {
                    // The file is opened in append mode, so each day's yyyyMMdd.txt collects all
                    // messages of that day, each on a new line that starts with the local time.
                    sw = new StreamWriter(LogFile, true, Encoding.UTF8);
                    sw.Write("\r\n" + DateTime.Now.ToString() + "：  " + LogMessage);
                    sw.Close();

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Write errors are swallowed, and the false result is the only sign that the line
                // was not saved.
                return false;
            }
        }



        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="HID">医院ID</param>
        /// <param name="SubPlate_ID">子平台ID</param>
        /// <param name="Version_ID">更新包编号</param>
        /// <param name="TargetFileName">更新保存压缩包名字</param>
        /// <param name="BackUpPath">备份目录</param>
        /// <returns>备份失败原因</returns>
        public static string DownloadFile(int HID, int SubPlate_ID, int Version_ID, string targetFile,string BackUpPath)
        {
            // An empty msg means success; each lookup or download problem puts its reason here,
            // and msg is also the return value.
            string msg = "";
            try
            {
                //获取XML文档
                string szUrl = "";
                // SubPlate_ID 1 and 2 each query a fixed listing without HID and match only on
                // PublishNo. Any other ID queries a listing for that HID and must also match the
                // enclosing SubPlate element.
                if (SubPlate_ID == 1)   //升级执行文件
                {
                    string[] plateUrl ={
                                       "http://publish-center.example/lcc/WSLcc.asmx/BasePlatePublish_GetXD"
                                      };

                    // A null document means every URL in the list failed.
                    XmlDocument response = Method.PostXml_get_xd(plateUrl, null);
                    if (response != null && response.DocumentElement != null)
                    {
                        // For example, Version_ID 15 selects //Publish[@PublishNo=15], and that
                        // node's PublishFile attribute is the package URL.
                        XmlNode versionNode = response.DocumentElement.SelectSingleNode("//Publish[@PublishNo=" + Version_ID.ToString() + "]");
                        if (versionNode != null)
                        {
                            // If the PublishFile attribute is missing, the lookup throws, and the
                            // catch below turns the error into msg.
                            szUrl = versionNode.Attributes["PublishFile"].Value;
                        }
                        else
                            msg = "要更新的基础平台版本不存在！";
                    }
                    else
                        msg = "获取基础平台更新包信息失败！";
                }
                else if (SubPlate_ID == 2)  //升级执行文件
                {
                    string[] plateUrl ={
                                       "http://publish-center.example/lcc/WSLcc.asmx/SafetyPromotePublish_GetXD"
                                      };
                    XmlDocument response = Method.PostXml_get_xd(plateUrl, null);
                    if (response != null && response.DocumentElement != null)
                    {
                        XmlNode versionNode = response.DocumentElement.SelectSingleNode("//Publish[@PublishNo=" + Version_ID.ToString() + "]");
                        if (versionNode != null)
                        {
                            szUrl = versionNode.Attributes["PublishFile"].Value;
                        }
                        else
                            msg = "要更新的安全优化版本不存在！";
                    }
                    else
                        msg = "获取安全优化更新包信息失败！";
                }
                else
                {
                    string[] plateUrl ={
                                       "http://publish-center.example/lcc/WSLcc.asmx/Publish_GetAllowUpdateXD?HID=" + HID.ToString() + ""
                                      };

                    XmlDocument response = Method.PostXml_get_xd(plateUrl, null);
                    if (response != null && response.DocumentElement != null)
                    {
                        // For example, SubPlate_ID 3 and Version_ID 15 select
                        // //SubPlate[@SubPlate_ID=3]/Publish[@PublishNo=15].
                        XmlNode versionNode = response.DocumentElement.SelectSingleNode("//SubPlate[@SubPlate_ID=" + SubPlate_ID.ToString() + "]/Publish[@PublishNo=" + Version_ID.ToString() + "]");
                        if (versionNode != null)
                        {
                            szUrl = versionNode.Attributes["PublishFile"].Value;
                        }
                        else
                            msg = "要更新的子平台版本不存在！";
                    }
                    else
                        msg = "获取更新包信息失败！";
                }

                // When the lookup set msg, szUrl stays empty and nothing is downloaded, but the
                // failure is still logged below.
                if (szUrl.Length > 0)
                {
                    //下载
                    Uri httpUrl = new Uri(szUrl);
                    WebClient MyWebClient = new WebClient();
                    Stream fileStream = MyWebClient.OpenRead(httpUrl);

                    //保存
                    FileStream targetStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write);
                    // The package is copied in 102400-byte chunks until Read returns 0 at the end
                    // of the stream.
                    int bufferSize = 102400;
                    byte[] readData = new byte[bufferSize];
                    int iStartPos = 0;
                    while (true)
                    {
                        int iReadSize = fileStream.Read(readData, iStartPos, bufferSize);
                        if (iReadSize <= 0)
                        {
                            break;
                        }
                        targetStream.Write(readData, 0, iReadSize);
                    }
                    fileStream.Close();
                    targetStream.Close();

                }
            }
            catch (Exception e)
            {
                // Any exception, whether from the network, the XML or the file, becomes the
                // returned reason.
                msg = e.Message;
            }

            //保存更新日志
            using (FileStream fs = new FileStream(BackUpPath + "DownLog.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                // Each call appends one line to DownLog.txt. BackUpPath must end with a separator
                // because the file name is appended to it directly.
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(msg.Length <= 0 ? "下载成功" : "下载失败，原因：" + msg);
                sw.Flush();
                sw.Close();
            }

            return msg;
        }

        /// <summary>
        /// sql脚本执行方法
        /// </summary>
        /// <param name="szSql">sql脚本</param>
        /// <param name="szLogFile">脚本日志文件名</param>
        public static void ExecSQLScript(string szSQLServer, string dbName, string szLoginID, string szPassword, string szSQL, string OutputFile,string BackUpPath)
        {
            //创建script脚本文本
            using (FileStream fs = new FileStream(BackUpPath + "1exec.sql", FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // The script is saved with the system default encoding to 1exec.sql in BackUpPath,
                // overwriting the previous one, so calls that share a BackUpPath have to run one
                // after another.
                StreamWriter swwrite = new StreamWriter(fs, Encoding.Default);
                swwrite.Write(szSQL);
                swwrite.Flush();
                swwrite.Close();
            }

            //执行script脚本
            Process SQLCmdProcess = new Process();
            // For example, when Distinguish64or32System returns 64 this is
            // WebSitePath\Exec\SQLCMD\x64\SQLCMD.EXE, and 86 gives the x86 folder.
            string cmdFilePath = Method.WebSitePath + @"\Exec\SQLCMD\x" + Method.Distinguish64or32System() + @"\SQLCMD.EXE";
            // If the chosen folder has no SQLCMD.EXE, the path switches to the other
            // architecture's folder without checking again.
            if (!File.Exists(cmdFilePath))
                cmdFilePath = cmdFilePath.IndexOf("x64") > 0 ? cmdFilePath.Replace("x64", "x86") : cmdFilePath.Replace("x86", "x64");
            SQLCmdProcess.StartInfo.FileName = cmdFilePath;
            SQLCmdProcess.StartInfo.UseShellExecute = true;
            // The -i switch runs the file just written and -o sends SQLCMD output to OutputFile;
            // that file is the only record of how the script went, since this method returns
            // nothing.
            SQLCmdProcess.StartInfo.Arguments = string.Format(" -S \"{0}\" -U \"{1}\"  -P \"{2}\" -d \"{3}\" -i \"{4}\" -o \"{5}\"",
                                                        szSQLServer, szLoginID, szPassword, dbName, BackUpPath + "1exec.sql", OutputFile);
            SQLCmdProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            SQLCmdProcess.StartInfo.CreateNoWindow = true;
            SQLCmdProcess.Start();
            // Waiting for exit lets the next call overwrite 1exec.sql without disturbing a running
            // script.
            SQLCmdProcess.WaitForExit();
            SQLCmdProcess.Close();
            SQLCmdProcess = null;
        }

        /// <summary>
        /// 获取SQL连接
        /// </summary>
        /// <param name="Server"></param>
        /// <param name="Database"></param>
        /// <param name="UserID"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public static bool GetSQLConnection(string Tag, out string Server, out string Database, out string UserID, out string Password)
        {
            // All four values start empty, so a missing key leaves its value empty.
            Server = "";
            Database = "";
            UserID = "";
            Password = "";

            // If this file is missing, the method returns false with all four values empty.
            string webConfigPath = WebSitePath + @"\WebSite\Web.config";
            if (File.Exists(webConfigPath))
            {
                XmlDocument webConfigXML = new XmlDocument();
                webConfigXML.Load(webConfigPath);

                //取得命名空间
                string ns = webConfigXML.DocumentElement.GetAttribute("xmlns");
                XmlNamespaceManager NamespaceManager = new XmlNamespaceManager(webConfigXML.NameTable);
                NamespaceManager.AddNamespace("ns", ns);

                #region
                // Each key is a base name followed by Tag. For example, Tag "2" reads Server2,
                // Database2, UserID2 and Password2, while an empty Tag reads the plain keys.
                XmlNode attrNode = webConfigXML.DocumentElement.SelectSingleNode("//ns:appSettings/ns:add[@key='Server" + Tag + "']", NamespaceManager);
                if (attrNode != null)
                    Server = attrNode.Attributes["value"].Value;

                attrNode = webConfigXML.DocumentElement.SelectSingleNode("//ns:appSettings/ns:add[@key='Database" + Tag + "']", NamespaceManager);
                if (attrNode != null)
                    Database = attrNode.Attributes["value"].Value;

                attrNode = webConfigXML.DocumentElement.SelectSingleNode("//ns:appSettings/ns:add[@key='UserID" + Tag + "']", NamespaceManager);
                if (attrNode != null)
                    UserID = attrNode.Attributes["value"].Value;

                attrNode = webConfigXML.DocumentElement.SelectSingleNode("//ns:appSettings/ns:add[@key='Password" + Tag + "']", NamespaceManager);
                if (attrNode != null)
                    Password = attrNode.Attributes["value"].Value;

                #endregion
                // The method returns true only when all four values are non-empty, yet partly
                // filled values still come back through the out parameters.
                if (Server.Length > 0 && Database.Length > 0 && UserID.Length > 0 && Password.Length > 0)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Asks WMI for AddressWidth of the local processors; with several results, the last one
        /// read wins. A width of "32" returns 86, and any other width, or a failed query (which is
        /// logged), returns 64. The number becomes the x86 or x64 folder name in ExecSQLScript.
        /// </summary>
        public static int Distinguish64or32System()
        {
            try
            {
                //创建ConnectionOptions对象
                System.Management.ConnectionOptions oConn = new System.Management.ConnectionOptions();

                //构造System.Management.ManagementScope对象
                System.Management.ManagementScope oMs = new System.Management.ManagementScope("\\\\localhost", oConn);

                //构造查询对象
                System.Management.ObjectQuery oQuery = new System.Management.ObjectQuery("select AddressWidth from Win32_Processor");

                //构造ManagementObjectSearcher查询
                System.Management.ManagementObjectSearcher oSearcher = new System.Management.ManagementObjectSearcher(oMs, oQuery);

                //查询搜索器的结果
                System.Management.ManagementObjectCollection oReturnCollection = oSearcher.Get();

                //获取数据
                string addressWidth = string.Empty;

                foreach (System.Management.ManagementObject oReturn in oReturnCollection)
                {
                    addressWidth = oReturn["AddressWidth"].ToString();
                }

                //判断
                if (addressWidth == "32")
                {
                    //32位系统
                    return 86;
                }
                else
                    //64位系统
                    return 64;
            }
            catch (Exception ex)
            {
                //获取操作系统信息失败，按64位平台操作
                Method.OperateLog_Add("获取服务器信息失败：" + ex.Message);
                return 64;
            }

        }


        /// <summary>
        /// 从多个备选Url中提取Xml信息
        /// </summary>
        /// <param name="szUrlList">Url</param>
        /// <param name="xd">传入的XMLDocument</param>
        /// <returns></returns>
        public static XmlDocument PostXml_get_xd(string[] szUrlList, XmlDocument xd)
        {
            // URLs are tried in order, and the first non-null document is returned; the result is
            // null if the list is empty or every URL fails.
            XmlDocument result = null;
            for (int i = 0; i < szUrlList.Length; i++)
            {
                result = Method.PostXml_get_xd(szUrlList[i], xd);
                if (result == null)
                {
                    continue;
                }
                else
                    break;
            }
            return result;
        }
        /// <summary>
        /// 获取Url中的Xml
        /// </summary>
        /// <param name="szUrl">Url</param>
        /// <param name="xd">传入的XMLDocument</param>
        /// <returns></returns>
        public static XmlDocument PostXml_get_xd(string szUrl, XmlDocument xd)
        {
            // Returns null on a non-OK status or on any exception, including a response that is
            // not valid XML; otherwise it returns the loaded document.
            XmlDocument result = new XmlDocument();
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(szUrl);
                httpReq.Method = "GET";   //以GET方式取得返回的Response对象
                // With a document to send, the request becomes a POST whose body is that
                // document's XML, and the response is later loaded into the same document,
                // replacing its content. Without one, a GET loads into a new document.
                if (xd != null)
                {
                    httpReq.ContentType = "application/x-www-form-urlencoded";   //表单方式传值
                    httpReq.Method = "POST";                                     //以POST方式传值
                    Stream httpStream = httpReq.GetRequestStream();
                    xd.Save(httpStream);
                    httpStream.Close();
                }
                else
                {
                    xd = new XmlDocument();
                }
                HttpWebResponse httpResponse = (HttpWebResponse)httpReq.GetResponse();
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    httpResponse.Close();
                    return null;
                }
                // The finally block closes the response even if loading fails; the exception then
                // reaches the outer catch and gives null.
                try
                {
                    xd.Load(httpResponse.GetResponseStream());
                }
                finally
                {
                    httpResponse.Close();
                }

                result = xd;
            }
            catch
            {
                result = null;
            }

            return result;
        }


    }
}
