/*
 * Applies update packages. It lists the .zip files in a folder and reads an ordered list of names
 * from a text file. For one package it extracts the zip and runs the SQL scripts inside through
 * the sqlcmd command-line tool. Scripts are .dll-named files under "Sql Script" holding Base64
 * text that base_aes decrypts. Those named in load.txt run first, in file order, then every
 * remaining .dll; the folder's files are deleted as they are handled. Progress messages go to the
 * ProcessStep delegate, and sqlcmd output is appended to sqlLog.txt in the extraction folder.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Diagnostics;
using base_level;

namespace priviTec
{
    public class welsaraUpdate
    {
        /// <summary>//处理步骤显示
        /// printToForm 步骤信息打印到父窗体
        /// </summary>
        public ProcessStepHandler ProcessStep;  //声明事件 
        /// <summary>
        /// Invokes the handler with this object and the message text.
        /// </summary>
        private void OnProcessStep(string stepInfo) //处理步骤显示
        {
            // No handler may be assigned, and calling a null delegate would throw
            // NullReferenceException.
            if(ProcessStep != null)
            {
                this.ProcessStep(this, stepInfo);
            }
        }

        /// <summary>//获取升级包列表
        /// </summary>
        public bool getPackageList(string updatePackagePath,ref ArrayList updatePackagesList)
        {            
            // Returns false when the folder is missing or holds no files at all. It returns true
            // once any file exists, even if none is a .zip, so true with no new entries is
            // possible. Entries are appended to the caller's list without clearing it.
            if (Directory.Exists(updatePackagePath))
            {
                //获取升级包文件名和最后修改时间
                DirectoryInfo dirInfo = new DirectoryInfo(updatePackagePath);
                FileInfo[] fileInfo = dirInfo.GetFiles();
                //获取所有压缩文件名
                if (fileInfo.Length <= 0)
                    return false;                
                
                //添加文件名到
                for (int i = 0; i < fileInfo.Length; i++)
                {
                    string fileName = fileInfo[i].Name;
                    // Lower-casing lets ".ZIP" match, and a file with no extension gives "" and is
                    // skipped.
                    string extension = Path.GetExtension(fileName).ToLower();
                    if (extension.CompareTo(".zip") != 0)
                        continue;

                    package onePackage = new package();
                    // Only the bare file name is stored; callers must add the folder path again to
                    // open it.
                    onePackage.fileName = fileInfo[i].Name;
                    updatePackagesList.Add(onePackage);
                } //end for

                return true;                
            } //end if

            return false;
        }        

        /// <summary>//获取升级序列        
        /// </summary>
        public bool getUpdateSequence(string loadFileName,ref ArrayList updateSequenceList)
        {                       
            // Returns false for a missing or empty file. Otherwise each line, blank ones included,
            // becomes one updateSequence entry appended to the caller's list.
            if(File.Exists(loadFileName))
            {
                StreamReader reader = new StreamReader(loadFileName, Encoding.Default);
                if (reader.EndOfStream) //判断文件是否为空
                {
                    reader.Close();
                    return false;
                }

                //读取文件顺序name到List
                while (!reader.EndOfStream)
                {
                    updateSequence oneUpdateSequence = new updateSequence();
                    oneUpdateSequence.sequenceName = reader.ReadLine();
                    updateSequenceList.Add(oneUpdateSequence);
                }//end while

                reader.Close();
                return true;                
            }//end if


            return false;
        }    


        /// <summary>//升级一个升级包
        /// <param name="zipFileName">//要升级的压缩包名</param>
        /// <param name="unzipPath">//解压路径</param>
        /// <param name="serverIP">//数据库服务器匹配</param>
        /// <param name="dbName">//数据库名称，数据库服务器匹配</param>
        /// <param name="userID">//登陆用户名，数据库服务器匹配</param>
        /// <param name="userPWD">//登陆用户密码，数据库服务器匹配</param>
        /// <param name="bIsWindowsLogin">//是否是windows登陆</param>
        /// </summary>
        public bool doUpdatePack(string zipFileName, string unzipPath, string serverIP,string dbName, string userID, string userPWD, bool bIsWindowsLogin)
        {
            try
            {                
                // A missing zip returns false without logging. Any exception from extraction or
                // script execution is written to errLog.txt in unzipPath and also reported as
                // false.
                if (File.Exists(zipFileName))
                {
                    // Extraction must finish first, because runScriptFile reads the scripts from
                    // the extracted folder.
                    unZipFile(zipFileName,unzipPath);
                    runScriptFile(unzipPath, serverIP, dbName, userID, userPWD, bIsWindowsLogin);
                    return true;
                }

                return false;

            } //end try
            catch (Exception e)
            {
                Log(unzipPath + "\\errLog.txt", "执行单个升级包", e.Message);
                return false;
            } //end catch
        } //end doUpdatePack

        /// <summary>//解压升级包
        /// <param name="zipFile">//要升级的升级文件压缩包包括路径</param>
        /// <param name="unzipPath">//解压路径</param>
        /// </summary>
        public void unZipFile(string zipFile,string unzipPath)
        {
            OnProcessStep("解压文件... " + Path.GetFileName(zipFile));

            base_zip zipObj = new base_zip();
            zipObj.Extract(zipFile, unzipPath, unzipPath + "\\");
        }

        /// <summary>//执行脚本文件
        /// <param name="unzipPath">//解压路径</param>
        /// <param name="serverIP">//数据库服务器匹配</param>
        /// <param name="dbName">//数据库名称，数据库服务器匹配</param>
        /// <param name="userID">//登陆用户名，数据库服务器匹配</param>
        /// <param name="userPWD">//登陆用户密码，数据库服务器匹配</param>
        /// <param name="bIsWindowsLogin">//是否是windows登陆</param>
        /// </summary>
        public void runScriptFile(string unzipPath,string serverIP,string dbName,string userID, string userPWD, bool bIsWindowsLogin)
        {
            base_stream hexfileObj = new base_stream();
            base_aes base_aesObj = new base_aes();

            // All paths in this class are joined with backslashes, so a Windows-style layout is
            // assumed.
            string scriptPath = unzipPath + "\\Sql Script";
            //scripFile 执行顺序文件判断        
            string scripFile = scriptPath + "\\load.txt";

            //1 执行顺序文件脚本
            if (File.Exists(scripFile))
            {                
                // Each line names a script, but only its base name is used, so a line "a.sql" runs
                // "Sql Script\a.dll". Lines with no matching .dll are skipped.
                StreamReader reader = new StreamReader(scripFile, Encoding.Default);
                ArrayList sequence = new ArrayList();
                while (!reader.EndOfStream)
                {                    
                    string sequenceName = reader.ReadLine(); 
                    sequence.Add(sequenceName);
                    string name = Path.GetFileNameWithoutExtension(sequenceName);
                    string dllFile = scriptPath + "\\" + name + ".dll";
                    if (File.Exists(dllFile))
                    {
                        OnProcessStep("执行脚本... " + name);

                        string encryptedSql = hexfileObj.Read(dllFile);
                        // Deleting the file here keeps the second pass over the folder from
                        // running this script again.
                        File.Delete(dllFile);

                        string sql = base_aesObj.AESDecrypt(encryptedSql);                                               
                       
                        //windows登陆
                        if (bIsWindowsLogin)
                        {
                            // An empty userID makes ExecSQLScript omit -U and -P, so sqlcmd falls
                            // back to a trusted Windows connection.
                            userID = "";
                        }

                        ExecSQLScript(unzipPath,serverIP,dbName, userID, userPWD, sql, 0, dllFile);
                        // File.Delete does nothing for a file that no longer exists, so this call
                        // does not throw.
                        File.Delete(dllFile);
                    }
                }
                // load.txt is removed after the loop, so it is never treated as a script.
                reader.Close();                

                //添加后删除顺序文件
                File.Delete(scripFile);
            }

            //2 执行其它不在顺序文件中的脚本（没有脚本目录的包只有文件）
            if (!Directory.Exists(scriptPath)) return;
            // The second pass runs every .dll still present, in the order GetFiles returns them,
            // which is not guaranteed to be sorted.
            DirectoryInfo dirInfo = new DirectoryInfo(scriptPath);
            FileInfo[] fileInfo = dirInfo.GetFiles();
            for (int i = 0; i < fileInfo.Length; i++)
            {
                string filename = scriptPath + "\\" + fileInfo[i].Name;
                string name = Path.GetFileNameWithoutExtension(fileInfo[i].Name);
                string extension = Path.GetExtension(fileInfo[i].Name).ToLower();
                if (extension.CompareTo(".dll") == 0)
                {
                    OnProcessStep("执行脚本... " + name);

                    string encryptedSql = hexfileObj.Read(filename);
                    string sql = base_aesObj.AESDecrypt(encryptedSql);                                        

                    //windows登陆
                    if (bIsWindowsLogin)
                    {
                        userID = "";
                    }

                    ExecSQLScript(unzipPath,serverIP,dbName, userID, userPWD, sql, 0, filename);
                }

                // Every file in the script folder is deleted here, whatever its extension, so the
                // folder is empty after a run.
                File.Delete(filename);
            }
        }

        /// <summary>//执行sql语句
        /// </summary>
        public string ExecSQLScript(string unzipPath,string szSQLServer, string dbName, string szLoginID, string szPassword, string szSQL, int nWaitTime,string otherInfo)
        {
            Process Shell = new Process();

            Shell.StartInfo.FileName = "sqlcmd";
            Shell.StartInfo.RedirectStandardInput = true;
            Shell.StartInfo.RedirectStandardOutput = true;
            Shell.StartInfo.RedirectStandardError = true;
            Shell.StartInfo.UseShellExecute = false;
            // A null or empty login passes only the server, and sqlcmd then uses a trusted
            // connection.
            if (szLoginID == null || szLoginID.Length == 0)
            {
                Shell.StartInfo.Arguments = string.Format(" -S {0}", QuoteArg(szSQLServer));
            }
            else
            {
                // Each value is wrapped by QuoteArg, so a server name db"1 becomes "db\"1" on the
                // command line.
                Shell.StartInfo.Arguments = string.Format(" -S {0} -U {1}  -P {2}", QuoteArg(szSQLServer), QuoteArg(szLoginID), QuoteArg(szPassword));
            }            
            Shell.StartInfo.WindowStyle = ProcessWindowStyle.Hidden; //不显示图形界面
            Shell.StartInfo.CreateNoWindow = true;

            Shell.Start();
            // The script is piped through standard input in this order: "use [db]", GO, the
            // script, GO, then exit. GO ends a batch in sqlcmd, so the database switch takes
            // effect before the script runs.
            Shell.StandardInput.Write("use " + QuoteIdentifier(dbName));
            Shell.StandardInput.WriteLine();            
            Shell.StandardInput.WriteLine("GO");                                               
            Shell.StandardInput.Write(szSQL);
            Shell.StandardInput.WriteLine();
            Shell.StandardInput.WriteLine("GO");
            Shell.StandardInput.WriteLine();
            Shell.StandardInput.WriteLine("exit");
            // Closing stdin marks the end of input, so sqlcmd stops reading and can finish.
            Shell.StandardInput.Close();
            //错误流同时读出，免得它写满管道时两个进程互相等待
            System.Threading.Tasks.Task<string> errTask = Shell.StandardError.ReadToEndAsync();
            string m_strOutput = Shell.StandardOutput.ReadToEnd();
            // Result blocks until the error stream has been read to its end.
            string m_strErr = errTask.Result;
            Shell.StandardOutput.Close();
            Shell.WaitForExit();
            Shell.Close();
            Shell = null;
            //错误日志
            string logInfo = "脚本文件:" + otherInfo + "\r\n";
            logInfo = logInfo + m_strOutput + "\r\n";
            logInfo = logInfo + m_strErr + "\r\n";
            Log(unzipPath + "\\sqlLog.txt", "执行sql脚本", logInfo);

            return m_strOutput;
        }

        /// <summary>
        /// Runs a SQL file through sqlcmd's -i option instead of stdin. No database is selected
        /// here, so the file must choose its own. The input file is deleted afterwards.
        /// </summary>
        public string ExecSQLFile(string unzipPath,string szSQLServer, string szLoginID, string szPassword, string szSQLFile,string otherInfo)
        {
            Process Shell = new Process();

            Shell.StartInfo.FileName = "sqlcmd";
            Shell.StartInfo.RedirectStandardOutput = true;
            Shell.StartInfo.RedirectStandardError = true;
            Shell.StartInfo.UseShellExecute = false;
            if (szLoginID == null || szLoginID.Length == 0)
            {
                Shell.StartInfo.Arguments = string.Format(" -S {0} -i {1}", QuoteArg(szSQLServer), QuoteArg(szSQLFile));
            }
            else
            {
                Shell.StartInfo.Arguments = string.Format(" -S {0} -U {1}  -P {2} -i {3}", QuoteArg(szSQLServer), QuoteArg(szLoginID), QuoteArg(szPassword), QuoteArg(szSQLFile));
            }

            Shell.StartInfo.WindowStyle = ProcessWindowStyle.Hidden; //不显示图形界面
            Shell.StartInfo.CreateNoWindow = true;

            Shell.Start();
            //错误流同时读出，免得它写满管道时两个进程互相等待
            System.Threading.Tasks.Task<string> errTask = Shell.StandardError.ReadToEndAsync();
            string m_strOutput = Shell.StandardOutput.ReadToEnd();
            string m_strErr = errTask.Result;
            Shell.StandardOutput.Close();
            Shell.WaitForExit();
            Shell.Close();

            // The file is deleted only after sqlcmd has exited and released it.
            File.Delete(szSQLFile);

            //错误日志
            string logInfo = "脚本文件:" + otherInfo + "\r\n";
            logInfo = logInfo + m_strOutput + "\r\n";
            logInfo = logInfo + m_strErr + "\r\n";
            Log(unzipPath + "\\sqlLog.txt", "执行sql脚本", logInfo);

            return m_strOutput;
        }

        /// <summary>
        /// Appends one block to the log, creating the file if it is missing. Each block is a
        /// timestamp in the current culture's format, the operation name, the details and a dashed
        /// separator.
        /// </summary>
        public  void Log(string logFileName, string opName, string opInfo)
        {
            string strLog = string.Format("{0}      操作:{1}", DateTime.Now.ToString(), opName);
            StreamWriter sw = new StreamWriter(logFileName, true/*true 为追加.false为清空*/);
            sw.WriteLine();
            sw.WriteLine();
            sw.WriteLine(strLog);
            sw.WriteLine();
            sw.WriteLine("");
            sw.WriteLine(opInfo);
            sw.WriteLine("----------------------------------------------------------------------------------------------");
            sw.Close();
        }         

        //命令行参数加引号
        private static string QuoteArg(string value)
        {
            // Null becomes an empty quoted argument, so -U or -P still receives a value.
            if (value == null)
                return "\"\"";
            // Inner quotes are escaped with a backslash, so a"b becomes "a\"b".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        //数据库名加方括号
        private static string QuoteIdentifier(string name)
        {
            // Null gives an empty string, leaving "use" with no name.
            if (name == null)
                return "";
            // Doubling ] keeps the name inside the brackets, so a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
