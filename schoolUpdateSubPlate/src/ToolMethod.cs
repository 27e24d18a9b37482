/*
 * Static helpers for the update pages. They fetch XML over HTTP, build the application's paths and
 * its parent folder, resolve backup folders under a BackUp folder beside the application, and keep
 * an XML log of recorded updates. The three *_GetXD methods call the URL-list overload of
 * PostXml_get_xd and fall back to an empty Welsara document, so callers always get a document to
 * query. UpdateLog_Add puts each new Log entry first in Sys\LccUpdateLog.config, which lets
 * LastUpdateLog_Get take the first match as the newest. The path helpers read HttpContext.Current,
 * so they need a live request.
 */
using System;
using System.Xml;
using System.IO;
using System.Net;
using System.Web;
using System.Security.Cryptography;

namespace schoolUpdateSubPlate
{
    public class ToolMethod
    {
        #region 从多个对应的URL中获取数据
        /// <summary>
        /// 从多个对应的URL中获取数据
        /// </summary>
        /// <param name="szUrlList">XML格式地址列表</param>
        /// <param name="xd">内部有XML字符串，若内部为NULL，表示无POST,只有GET</param>
        /// <returns>将从URL中的取得XML字符串封装为XmlDocument类型</returns>
        public static XmlDocument PostXml_get_xd(string[] szUrlList, XmlDocument xd)
        {
            // Tries the URLs in order and stops at the first one that yields a document; an empty
            // list, or failure on every URL, leaves null.
            XmlDocument xdx = null;
            for (int i = 0; i < szUrlList.Length; i++)
            {
                xdx = PostXml_get_xd(szUrlList[i], xd);
                if (xdx == null)
                {//继续下一个
                    continue;
                }
                else
                {//获取成功，退出
                    break;
                }
            }
            return xdx;
        }



        /// <summary>
        /// 从对应的URL中获取数据
        /// </summary>
        /// <param name="szUrl">XML格式地址</param>
        /// <param name="xd">内部有XML字符串，若内部为NULL，表示无POST,只有GET</param>
        /// <returns>将从URL中的取得XML字符串封装为XmlDocument类型</returns>
        public static XmlDocument PostXml_get_xd(string szUrl, XmlDocument xd)
        {
            XmlDocument returnXd = new XmlDocument();
            try
            {
                HttpWebRequest _request = (HttpWebRequest)System.Net.WebRequest.Create(szUrl);
                // GET is the default; a non-null xd switches the request to POST with xd as the
                // body.
                _request.Method = "GET";


                if (xd != null)
                {
                    //设置http头
                    _request.ContentType = "application/x-www-form-urlencoded";
                    _request.Method = "POST";
                    //提交xml到postURL  
                    System.IO.Stream wsPostData = _request.GetRequestStream();
                    // The response is later loaded into this same xd, replacing the posted
                    // content.
                    xd.Save(wsPostData);
                    wsPostData.Close();
                }
                else
                {
                    // In the GET case a fresh document receives the response.
                    xd = new XmlDocument();
                }

                HttpWebResponse response = (HttpWebResponse)_request.GetResponse();
                // Any status other than 200 returns null. Errors thrown by GetResponse fall to the
                // catch below and also give null.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    response.Close();
                    return null;
                }
                // With no resolver, external DTDs and entities are not fetched while the response
                // loads.
                xd.XmlResolver = null;
                try
                {
                    xd.Load(response.GetResponseStream());
                }
                finally
                {
                    response.Close();
                }
                returnXd = xd;
            }
            catch
            {//获取XML字符串转为XmlDocument错误
                returnXd = null;
            }
            return returnXd;
        }
        #endregion

        #region 获取应用程序目录+名称 如/TestWeb
        /// <summary>
        /// 获取应用程序目录+名称 如/TestWeb
        /// </summary>
        public static string PathApplicationPhyFull
        {
            get
            {
                // This is the physical folder on disk and ends with a backslash, which the log
                // paths below rely on when they append Sys\LccUpdateLog.config.
                return System.Web.HttpContext.Current.Request.PhysicalApplicationPath;
            }
        }
        #endregion

        #region 获取网站路径+名称 如C:/TestWeb
        /// <summary>
        /// 获取网站路径+名称 如C:/TestWeb
        /// </summary>
        public static string WebSitePath
        {
            get
            {
                string szWebSitePath = "";
                // Takes the parent of the application folder. C:\Sites\TestWeb\ splits into four
                // parts; the first cut drops the trailing backslash, giving C:\Sites\TestWeb, and
                // the second gives C:\Sites. A path with two parts or fewer, such as C:\, returns
                // an empty string.
                string szPhyPath =PathApplicationPhyFull.Replace('/', '\\');
                if (szPhyPath.Split('\\').Length > 2)
                {
                    string szParPath = szPhyPath.Substring(0, szPhyPath.LastIndexOf('\\'));
                    szWebSitePath = szParPath.Substring(0, szParPath.LastIndexOf('\\'));
                }

                return szWebSitePath;
            }
        }
        #endregion

        #region 获取应用程序目录 并保证"/"为后缀 如/Tess/
        /// <summary>
        /// 获取应用程序目录 并保证"/"为后缀 如/Tess/
        /// </summary>
        public static string PathApplicationRoot_
        {
            get
            {
                string szPath = System.Web.HttpContext.Current.Request.ApplicationPath.Replace("\\", "/");
                // Appends / unless it is already the last character: /Tess becomes /Tess/, and /
                // stays /.
                if (szPath.LastIndexOf("/") < szPath.Length-1)
                {
                    szPath += "/";
                }
                return szPath;
            }
        }
        #endregion
        
        #region 
        /// <summary>
        /// False:写入失败 , True:正常
        /// </summary>
        internal static bool UpdateLog_Add(int SubPlate_ID ,string SubPlateName ,int PublishNo,string PublishName,string BackupDir)
        {  
            XmlDocument xd = new XmlDocument();
            // The Log element is built in its own document and imported into the log file below.
            // ImportNode with deep set to false still copies its attributes, which are all the
            // element has.
            xd.LoadXml("<Log/>");
            xd.DocumentElement.SetAttribute("SubPlate_ID", SubPlate_ID.ToString());
            xd.DocumentElement.SetAttribute("SubPlateName", SubPlateName);
            xd.DocumentElement.SetAttribute("PublishNo", PublishNo.ToString());
            xd.DocumentElement.SetAttribute("PublishName", PublishName);
            // Local time, formatted as yyyy-MM-dd HH:mm:ss.
            xd.DocumentElement.SetAttribute("DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            xd.DocumentElement.SetAttribute("BackupDir", BackupDir);
         
            try
            {
                string szFilePath = PathApplicationPhyFull + "Sys\\LccUpdateLog.config";
                if (File.Exists(szFilePath))
                {
                    XmlDocument xdx = new XmlDocument();
                    xdx.Load(szFilePath);
                    // The entry is inserted before the first child, so the newest entry comes
                    // first.
                    xdx.DocumentElement.InsertBefore(xdx.ImportNode(xd.DocumentElement, false), xdx.DocumentElement.FirstChild);
                    xdx.Save(szFilePath);
                }
                else
                {
                    // With no log file yet, a new Welsara root is started that holds just this
                    // entry.
                    XmlDocument xdx = new XmlDocument();
                    xdx.LoadXml("<Welsara/>");
                    xdx.DocumentElement.AppendChild(xdx.ImportNode(xd.DocumentElement, false)); 

                    xdx.Save(szFilePath);
                }
                return true;
            }
            catch
            {
                // Any failure reading, parsing or saving the log returns false.
                return false;
            }
        }
        #endregion

        /// <summary>
        /// 取得更新任务目录，任务名跳出 BackUp 时返回 null
        /// </summary>
        internal static string BackupDir_Get(string szBD)
        {
            // Both paths go through GetFullPath before the prefix check, so .. segments in szBD
            // are resolved first. For example, ..\x lands beside BackUp and yields null, while
            // task1 gives BackUp\task1\.
            string szBase = System.IO.Path.GetFullPath(WebSitePath + "\\BackUp\\");
            string szDir = System.IO.Path.GetFullPath(szBase + szBD + "\\");
            return szDir.StartsWith(szBase, StringComparison.OrdinalIgnoreCase) ? szDir : null;
        }


        /// <summary>
        /// 取得平台可更新版本
        /// </summary>
        internal static XmlDocument AllowSubPlate_GetXD(int HID)
        {
            string[] urlCheckFromDB =
            {
                "http://update.vendor.example/lcc/WSLcc.asmx/Publish_GetAllowUpdateXD?HID="+HID.ToString()
            };

            // A failed fetch gives an empty Welsara root, so the pages' SelectNodes calls find
            // nothing and their lists stay empty.
            XmlDocument xdReq = PostXml_get_xd(urlCheckFromDB, null);
            if (xdReq != null)
                return xdReq;
            else
            {
                XmlDocument xdTemp = new XmlDocument();
                xdTemp.LoadXml("<Welsara/>");
                return xdTemp;
            }
        }


        /// <summary>
        /// 取得基础平台可更新版本
        /// </summary>
        internal static XmlDocument BasePlatePublish_GetXD()
        {
            string[] urlCheckFromDB =
            {
                "http://update.vendor.example/lcc/WSLcc.asmx/BasePlatePublish_GetXD"
            };

            XmlDocument xdReq = PostXml_get_xd(urlCheckFromDB, null);
            if (xdReq != null)
                return xdReq;
            else
            {
                XmlDocument xdTemp = new XmlDocument();
                xdTemp.LoadXml("<Welsara/>");
                return xdTemp;
            }
        }



        /// <summary>
        /// 取得安全升级可更新版本
        /// </summary>
        internal static XmlDocument SafetyPromotePublish_GetXD()
        {
            string[] urlCheckFromDB =
            {
                "http://update.vendor.example/lcc/WSLcc.asmx/SafetyPromotePublish_GetXD"
            };

            XmlDocument xdReq = PostXml_get_xd(urlCheckFromDB, null);
            if (xdReq != null)
                return xdReq;
            else
            {
                XmlDocument xdTemp = new XmlDocument();
                xdTemp.LoadXml("<Welsara/>");
                return xdTemp;
            }
        }


        /// <summary>
        /// 获取上次更新记录
        /// </summary>
        internal static string LastUpdateLog_Get(int SubPlate_ID)
        {
            string szFilePath = PathApplicationPhyFull + "Sys\\LccUpdateLog.config";

            if (File.Exists(szFilePath))
            {
                try
                {
                    XmlDocument xdx = new XmlDocument();
                    xdx.Load(szFilePath);
                    // SelectSingleNode returns the first match in document order, which is the
                    // newest entry because UpdateLog_Add inserts at the front.
                    XmlNode xn = xdx.DocumentElement.SelectSingleNode("/Welsara/Log[@SubPlate_ID=" + SubPlate_ID + "]");
                    if (xn != null)
                    {
                        // Built from a fixed prefix, then PublishNo.PublishName, then the DateTime
                        // attribute in angle brackets.
                        return "上次更新版本：" + xn.Attributes["PublishNo"].Value + "." + xn.Attributes["PublishName"].Value + "　<" + xn.Attributes["DateTime"].Value + ">";


                    }
                }
                catch
                {
                }
            }
            // Empty when the file is missing, holds no entry for this ID, or cannot be read.
            return "";
        }

    }
}
