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
        private string BackUpPath = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.QueryString["BD"] != null)
            {
                BackUpDirectory = Request.QueryString["BD"].ToString();
            }
            string[] s=Server.MapPath("../").Split(new char[]{'\\','/'});
            for(int i=0;i<s.Length-2;i++)
            {
                BackUpPath += s[i] + "\\";
            }
            BackUpPath += "BackUp\\";

            int isTrue=-1;
            if(IsUnderBase(BackUpPath, BackUpPath + BackUpDirectory + "\\") && Directory.Exists(BackUpPath + BackUpDirectory + "\\"))
            {
                isTrue=0;
                BackUpPath+=BackUpDirectory + "\\";
            }
            else  //判断是否存在备份目录 .1
            {
                string s2=BackUpDirectory.Substring(0, Math.Max(0, BackUpDirectory.Length - 2)) + ".1";
                if (IsUnderBase(BackUpPath, BackUpPath + s2 + "\\") && Directory.Exists(BackUpPath + s2 + "\\"))
                {
                    isTrue=1;
                    BackUpPath+=s2 + "\\";
                }
            }
            if (isTrue >= 0)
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
            string s = "";
            string s2 = BackUpPath + "DownLog.txt";
            if (File.Exists(s2))
            {
                using (FileStream file = new FileStream(s2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(file);
                    s = sr.ReadToEnd();
                    sr.Close();
                }
            }
            else
            {
                s = "正在下载...";
            }
            lbDown.Text = s;
        }

        /// <summary>
        /// 解压信息
        /// </summary>
        private void UnZipInfo()
        {
            string s = BackUpPath + "UnZipLog.txt";
            if (File.Exists(s))
            {
                int count1 = 0;
                int count2 = 0;
                int count3 = 0;
                int countAll = 0;
                bool fInfo = false;
                string s2 = "";
                using (FileStream file = new FileStream(s, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(file);
                    while (!sr.EndOfStream)
                    {
                        string sT = sr.ReadLine();
                        if (sT.StartsWith("AllCount="))  //解压完成标记
                        {
                            fInfo = true;
                            int.TryParse(sT.Substring(9), out countAll);
                        }
                        else
                        {
                            if ((sT.StartsWith("1") || sT.StartsWith("0")) && sT.Length>3)
                            {
                                if (sT.Substring(2,1)=="1")   //失败
                                {
                                    count1++;
                                    s2 += "" + "错误" + count1 + "." + sT.Substring(3) + "<br/>";
                                }
                                else if (sT.Substring(0,1)=="1" || sT.Substring(1,1)=="2")  //警告
                                {
                                    count2++;
                                    s2 += "警告" + count2 + "." + sT.Substring(3) + "(" + (sT.Substring(0, 1)=="1" ? "覆盖.org文件" : "旧文件覆盖新文件") + ")<br/>";
                                }
                                count3++;
                            }
                            else
                            {
                                s2 += sT + "<br/>";
                            }
                        }
                    }
                    sr.Close();
                }
                s2 = (fInfo ? "共" + countAll + "个文件，" : "") + "已解压" + count3 + "个文件，其中失败" + count1 + "个，警告" + count2 + "个<br/>" + s2;
                lbUnZip.Text = s2;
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
            string s = "";
            string[] s2=new string[]{"","2","3","4","5","m"};
            for (int i = 0; i < s2.Length; i++)
            {
                string ss=BackUpPath + "BakLog" + s2[i] + ".txt";
                try
                {
                    s += "数据库(" + ((i == 0) ? "1" : s2[i]) + ")备份完成<br/>" + Txt2Html(File.ReadAllText(ss, Encoding.Default)).Replace("---", "") + "<br/>--------------------<br/>";
                }
                catch { }
            }
            if (s.Length <= 0) s = "等待数据库备份中...";
            else s = s.Substring(0, s.Length - 30);
            lbBak.Text = s;
        }

        /// <summary>
        /// 脚本信息
        /// </summary>
        private void SqlInfo()
        {
            string s="";
            string[] s2 = new string[] { "", "2", "3", "4", "5", "m" };
            for (int i = 0; i < s2.Length; i++)
            {
                string s4="";
                string[] s3=Directory.GetFiles(BackUpPath, "*" + "_SqlLog" + s2[i] + ".txt");
                for(int j=0;j<s3.Length;j++)
                {
                    string s5 = Path.GetFileNameWithoutExtension(s3[j]);
                    s5 = s5.Substring(0, s5.LastIndexOf('_'));
                    s4 += "<br/>" + s5 + "<br/>";
                    using (FileStream file = new FileStream(s3[j], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        StreamReader sr = new StreamReader(file, Encoding.Default);
                        s4+=Txt2Html(sr.ReadToEnd()).Replace("<br/><br/>", "<br/>");
                        sr.Close();
                    }
                }
                string s5T = BackUpPath + "SqlLog" + s2[i] + ".txt";
                if (File.Exists(s5T))
                {
                    using (FileStream file = new FileStream(s5T, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        StreamReader sr = new StreamReader(file);
                        s4 = "数据库(" + ((i == 0) ? "1" : s2[i]) + ")脚本执行完成，" + sr.ReadToEnd() + s4;
                        sr.Close();
                    }
                }
                else
                {
                    if (s4.Length > 0)
                    {
                        s4 = "数据库(" + ((i == 0) ? "1" : s2[i]) + ")脚本执行中..." + s4;
                    }
                }
                if (s4.Length > 0) s +=s4+ "<br/><br/>------------------------------<br/><br/>";
            }

            if (s.Length <= 0) s = "等待脚本执行中...";
            else s = s.Substring(0, s.Length - 50);
            lbSql.Text = s;
        }

        /// <summary>
        /// 清理信息
        /// </summary>
        private void ClearInfo()
        {
            string s = "";
            string s2 = BackUpPath + "ClearLog.txt";
            if (File.Exists(s2))
            {
                if (lbBak.Text == "等待数据库备份中...") lbBak.Text = "没有需要备份的数据库";
                if (lbSql.Text == "等待脚本执行中...") lbSql.Text = "没有需要执行的脚本";

                using (FileStream file = new FileStream(s2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(file);
                    s = sr.ReadToEnd().Replace("\r\n","").Replace("\n","");
                    sr.Close();
                }
                if (s.Length > 0) s = Txt2Html(s);
                else s = "文件整理完成";

                hdIsOver.Value = "1";
            }
            else
            {
                s = "等待文件整理中...";
            }
            lbClear.Text = s;
        }

        /// <summary>
        /// 判断路径是否位于基准目录之内
        /// </summary>
        private static bool IsUnderBase(string basePath, string path)
        {
            try
            {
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
            return txt.Replace("\r\n", "<br/>").Replace("     ", "").Replace(" ", "&nbsp;");
        }
    }
}
