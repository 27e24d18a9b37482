/*
 * Windows service that checks every second for a pending update folder and applies at most one
 * update at a time. On each tick it claims the oldest folder through Method.GetUpdateTask and gets
 * target.zip either by download or as a file placed by hand. It then passes the file to
 * base_zip.Extract2, backs up and scripts each configured database in ExecSqlFiles, and removes
 * the script folder in FileClear. Results go to log files inside the update folder and to the
 * service's dated log, and the IsUpdating flag, set under UpdatingLock, makes overlapping ticks
 * return at once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using base_level;


namespace UpdateByTimer
{  
    public partial class UpdateByTimer : ServiceBase
    {
        /// <summary>
        /// Created in OnStart; OnStop uses it, so OnStart has to have run first.
        /// </summary>
        public static Timer MyTimer = null;
        /// <summary>
        /// True while a tick is applying an update; a tick that finds it set returns without doing
        /// anything.
        /// </summary>
        public static bool IsUpdating = false;
        private static readonly object UpdatingLock = new object();
        private System.ComponentModel.IContainer components = null;
        public UpdateByTimer()
        {
            // GetCurrentPath runs in the constructor, before OnStart, so the path fields are ready
            // before the first tick.
            InitializeComponent();

            //获取站点目录
            Method.GetCurrentPath();
        }

        protected override void OnStart(string[] args)
        {
            //定时器设定
            MyTimer = new Timer();
            // A System.Timers.Timer raises Elapsed on thread-pool threads, so a new tick can fire
            // while an earlier one is still running; MyTimer_Elapsed guards against that with
            // IsUpdating.
            MyTimer.Interval = 1000;    //以毫秒为单位
            MyTimer.Enabled = true;     //重置定时器
            MyTimer.Start();            //r启动定时器

            //定义定时器事件处理
            MyTimer.Elapsed += new System.Timers.ElapsedEventHandler(MyTimer_Elapsed);
        }

        protected override void OnStop()
        {
            MyTimer.Enabled = false;    //关闭定时器
            MyTimer.Stop();             //停止计时器
        }

        /// <summary>
        /// 定时器方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (UpdatingLock)     //检查与锁定一并完成，两次定时器回调不会同时升级
            {
                if (IsUpdating)
                    return;
                // The flag is checked and set inside the lock, but the update itself runs outside
                // it.
                IsUpdating = true;
            }
            
            //获取本地升级任务
            string UpdateDir = "";
            // When no folder is pending, the tick does nothing beyond clearing the flag.
            bool UpdateResult = Method.GetUpdateTask(out UpdateDir);
            if (UpdateResult)
            {
                Method.OperateLog_Add("开始升级：" + UpdateDir);

                //升级过程中使用
                string ErrorMsg = ""; //升级0失败原因，1成功无原因
                // BackUpPath ends with a backslash because every file name below is appended to it
                // directly.
                string BackUpPath = Method.WebSitePath + @"\BackUp\" + UpdateDir + @"\";
                try
                {
                    #region 升级过程，首先进行压缩包下载，然后进行文件夹覆盖，最后进行SQL脚本执行
                    // For example, folder AAAAAAAA.3.15.7.BBBB.1 gives SubPlate_ID 3, Version_ID
                    // 15 and HID 7; a part that is not numeric throws and becomes ErrorMsg.
                    string[] fileTag = UpdateDir.Split('.');
                    int SubPlate_ID = int.Parse(fileTag[1]);
                    int Version_ID = int.Parse(fileTag[2]);
                    int HID = int.Parse(fileTag[3]);

                    //压缩包下载
                    string DownError = "";
                    // When either ID is zero or less, target.zip must already be in the update
                    // folder; otherwise it is downloaded there.
                    if (SubPlate_ID > 0 && Version_ID > 0)  //如果压缩包是职责子平台的完整压缩包，转移至下载进行执行
                    {
                        DownError = Method.DownloadFile(HID, SubPlate_ID, Version_ID, BackUpPath + "target.zip", BackUpPath); //从数据库cloud 下载到web 路径
                        
                    }
                    else
                    {
                        //判断手动上传的压缩包是否存在
                        if (!File.Exists(BackUpPath + "target.zip"))
                            DownError = "缺少手动安装包：" + BackUpPath + "target.zip";

                        //保存更新日志
                        using (FileStream fs = new FileStream(BackUpPath + "DownLog.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
                        {
                            StreamWriter sw = new StreamWriter(fs);
                            sw.WriteLine(DownError.Length <= 0 ? "手动安装包置放成功" : DownError);
                            sw.Flush();
                            sw.Close();
                        }
                    }

                    // Extraction, SQL and cleanup run only when target.zip is available, and an
                    // exception in any of them skips the steps after it.
                    if (DownError.Length <= 0)
                    {
                        //文件夹覆盖
                        base_zip zip = new base_level.base_zip();
                        zip.Extract2(BackUpPath + "target.zip", Method.WebSitePath, BackUpPath, SubPlate_ID);

                        //执行Sql脚本
                        ExecSqlFiles(BackUpPath);

                        //文件整理
                        FileClear(BackUpPath);
                    }
                    else
                    {
                        ErrorMsg = DownError;
                    }

                    #endregion

                }
                catch (Exception ex)
                {
                    //写入升级日志
                    ErrorMsg = ex.Message;
                }
                finally
                {
                    // FileClear always creates ClearLog.txt, so this block writes a failure line
                    // only when the steps above stopped before cleanup; errors while writing it
                    // are ignored.
                    if (!File.Exists(BackUpPath + "ClearLog.txt"))
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(BackUpPath + "ClearLog.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
                            {
                                StreamWriter sw = new StreamWriter(fs);
                                sw.WriteLine(ErrorMsg.Length > 0 ? "升级失败，原因：" + ErrorMsg : "");
                                sw.Flush();
                                sw.Close();
                            }
                        }
                        catch { }
                    }


                    // The service log gets a failure line only when ErrorMsg is set, followed by
                    // an end line.
                    if (ErrorMsg.Length > 0)
                        Method.OperateLog_Add("升级失败：" + ErrorMsg);

                    //结束信息
                    Method.OperateLog_Add("结束升级：" + UpdateDir);
                }
            }

            //解除锁定
            IsUpdating = false;
        }

        /// <summary>
        /// For each database tag that has a Sql Script\load{tag}.txt, backs up the database and
        /// then runs, in file order, each script listed there, writing a log per script and a count
        /// per tag.
        /// </summary>
        private void ExecSqlFiles(string backupDir)
        {
            #region 变量部分
            string szSQLFileDir = backupDir + "Sql Script\\";    //Sql文件夹
            base_aes MyAES = new base_aes();
            string Server = "";
            string Database = "";
            string UserID = "";
            string Password = "";
            // The settings with an empty tag act as the fallback for tags whose own settings are
            // incomplete.
            bool conResult = Method.GetSQLConnection("", out Server, out Database, out UserID, out Password); //获取数据库连接信息
            // For example, tag "2" reads load2.txt and the Server2 group of keys, and writes
            // BakLog2.txt and SqlLog2.txt.
            string[] DBTags = { "", "2", "3", "4", "5", "m" };      //数据库编号标志
            #endregion
            #region 备份数据库与运行sql
            for (int i = 0; i < DBTags.Length; i++)
            {
                string LoadFile = szSQLFileDir + "load" + DBTags[i] + ".txt";
                if (!System.IO.File.Exists(LoadFile))
                    continue;

                ///////////////////
                //获取连接对应的数据库信息
                string strSQLServer2000 = "";
                string strLoginID = "";
                string strPassword = "";
                string dbName = "";
                bool conResult1 = Method.GetSQLConnection(DBTags[i], out strSQLServer2000, out dbName, out strLoginID, out strPassword);
                ///////////////////
                //操作前备份数据库
                if (conResult1)
                {
                    // If target.zip exists in the update folder, the backup goes there; otherwise
                    // it goes beside the database's primary file, whose path loses its last four
                    // characters. A timestamp and .bak are then appended, and single quotes in the
                    // two embedded values are doubled for the SQL literals.
                    string szSql = "declare @dbname varchar(50) ";
                    szSql += "select @dbname='" + dbName.Replace("'", "''") + "' ";
                    szSql += "declare @bakpath varchar(300) ";
                    szSql += "set @bakpath='" + backupDir.Replace("'", "''") + "' ";
                    szSql += "declare @targetpath varchar(350) ";
                    szSql += "set @targetpath=@bakpath+'target.zip' ";
                    szSql += "declare @result int ";
                    szSql += "EXEC master.dbo.xp_fileexist @targetpath,@result output ";
                    szSql += "if(@result=0) ";
                    szSql += "begin ";
                    szSql += "select @bakpath=[filename] from master.dbo.sysdatabases where [name]=@dbname ";
                    szSql += "set @bakpath=substring(@bakpath,1,len(@bakpath)-4) ";
                    szSql += "end ";
                    szSql += "set @bakpath=@bakpath+'" + System.DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss") + ".bak' ";
                    szSql += "BACKUP DATABASE @dbname TO DISK =@bakpath WITH FORMAT,NAME = 'Full Backup of [@dbname]';";
                    Method.ExecSQLScript(strSQLServer2000, dbName, strLoginID, strPassword, szSql, backupDir + "BakLog" + DBTags[i] + ".txt", backupDir);
                }
                else
                {
                    // Without complete settings for this tag, no backup is taken and BakLog
                    // records that. The plain settings then run the scripts if they are complete;
                    // if they are not, every script is logged as a configuration error.
                    using (FileStream fs = new FileStream(backupDir + "BakLog" + DBTags[i] + ".txt", FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        StreamWriter sw = new StreamWriter(fs);
                        sw.WriteLine("Database connection config is wrong.");
                        sw.Flush();
                        sw.Close();
                    }

                    if (conResult)       //启用通用设置
                    {
                        strSQLServer2000 = Server;
                        strLoginID = UserID;
                        strPassword = Password;
                        dbName = Database;
                        conResult1 = true;
                    }
                }

                ///////////////////////////////////////
                //更改教育部数据对应的数据库并执行
                int SqlCount = 0;
                StreamReader srLoadFile = new StreamReader(LoadFile, Encoding.Default);
                // Every line of the load file, blank or not, is preceded by a five-second pause.
                while (!srLoadFile.EndOfStream)
                {
                    //停5秒
                    System.Threading.Thread.Sleep(5000);


                    string LineScriptName = srLoadFile.ReadLine().Trim();
                    if (LineScriptName.Length <= 0)
                        continue;

                    // SqlCount numbers the non-empty lines from 1 and prefixes their log names;
                    // for example, a second line a.sql under tag 2 logs to 2.a.sql_SqlLog2.txt.
                    SqlCount++;
                    string ErrorMsg = "";
                    if (conResult1)
                    {
                        //取得sql脚本（字符串存放）
                        string szSQL = szSQLFileDir + System.IO.Path.GetFileNameWithoutExtension(LineScriptName) + ".dll";
                        if (File.Exists(szSQL))
                        {
                            StreamReader srSql = new StreamReader(szSQL, Encoding.Default);
                            string szExecSql = srSql.ReadToEnd();
                            srSql.Close();

                            //解密脚本
                            szExecSql = MyAES.AESDecrypt(szExecSql);

                            //传出参数脚本
                            Method.ExecSQLScript(strSQLServer2000, dbName, strLoginID, strPassword, szExecSql, backupDir + SqlCount + "." + LineScriptName + "_SqlLog" + DBTags[i] + ".txt", backupDir);
                        }
                        else
                        {
                            ErrorMsg = "File Not Exist.";
                        }
                    }
                    else
                    {
                        ErrorMsg = "Database connection config is wrong.";
                    }

                    //保存日志记录
                    if (ErrorMsg.Length > 0)
                    {
                        // Errors are appended under the same per-script log name that SQLCMD
                        // writes to.
                        StreamWriter wtLog = new StreamWriter(backupDir + SqlCount + "." + LineScriptName + "_SqlLog" + DBTags[i] + ".txt", true);
                        wtLog.WriteLine(ErrorMsg);
                        wtLog.Close();
                    }
                }
                srLoadFile.Close();
                // SqlLog{tag}.txt receives the count of non-empty lines, whether or not their
                // scripts ran.
                StreamWriter swWriteLoadLog = new StreamWriter(backupDir + "SqlLog" + DBTags[i] + ".txt", true);
                swWriteLoadLog.WriteLine("SqlFileCount=" + SqlCount);
                swWriteLoadLog.Close();
            }
            #endregion
        }


        /// <summary>
        /// 文件整理
        /// </summary>
        private void FileClear(string backupDir)
        {
            //变量定义部分
            string ErrorMsg = "";

            // Only the Sql Script subfolder is removed; target.zip and the logs stay in the update
            // folder.
            try
            {
                //1.1 删除sql脚本
                string FolderDir = backupDir + "Sql Script\\";
                if (Directory.Exists(FolderDir))
                {
                    string[] Files = Directory.GetFiles(FolderDir, "*", SearchOption.AllDirectories);
                    for (int i = 0; i < Files.Length; i++)
                    {
                        // Attributes are reset to Normal so that read-only files can also be
                        // deleted before the folder itself is removed.
                        File.SetAttributes(Files[i], FileAttributes.Normal);
                        File.Delete(Files[i]);
                    }

                    Directory.Delete(FolderDir, true);
                }
            }
            catch (Exception ex)
            {                    
                //写入最终操作错误日志
                ErrorMsg = ex.Message;
            }



            //写入升级日志
            using (FileStream fs = new FileStream(backupDir + "ClearLog.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                // ClearLog.txt is created even on success, with an empty line, and its presence
                // stops MyTimer_Elapsed from writing its own failure line there.
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(ErrorMsg.Length > 0 ? "文件整理失败，原因：" + ErrorMsg : "");
                sw.Flush();
                sw.Close();
            }
        }

        #region 自动生成的代码（勿动）
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
        #endregion
    }
}
