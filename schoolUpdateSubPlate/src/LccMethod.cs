/*
 * Exposes this platform's registration, licence and operator-login state as static members, backed
 * by two lazily loaded, lock-guarded XML caches. RegCache decrypts reg.config from the
 * BasePlate\#system# folder. It accepts that file only when the hardware fingerprint stored in it
 * matches one gathered now through WMI. LccCache loads lcc.config the same way, falls back to the
 * remote licence service, and refreshes from that service near expiry. Registration and licence
 * fetching post AES-encrypted XML to the service and save the reply to those config files, after
 * which the caches are cleared. Operator login state lives in two cookies that a successful remote
 * login sets.
 */
using System;
using System.Data;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Web;
using System.Management;
using Welsara.Cryptographer;

namespace schoolUpdateSubPlate
{
    /// <summary>
    /// Purely static and holds no state of its own. Each property re-reads an attribute from
    /// RegCache or LccCache on every call. Any licence property therefore depends on SetupHID,
    /// which needs a successful registration load first.
    /// </summary>
    public class LccMethod
    {
        //平台注册

        /// <summary>
        /// 返回本平台的ID，没有注册返回-1
        /// </summary>
        public static int SetupHID
        {
            get
            {
                // The -1 sentinel must be restored after a failed TryParse, because TryParse
                // writes 0 into the out variable on failure. When RegCache holds an error document
                // there is no HID attribute, GetAttribute yields "", and the result is -1.
                int n_rt=-1;
                // GetRegXD always returns a document: either the decrypted registration root or an
                // error root carrying ErrorID and ErrorMsg but no HID, SN or unit attributes.
                string str_HID = RegCache.GetRegXD().DocumentElement.GetAttribute("HID");
                if (!int.TryParse(str_HID, out n_rt)) n_rt = -1;
                return n_rt;
            }
        }
        /// <summary>
        /// 返回本平台的序列号，没有注册返回""
        /// </summary>
        public static string SN
        {
            get
            {
                // Returns "" both when the platform is not registered and when the registration
                // failed to load or match the hardware.
                string str_rt=RegCache.GetRegXD().DocumentElement.GetAttribute("SN");
                return str_rt;
            }
        }

        /// <summary>
        /// 返回注册单位在LCC服务器中的ID值
        /// </summary>
        public static int SetupUnit_ID
        {
            get
            {
                int nID = -1;
                // Uses the same -1 fallback as SetupHID. HardInfo_Reg reads this value right after
                // saving a new reg.config, to push the unit to the local database.
                string str_ID = RegCache.GetRegXD().DocumentElement.GetAttribute("Unit_ID");
                if (!int.TryParse(str_ID, out nID)) nID = -1;
                return nID;
            }
        }

        /// <summary>
        /// 返回注册单位简称
        /// </summary>
        public static string SetupUnitName
        {
            get
            {
                string str_rt=RegCache.GetRegXD().DocumentElement.GetAttribute("UnitName");
                return str_rt;
            }
        }

        /// <summary>
        /// 返回注册单位全称
        /// </summary>
        public static string SetupUnitFullName
        {
            get
            {
                string str_rt=RegCache.GetRegXD().DocumentElement.GetAttribute("UnitFullName");
                return str_rt;
            }
        }
        /// <summary>
        /// 返回本平台的注册日期，没有注册返回""
        /// </summary>
        public static string RegDate
        {
            get
            {
                DateTime dt_rt=new DateTime();
                string str_RegDate = RegCache.GetRegXD().DocumentElement.GetAttribute("RegDate");
                // Normalises whatever date format is stored to yyyy-MM-dd. An absent or
                // unparseable value gives "" rather than a default DateTime.
                if (!DateTime.TryParse(str_RegDate, out dt_rt)) return "";
                else return dt_rt.ToString("yyyy-MM-dd");
            }
        }
        /// <summary>
        /// 返回本平台的注册人ID，没有注册返回0
        /// </summary>
        public static int RegUser_ID
        {
            get
            {
                // Unlike SetupHID and SetupUnit_ID, the fallback here is 0, not -1.
                int nID = 0;
                string str_ID = RegCache.GetRegXD().DocumentElement.GetAttribute("RegUser_ID");
                if (!int.TryParse(str_ID, out nID)) nID = 0;
                return nID;
            }
        }

        /// <summary>
        /// 返回本平台的注册人
        /// </summary>
        public static string RegUserName
        {
            get
            {
                string strRegUserName = RegCache.GetRegXD().DocumentElement.GetAttribute("RegUserName");
                return strRegUserName;
            }
        }


        /// <summary>
        /// 返回本平台的授权信息错误代号，为0表示无错误
        /// </summary>
        public static int RegErrorID
        {
            get
            {
                string str_rt = RegCache.GetRegXD().DocumentElement.GetAttribute("ErrorID");
                // An empty attribute means no error. RegCache.LoadCache writes 1 for a missing
                // file, 2 for a load or decrypt failure and 3 for a hardware mismatch. A
                // non-numeric value would make int.Parse throw.
                if (str_rt.Length <= 0) return 0;
                return int.Parse(str_rt);
            }
        }

        /// <summary>
        /// 返回本平台的授权信息错误消息，为空表示无错误
        /// </summary>
        public static string RegErrorMsg
        {
            get
            {
                string str_rt = RegCache.GetRegXD().DocumentElement.GetAttribute("ErrorMsg");
                return str_rt;
            }
        }

        /// <summary>
        /// 返回本平台的注册的单位，目前不返回
        /// 原因：实例通过此项取得值有点困难
        /// </summary>
        public static string SetupUnitID
        {
            // Fixed value, independent of the registration file.
            get { return ""; }
        }
        /// <summary>
        /// 返回本平台的注册的主单位，目前不返回
        /// 原因：实例通过此项取得值有点困难
        /// </summary>
        public static int SetupMainUnit_ID
        {
            // Fixed value, independent of the registration file.
            get { return -1; }
        }

        /// <summary>
        /// 获取授权日期
        /// </summary>
        public static string GetDate
        {
            get
            {
                DateTime dt_rt=new DateTime();
                // Reading any licence property goes through LccCache.GetLccXD, so the first call
                // after a cache clear may contact the licence server and rewrite lcc.config.
                string str_GetDate = LccCache.GetLccXD().DocumentElement.GetAttribute("GetDate");
                if (!DateTime.TryParse(str_GetDate, out dt_rt)) return "";
                return dt_rt.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// 获取授权到期日
        /// </summary>
        public static string ExpireDate
        {
            get
            {
                DateTime dt_rt = new DateTime();
                string str_ExpireDate = LccCache.GetLccXD().DocumentElement.GetAttribute("ExpireDate");
                if (!DateTime.TryParse(str_ExpireDate, out dt_rt)) return "";
                return dt_rt.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// 返回授权的子板块ID集合，以逗号分隔
        /// </summary>
        public static string LCSubPlateIDS
        {
            get
            {
                // Empty when the licence document is an error document, since those carry only
                // ErrorID and ErrorMsg.
                return LccCache.GetLccXD().DocumentElement.GetAttribute("SubPlateIDs");
            }
        }

        /// <summary>
        /// 返回授权的具体版块ID集合，以逗号分隔
        /// </summary>
        public static string LCBoardIDS
        {
            get
            {
                // Same comma-separated form as SubPlateIDs. SubPlateDetail_GetXD splits it and
                // assigns each board to a sub-plate by integer division by 10.
                return LccCache.GetLccXD().DocumentElement.GetAttribute("BoardIDs");
            }
        }

        /// <summary>
        /// 返回授权的模块ID集合，以逗号分隔
        /// 
        /// --api应用由于权限控制可以参照此属性
        /// </summary>
        public static string LCModuleIDS
        {
            get
            {
                string str_rt = LccCache.GetLccXD().DocumentElement.GetAttribute("ModuleIDs");
                // An empty module list is reported as "-1", so callers always receive a non-empty
                // list.
                if (str_rt.Length <= 0) str_rt = "-1";
                return str_rt;
            }
        }

        /// <summary>
        /// 返回授权的子模块ID集合，以逗号分隔
        /// 
        /// --基础系统不需要参照此属性
        /// </summary>
        public static string LCProjectIDS
        {
            // Fixed value, independent of the licence document.
            get { return "-1"; }
        }

        /// <summary>
        /// 返回本平台的授权信息错误代号，为0表示无错误
        /// </summary>
        public static int LicenceErrorID
        {
            get
            {
                string str_rt = LccCache.GetLccXD().DocumentElement.GetAttribute("ErrorID");
                // Possible values come from LccCache: 1 for an unreadable local file, 2 for a
                // missing local file, 3 for a failed server fetch, and 4 from GetLccXD when the
                // platform is unregistered.
                if (str_rt.Length > 0) return int.Parse(str_rt);
                return 0;
            }
        }

        /// <summary>
        /// 返回本平台的授权信息错误消息，为空表示无错误
        /// </summary>
        public static string LicenceErrorMsg
        {
            get
            {
                string str_rt = LccCache.GetLccXD().DocumentElement.GetAttribute("ErrorMsg");
                return str_rt;
            }
        }

        /// <summary>
        /// 验证子板块许可
        /// </summary>
        /// <param name="nSubPlate">子板块ID值</param>
        /// <returns>true表示拥有许养，false表示无许可</returns>
        public static bool LCCheckSubPlate(int nSubPlate)
        {
            // All licence checks delegate to LccCache, which loads the licence on demand and
            // performs a binary search over the cached ID arrays.
            return LccCache.LCCheckSubPlate(nSubPlate);
        }

        /// <summary>
        /// 验证具体板块许可
        /// </summary>
        /// <param name="nBoard">具体板块ID值</param>
        /// <returns>true表示拥有许养，false表示无许可</returns>
        public static bool LCCheckBoard(int nBoard)
        {
            return LccCache.LCCheckBoard(nBoard);
        }

        /// <summary>
        /// 验证模块许可
        /// </summary>
        /// <param name="nModule">模块ID值</param>
        /// <returns>true表示拥有许养，false表示无许可</returns>
        public static bool LCCheckModule(int nModule)
        {
            return LccCache.LCCheckModule(nModule);
        }

        /// <summary>
        /// 验证模块应用权限
        /// </summary>
        /// <param name="nModule">模块ID值</param>
        /// <param name="nRight">应用权限参数[一个整数对应不同应用权限],方便扩充</param>
        /// <returns>true表示拥有许养，false表示无许可</returns>
        public static bool LCCheckRight(int nModule, int nRight)
        {
            return LccCache.LCCheckModule(nModule);
        }

        //操作员登录

        /// <summary>
        /// 返回登录操作员ID，
        /// </summary>
        public static int CurrentAssignUser_ID
        {
            get
            {
                string str_rt = "";
                // A missing cookie or a non-numeric value yields 0, which AssignUser_Check and
                // SN_Check treat as "not logged in".
                if (HttpContext.Current.Request.Cookies["AssignUser_ID"] != null)
                {
                    str_rt = HttpContext.Current.Request.Cookies["AssignUser_ID"].Value;
                }
                int n_rt = 0;
                if (!int.TryParse(str_rt, out n_rt)) n_rt = 0;

                return n_rt;
            }
        }
        /// <summary>
        /// 返回登录操作员的姓名，
        /// </summary>
        public static string CurrentAssignUserName
        {
            get
            {
                string str_rt = "";
                if (HttpContext.Current.Request.Cookies["AssignUserName"] != null)
                {
                    // Decoding mirrors the UrlEncode in AssignUser_Login, so names containing
                    // non-ASCII characters survive the cookie round trip.
                    str_rt = HttpUtility.UrlDecode(HttpContext.Current.Request.Cookies["AssignUserName"].Value);
                }

                return str_rt;
            }
        }
        /// <summary>
        /// 操作员登录
        /// </summary>
        /// <param name="LoginID">登录名</param>
        /// <param name="Password">密码</param>
        /// <param name="ErrorMsg">错误消息</param>
        /// <returns>true表示登录成功，此时cookie已经写入，false表示登录失败，错误信息在ErrorMsg中返回</returns>
        public static bool AssignUser_Login(string LoginID, string Password, out string ErrorMsg)
        {
            ErrorMsg = "";

            //webservice接口
            XmlDocument xdPara = new XmlDocument();
            // Credentials are first placed in a plain XML root, then the whole XML is encrypted.
            // Only the ciphertext travels, as the single En attribute of a fresh root.
            xdPara.LoadXml("<Welsara/>");
            xdPara.DocumentElement.SetAttribute("LoginID", LoginID);
            xdPara.DocumentElement.SetAttribute("Password", Password);

            string strEn = Welsara.Cryptographer.Aes.Encrypt(xdPara.OuterXml, "LOGIN_KEY_PLACEHOLDER");
            xdPara.LoadXml("<Welsara/>");
            xdPara.DocumentElement.SetAttribute("En", strEn);

            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/AssignUser_Login" };
            // A null reply is treated as a network failure. Otherwise the reply root is expected
            // to carry ErrorID, User_ID and UserName attributes.
            XmlDocument xd = ToolMethod.PostXml_get_xd(arUrl, xdPara);
            if (xd == null)
            {
                ErrorMsg = "数据连接失败！请查看服务器网络环境是否正常！";
                return false;
            }
            // Any ErrorID other than the exact string "0", including a missing attribute, counts
            // as a failed login.
            if (xd.DocumentElement.GetAttribute("ErrorID") != "0")
            {
                ErrorMsg = xd.DocumentElement.GetAttribute("ErrorMsg");
                return false;
            }

            //获取项目的虚拟路径
            string PathRoot = ToolMethod.PathApplicationRoot_;
            // Drops the last character of the virtual root so the cookie path has no trailing
            // separator. For example, "/app/" becomes "/app", while a one-character root such as
            // "/" is kept as is.
            if (PathRoot.Length > 1) PathRoot = PathRoot.Substring(0, PathRoot.Length - 1);

            //记录cookie
            HttpContext.Current.Response.Cookies["AssignUser_ID"].Value = xd.DocumentElement.GetAttribute("User_ID");
            // Both cookies expire one day after login and are scoped to the application path, so a
            // logout must target the same names.
            HttpContext.Current.Response.Cookies["AssignUser_ID"].Expires = DateTime.Now.AddDays(1);
            HttpContext.Current.Response.Cookies["AssignUser_ID"].Path = PathRoot;

            HttpContext.Current.Response.Cookies["AssignUserName"].Value = HttpUtility.UrlEncode(xd.DocumentElement.GetAttribute("UserName"));
            HttpContext.Current.Response.Cookies["AssignUserName"].Expires = DateTime.Now.AddDays(1);
            HttpContext.Current.Response.Cookies["AssignUserName"].Path = PathRoot;

            return true;
        }
      
        
        /// <summary>
        /// 操作员退出
        /// </summary>
        public static void AssignUser_Logout()
        {
            // Setting the expiry in the past makes the browser discard both cookies. The values
            // themselves are left unchanged in this response.
            HttpContext.Current.Response.Cookies["AssignUser_ID"].Expires = DateTime.Now.AddDays(-1);
            HttpContext.Current.Response.Cookies["AssignUserName"].Expires = DateTime.Now.AddDays(-1);
        }

        /// <summary>
        /// 返回操作员登录时cookie是否正常，如果异常，跳转到登录界面
        /// </summary>
        public static void AssignUser_Check()
        {
            // With no valid operator cookie, the user is redirected to LccLogin.aspx. The random
            // RD value, between 1000000 and 9999998 because Next's upper bound is exclusive, makes
            // each redirect URL differ.
            int n_assignUser_ID = CurrentAssignUser_ID;
            if (n_assignUser_ID == 0)
            {
                Random rd = new Random();
                HttpContext.Current.Response.Redirect("LccLogin.aspx?RD=" + rd.Next(1000000, 9999999));
                return;
            }

            int nHID = LccMethod.SetupHID;
            // On an unregistered platform any logged-in operator passes without a remote check, so
            // registration pages stay reachable before an HID exists.
            if (nHID <= 0) return;

            // The operator ID and HID go in the query string and no body is posted; the reply's
            // root text must be "True" or "False".
            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/AssignUser_Check?AssignUser_ID=" + n_assignUser_ID.ToString() + "&HID="+nHID.ToString() };
            XmlDocument xd = ToolMethod.PostXml_get_xd(arUrl, null);
            if (xd == null)
            {
                HttpContext.Current.Response.Write("数据连接失败！请查看服务器网络环境是否正常！");
                HttpContext.Current.Response.End();
            }
            else if (!bool.Parse(xd.DocumentElement.InnerText))
            {
                HttpContext.Current.Response.Write(CurrentAssignUserName + ",您好！您不具备此平台(ID=" + nHID.ToString() + ")的维护权限！");
                HttpContext.Current.Response.End();
            }
        }

        //注册

        /// <summary>
        /// 检查序列号
        /// </summary>
        /// <param name="SN">序列号</param>
        /// <returns>检查序列号返回的XML节点</returns>
        public static XmlDocument SN_Check(string SN)
        {
            XmlDocument xd_rt = new XmlDocument();
            xd_rt.LoadXml("<Welsara/>");
            // Only 29-character serial numbers are sent, and a login is required. In every
            // rejected or failed case the caller gets an empty Welsara root, so the absence of
            // attributes signals "no result".
            if (SN.Length != 29) return xd_rt;
            int n_assignUser_ID = CurrentAssignUser_ID;
            if (n_assignUser_ID == 0) return xd_rt;

            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/SN_Check?AssignUser_ID=" + n_assignUser_ID.ToString() + "&SN=" + SN };
            xd_rt = ToolMethod.PostXml_get_xd(arUrl, null);
            if (xd_rt == null)
            {
                xd_rt = new XmlDocument();
                xd_rt.LoadXml("<Welsara/>");
            }
            return xd_rt;
        }

        /// <summary>
        /// 取得当前的硬件环境信息
        /// </summary>
        /// <returns>当前的硬件环境信息</returns>
        private static XmlDocument HardInfo_GetXD()
        {
            // Builds the hardware fingerprint that is sent with registration and licence requests
            // and later compared by RegCache.HardInfoCheck. Each section catches its own exception
            // and stores the exception message instead, so every attribute is always present, and
            // a failing query compares by its message text.
            XmlDocument xd_rt = new XmlDocument();
            xd_rt.LoadXml("<HardInfo/>");
            xd_rt.DocumentElement.SetAttribute("PathRoot", ToolMethod.PathApplicationRoot_);

            //获取服务器名称
            string strServerName = "";
            try
            {
                strServerName = Environment.MachineName;
            }
            catch (Exception e)
            {
                strServerName = e.Message;
            }
            xd_rt.DocumentElement.SetAttribute("ServerName", strServerName);

            //获取操作系统名称
            string strOS = "";
            try
            {
                strOS = Environment.OSVersion.ToString();
            }
            catch (Exception e)
            {
                strOS = e.Message;
            }
            xd_rt.DocumentElement.SetAttribute("OS", strOS);

            //获取主板信息
            string strMB = "";
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT   *   FROM   Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in mos.Get())
                {
                    // Entries are separated by "||" and the fields inside an entry by "|". Two
                    // products A and B give "||A-fields||B-fields"; the Substring(2) below strips
                    // the leading "||" to give "A-fields||B-fields".
                    strMB += "||" + mo["UUID"].ToString() + "|";
                    strMB += mo["Version"].ToString() + "|";
                    strMB += mo["Name"].ToString() + "|";
                    strMB += mo["IdentifyingNumber"].ToString() + "|";
                    strMB += mo["Vendor"].ToString();
                }
                if (strMB.Length > 2) strMB = strMB.Substring(2);
            }
            catch (Exception e)
            {
                strMB = e.Message;
            }
            xd_rt.DocumentElement.SetAttribute("MB", strMB);

            //获取硬盘信息
            string strHD = "";
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT   *   FROM   WIN32_DiskDrive");
                foreach (ManagementObject mo in mos.Get())
                {
                    if (mo["Model"] != null)
                    {
                        // Drives whose model text contains "USB Device" are left out of the
                        // fingerprint, so attaching or removing such a drive does not alter HD.
                        if (mo["Model"].ToString().IndexOf("USB Device") < 0)
                            strHD += "||" + mo["Model"].ToString();
                    }
                }
                if (strHD.Length > 2) strHD = strHD.Substring(2);
            }
            catch (Exception e)
            {
                strHD = e.Message;
            }
            xd_rt.DocumentElement.SetAttribute("HD", strHD);

            //获取CPU标记
            string strCPU = "";
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT ProcessorId,SocketDesignation FROM win32_Processor");
                foreach (ManagementObject mo in mos.Get())
                {
                    // Processors missing either property are skipped. Each processor contributes
                    // "ProcessorId|SocketDesignation", and processors are joined by "||".
                    if (mo["ProcessorId"] != null && mo["SocketDesignation"] != null)
                    {
                        strCPU += "||" + mo["ProcessorId"].ToString();
                        strCPU += "|" + mo["SocketDesignation"].ToString();
                    }
                }
                if (strCPU.Length > 2) strCPU = strCPU.Substring(2);
            }
            catch (Exception e)
            {
                strCPU = e.Message;
            }
            xd_rt.DocumentElement.SetAttribute("CPU", strCPU);


            //获取内存信息
            string strMS = "";
            try
            {
                ManagementClass mos = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection mn = mos.GetInstances();
                foreach (ManagementObject mo in mn)
                {
                    // Records the string form of each Win32_ComputerSystem instance, joined by a
                    // single "|". The leading separator is removed below.
                    strMS += "|" + mo.ToString();
                }
                mn = null;
                mos = null;

                if (strMS.Length > 0) strMS = strMS.Substring(1);
            }
            catch (Exception e)
            {
                strMS = e.Message;
            }
            xd_rt.DocumentElement.SetAttribute("MS", strMS);

            return xd_rt;
        }

        /// <summary>
        /// 获取登录和服务器匹配的授权信息，并写入本地缓存
        /// </summary>
        /// <param name="ErrorMsg">错误信息</param>
        /// <returns>是否获取成功，成功返回true，失败返回false，错误信息保存在ErrorMsg中</returns>
        public static bool Licence_Get(out string ErrorMsg)
        {
            ErrorMsg = "";

            // A licence can only be requested for a registered platform. The HID comes from
            // RegCache, so a hardware mismatch there also blocks licence fetching.
            int nHID = SetupHID;
            if (nHID <= 0)
            {
                ErrorMsg = "请先注册平台！";
                return false;
            }

            XmlDocument xd_para = new XmlDocument();
            xd_para.LoadXml("<Welsara/>");
            xd_para.DocumentElement.SetAttribute("HID", nHID.ToString());
            // ImportNode with deep=false still copies the element's attributes, which is where all
            // of the fingerprint data lives.
            xd_para.DocumentElement.AppendChild(xd_para.ImportNode(HardInfo_GetXD().DocumentElement, false));

            // The key used here is the same one LccCache.LoadFromLocal uses to decrypt lcc.config.
            string strEn = Welsara.Cryptographer.Aes.Encrypt(xd_para.OuterXml, "LCC_KEY_PLACEHOLDER");
            xd_para.LoadXml("<Welsara/>");
            xd_para.DocumentElement.SetAttribute("En", strEn);


            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/Licence_Get" };
            XmlDocument xdStatus = ToolMethod.PostXml_get_xd(arUrl, xd_para);
            if (xdStatus != null)
            {
                if (int.Parse(xdStatus.DocumentElement.GetAttribute("ErrorID")) == 0)
                {
                    try
                    {
                        // The server reply is saved unchanged. LoadFromLocal later expects its
                        // root to carry the encrypted licence in an En attribute. Success requires
                        // both ErrorID 0 and a successful save.
                        xdStatus.Save(ToolMethod.PathApplicationPhyFull + "BasePlate\\#system#\\lcc.config");
                    }
                    catch (Exception e)
                    {
                        ErrorMsg = e.Message;
                    }
                    if (ErrorMsg.Length <= 0) return true;
                    return false;
                }
                else
                {
                    ErrorMsg = xdStatus.DocumentElement.GetAttribute("ErrorMsg");
                }
            }
            else
            {
                ErrorMsg = "对不起！获取授权失败！请检查服务器网络连接是否正常！";
            }
            return false;
        }

        /// <summary>
        /// 将当前主机进行WCS平台注册
        /// </summary>
        /// <param name="ErrorMsg">注册返回的错误信息</param>
        /// <returns>注册是否成功,成功返回true,失败返回false,错误信息保存在Errormsg中</returns>
        public static bool HardInfo_Reg(string SN, string UnitName, string UnitFullName, out string ErrorMsg)
        {
            ErrorMsg = "";

            XmlDocument xd_para = new XmlDocument();
            xd_para.LoadXml("<Welsara/>");
            xd_para.DocumentElement.SetAttribute("SN", SN);
            xd_para.DocumentElement.SetAttribute("UnitName", UnitName);
            xd_para.DocumentElement.SetAttribute("UnitFullName", UnitFullName);
            // The operator identity comes from the login cookies, so registration is attributed to
            // whoever is currently logged in.
            xd_para.DocumentElement.SetAttribute("User_ID", CurrentAssignUser_ID.ToString());
            xd_para.DocumentElement.SetAttribute("UserName", CurrentAssignUserName);
            xd_para.DocumentElement.AppendChild(xd_para.ImportNode(HardInfo_GetXD().DocumentElement, false));

            // The key used here is the same one RegCache.LoadCache uses to decrypt reg.config.
            string strEn = Welsara.Cryptographer.Aes.Encrypt(xd_para.OuterXml, "REG_KEY_PLACEHOLDER");
            xd_para.LoadXml("<Welsara/>");
            xd_para.DocumentElement.SetAttribute("En", strEn);

            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/HardInfo_Reg" };
            XmlDocument xdStatus = ToolMethod.PostXml_get_xd(arUrl, xd_para);
            if (xdStatus != null)
            {
                if (int.Parse(xdStatus.DocumentElement.GetAttribute("ErrorID")) == 0)
                {
                    try
                    {
                        xdStatus.Save(ToolMethod.PathApplicationPhyFull + "BasePlate\\#system#\\reg.config");
                        // Clearing both caches makes the next read pick up the new registration,
                        // and the licence then reloads for the new HID. LccCache.ClearCache also
                        // calls into BasePlate.dll, and an exception from that lands in the catch
                        // below even though reg.config was already written.
                        LccMethod.RegCache.ClearCache();
                        LccMethod.LccCache.ClearCache();
                    }
                    catch (Exception e)
                    {
                        ErrorMsg = e.Message;
                        return false;
                    }

                    //同步回写一分到LCC服务器(此处非常重要，因为购买的PMP平台服务器上存在大量的应用信息，这些信息的的panel_id中包含了单位信息)
                    try
                    {
                        // SetupUnit_ID and SetupUnitName reload RegCache from the file just saved,
                        // which includes a fresh hardware check. The stored procedure receives
                        // null, the unit ID and the short unit name.
                        object[] oPara ={ null, SetupUnit_ID, SetupUnitName };
                        System.Database.Database.ExeProcNonQuery("p_bp_lcc_RegUpdateUnit", oPara);
                    }
                    catch (Exception e)
                    {
                        //如果大文件回写失败，那么删除reg.config,确保下次能继续操作
                        File.Delete(ToolMethod.PathApplicationPhyFull + "BasePlate\\#system#\\reg.config");
                        // After deleting reg.config, the caches are cleared again so the platform
                        // reads as unregistered and the registration can be repeated.
                        LccMethod.RegCache.ClearCache();
                        LccMethod.LccCache.ClearCache();

                        ErrorMsg = e.Message;
                        return false;
                    } 

                    return true;
                }
                else
                {
                    ErrorMsg = xdStatus.DocumentElement.GetAttribute("ErrorMsg");
                    return false;
                }
            }
            else
            {
                ErrorMsg = "对不起！注册失败！请检查服务器网络连接是否正常！";
            }
            return false;
        }

        //模块接口

        /// <summary>
        /// pmp子板块基础信息获取
        /// </summary>
        /// <returns>返回的子板块基础信息：第1列为子板块Module_ID值，短类型；第2列为名称: 如果获取失败或者不是授权的子板块，则返回一条空信息，此时此表为空行；</returns>
        public static DataTable SubPlate_GetList()
        {
            // Rows follow the order of LCSubPlateIDS, so row i always corresponds to arIDS[i]. The
            // remote-name pass below relies on this when it indexes Rows[i].
            DataTable dt_rt=new DataTable();
            dt_rt.Columns.Add("ID", typeof(int));
            dt_rt.Columns.Add("Name", typeof(string));

            //获取授权子板块ID
            string str_IDS = LCSubPlateIDS;

            // An unlicensed or failed licence gives an empty SubPlateIDs attribute and an empty
            // table with its two columns.
            if (str_IDS.Length <= 0) return dt_rt;


            //取本地数据信息
            DataTable dtLocal = new DataTable();
            try
            {
                // Sub-plate n is described locally by module n*256, with sub-plate 1 as the
                // exception that uses module 1 directly. This query loads exactly those rows.
                dtLocal = System.Database.Database.ExecuteDataTable("select Module_ID,ModuleName from bpModule where Module_ID%256=0 or Module_ID=1");
            }
            catch
            {
                // If the database query fails, an empty table with the same columns is used, so
                // local names simply stay "".
                dtLocal = new DataTable();
                dtLocal.Columns.Add("Module_ID", typeof(int));
                dtLocal.Columns.Add("ModuleName", typeof(string));
            }

            //整理从本地取得的模块名
            string[] arIDS = str_IDS.Split(',');
            for (int i = 0; i < arIDS.Length; i++)
            {
                // int.Parse throws on any non-numeric entry in the licence list.
                int n_id=int.Parse(arIDS[i]);
                //查找名字
                string str_sName="";
                // Worked mapping: sub-plate 3 looks up Module_ID 768 (3*256), while sub-plate 1
                // looks up Module_ID 1.
                DataRow[] drs = dtLocal.Select("Module_ID=" + (n_id==1?1:n_id*256));
                if (drs.Length > 0)
                {
                    str_sName = drs[0]["ModuleName"].ToString();
                }

                //加入到列表
                DataRow dr = dt_rt.NewRow();
                dr["ID"] = n_id.ToString();
                dr["Name"] = str_sName;
                dt_rt.Rows.Add(dr);
            }

            //获取所有子板块信息
            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/SubPlate_GetXD" };
            XmlDocument xd = ToolMethod.PostXml_get_xd(arUrl, null);
            if (xd != null)
            {
                //加入到列表
                for (int i = 0; i < arIDS.Length; i++)
                {
                    // When the server knows the sub-plate, its name is appended in brackets: a
                    // local name "X" and a remote name "Y" give "X[Y]". If the request fails, only
                    // the local names remain.
                    XmlNode xn_rt = xd.DocumentElement.SelectSingleNode("//SubPlate[@SubPlate_ID=" + arIDS[i] + "]");
                    if (xn_rt != null)
                    {
                        dt_rt.Rows[i]["Name"] = dt_rt.Rows[i]["Name"].ToString()+"[" + xn_rt.Attributes["SubPlateName"].Value + "]";
                    }
                }
            }

            //返回数据
            return dt_rt;
        }
        /// <summary>
        /// 获取子板块明细
        /// </summary>
        /// <param name="SubPlate_ID">子板块ID值</param>
        /// <returns>返回的子板块明细，XML格式</returns>
        public static XmlDocument SubPlateDetail_GetXD(int SubPlate_ID)
        {
            XmlDocument xd=new XmlDocument();
            xd.LoadXml("<Welsara/>");


            //计算具体板块列表

            XmlElement xe;
            // Both lists come from the licence cache. An empty board list adds no Board elements,
            // while the module list is never empty because LCModuleIDS returns "-1" in its place.
            string str_ids_board=LCBoardIDS;
            string str_ids_module = LCModuleIDS;

            if (str_ids_board.Length > 0)
            {

                string[] arIDS = str_ids_board.Split(',');
                for (int i = 0; i < arIDS.Length; i++)
                {
                    int n_id = int.Parse(arIDS[i]);
                    // Because && binds tighter than ||, this reads as two alternatives. A board
                    // belongs to sub-plate n when its ID divided by 10 is n, so board 53 belongs
                    // to sub-plate 5. Sub-plate 1 claims every board below 100.
                    if (SubPlate_ID == 1 && n_id < 100 || SubPlate_ID > 1 && n_id / 10 == SubPlate_ID)
                    {
                        xe = xd.CreateElement("Board");
                        xe.SetAttribute("ID", n_id.ToString());
                        xe.SetAttribute("NAME", "");
                        xd.DocumentElement.AppendChild(xe);
                    }
                }
            }
            if (str_ids_module.Length > 0)
            {
                //取本地数据信息
                DataTable dtLocal = new DataTable();
                try
                {
                    string strSql="";
                    // A module belongs to sub-plate n when Module_ID/256 equals n, so module 1290
                    // belongs to sub-plate 5. Sub-plate 1 takes every module below 2560, which
                    // covers quotients 0 through 9.
                    if (SubPlate_ID > 1) strSql = "select Module_ID,ModuleName from bpModule where Module_ID/256=" + SubPlate_ID.ToString();
                    else strSql = "select Module_ID,ModuleName from bpModule where Module_ID<2560";
                    dtLocal = System.Database.Database.ExecuteDataTable(strSql);
                }
                catch (Exception )
                {
                    dtLocal = new DataTable();
                    dtLocal.Columns.Add("Module_ID", typeof(int));
                    dtLocal.Columns.Add("ModuleName", typeof(string));
                }

                string[] arIDS = str_ids_module.Split(',');
                for (int i = 0; i < arIDS.Length; i++)
                {
                    int n_id = int.Parse(arIDS[i]);
                    // Applies the same ownership rule as the SQL, so dtLocal holds the names for
                    // exactly the modules accepted here.
                    if (SubPlate_ID == 1 && n_id < 2560 || SubPlate_ID > 1 && n_id / 256 == SubPlate_ID)
                    {
                        xe = xd.CreateElement("Module");
                        xe.SetAttribute("ID", n_id.ToString());
                        //查询模块名称
                        string myModuleName = "";
                        // A licensed module with no local row keeps an empty NAME.
                        DataRow[] drs = dtLocal.Select("Module_ID=" + n_id.ToString());
                        if (drs.Length > 0)
                        {
                            myModuleName = drs[0]["ModuleName"].ToString();
                        }
                        xe.SetAttribute("NAME", myModuleName);
                        xd.DocumentElement.AppendChild(xe);
                    }
                }
            }

            //获取名称

            string[] arUrl = { "http://lcc.example/lcc/wslcc.asmx/SubPlateDetail_GetXD?SubPlate_ID=" + SubPlate_ID.ToString() };
            XmlDocument xdAll = ToolMethod.PostXml_get_xd(arUrl, null);
            if (xdAll != null)
            {
                //获取应有模块
                XmlNodeList xnlModule=xd.DocumentElement.ChildNodes;
                foreach(XmlNode xnModule in xnlModule)
                {
                    string strType=xnModule.LocalName;
                    if (strType == "Board")
                    {
                        // Board names are replaced wholesale by the server's BoardName. A board
                        // the server does not return keeps NAME "".
                        XmlNode xn_rt = xdAll.DocumentElement.SelectSingleNode("//Board[@Board_ID=" + xnModule.Attributes["ID"].Value + "]");
                        if (xn_rt != null)
                        {
                            xnModule.Attributes["NAME"].Value = xn_rt.Attributes["BoardName"].Value;
                        }
                    }
                    if (strType == "Module")
                    {
                        XmlNode xn_rt = xdAll.DocumentElement.SelectSingleNode("//Module[@Module_ID=" + xnModule.Attributes["ID"].Value + "]");
                        if (xn_rt != null)
                        {
                            // Module names get the server name appended in brackets only when the
                            // two differ. A local "X" with a remote "Y" becomes "X[Y]", while an
                            // identical name is left unchanged.
                            if (xnModule.Attributes["NAME"].Value != xn_rt.Attributes["ModuleName"].Value)
                            {
                                xnModule.Attributes["NAME"].Value = xnModule.Attributes["NAME"].Value + "["+xn_rt.Attributes["ModuleName"].Value+"]";
                            }
                        }
                    }
                }
            }

            //返回数据
            return xd;
        }

        //缓存对象

        /// <summary>
        /// 注册信息维护
        ///    区分是否应用缓存
        /// </summary>
        public static class RegCache
        {
            /// <summary>
            /// Guards the initial load of xdReg and ClearCache.
            /// </summary>
            private static object syncRoot = new object();  //编要缓存锁定用
            /// <summary>
            /// Null means "not loaded yet". Once loaded it holds either the registration root or an
            /// error root, so a failed load stays cached until ClearCache is called.
            /// </summary>
            private static XmlDocument xdReg=null;          //注册信息，以xdReg作为缓存变量

            /// <summary>
            /// 加载注册缓存信息
            /// </summary>
            /// <returns>操作是否成功，成功返回true,失败返回false,错误信息保存在xml节点的Errormsg属性中</returns>
            private static bool LoadCache()
            {
                //查看是否已经加载
                if (xdReg != null) return true;

                // The unlocked null check above keeps the common path lock-free. The second check
                // inside the lock stops two first callers from both reading and decrypting the
                // file.
                lock (syncRoot)
                {
                    //双检锁机制
                    if (xdReg != null) return true;

                    //读取本地注册配置获取存储信息
                    //加了管理平台的验证，system目录已不允许外部访问，这里仍直接读取文件比较安全

                    string strPath = ToolMethod.PathApplicationPhyFull + "BasePlate\\#system#\\reg.config";
                    if (!File.Exists(strPath))
                    {
                        xdReg = new XmlDocument();
                        // The error is cached as a document, so callers reading attributes such as
                        // HID simply see them as absent.
                        xdReg.LoadXml("<Welsara ErrorID='1' ErrorMsg='注册文件不存在！'/>");
                        return false;
                    }
                    XmlDocument xd = new XmlDocument();
                    try
                    {
                        // The file's root holds the encrypted registration XML in its En
                        // attribute. The decrypted text replaces the document contents.
                        xd.Load(strPath);

                        //解密
                        string strXML = Welsara.Cryptographer.Aes.Decrypt(xd.DocumentElement.GetAttribute("En"), "REG_KEY_PLACEHOLDER");
                        xd.LoadXml(strXML);
                    }
                    catch (Exception e)
                    {
                        xdReg = new XmlDocument();
                        xdReg.LoadXml("<Welsara ErrorID='2'/>");
                        xdReg.DocumentElement.SetAttribute("ErrorMsg", "注册信息加载失败：" + e.Message);
                        return false;
                    }


                    //检查硬件环境是否匹配
                    string strHardInfoCheck = HardInfoCheck(xd.DocumentElement.SelectSingleNode("/Welsara/HardInfo"));

                    if (strHardInfoCheck.Length <= 0)
                    {
                        // Removes the first child, which is the HardInfo element when it is the
                        // first child. This leaves a root whose attributes hold only the
                        // registration values that the LccMethod properties read.
                        xd.DocumentElement.RemoveChild(xd.DocumentElement.FirstChild);
                        xdReg = new XmlDocument();
                        xdReg.LoadXml(xd.DocumentElement.OuterXml);
                        return true;
                    }
                    else
                    {

                        // The mismatch message names the differing parts followed by the stored
                        // HID and SN.
                        strHardInfoCheck += "HID:" + xd.DocumentElement.GetAttribute("HID") + ",SN:" + xd.DocumentElement.GetAttribute("SN");
                        xdReg = new XmlDocument();
                        xdReg.LoadXml("<Welsara ErrorID='3' ErrorMsg='服务器信息不匹配：" + strHardInfoCheck + "'/>");
                        return false;

                    }
                }

            }

            /// <summary>
            /// 删除注册信息
            /// </summary>
            /// <returns>true:成功,false:失败</returns>
            public static bool ClearCache()
            {
                // The next GetRegXD call reloads and re-verifies reg.config from disk.
                lock (syncRoot)
                {
                    xdReg = null;
                }

                return true;
            }

            /// <summary>
            /// 返回注册的XML节点内容,返回的节点永远为XMLDOC的属性节点
            /// </summary>
            /// <returns>注册信息</returns>
            public static XmlDocument GetRegXD()
            {
                // The return value of LoadCache is ignored, because failures are already encoded
                // as ErrorID and ErrorMsg attributes in xdReg.
                LoadCache();
                return xdReg;
            }


            /// <summary>
            /// 检查硬件环境信息是否匹配
            /// </summary>
            /// <param name="xn">截止获取授权那一刻注册文件里记录的硬件环境信息XML节点，如果为空，则要求更新注册信息</param>
            /// <returns>判断结果：匹配无差异返回空，有差异返回差异的硬件信息字符串</returns>
            private static string HardInfoCheck(XmlNode xn)
            {
                // Re-collects the fingerprint through WMI on every registration load and compares
                // all seven attributes as exact strings, including the virtual path root. Any
                // difference fails the registration.
                if (xn == null) return "注册信息中缺少服务器信息！";

                XmlDocument xd_now = LccMethod.HardInfo_GetXD();

                //获取当前硬件信息
                string strPathRoot, strServerName, strOS, strMB, strHD, strCPU,strMS;
                strPathRoot = xd_now.DocumentElement.GetAttribute("PathRoot");
                strServerName = xd_now.DocumentElement.GetAttribute("ServerName");
                strOS = xd_now.DocumentElement.GetAttribute("OS");
                strMB = xd_now.DocumentElement.GetAttribute("MB");
                strHD = xd_now.DocumentElement.GetAttribute("HD");
                strCPU = xd_now.DocumentElement.GetAttribute("CPU");
                strMS = xd_now.DocumentElement.GetAttribute("MS");


                //获取原始硬件信息
                XmlElement xeOld = (XmlElement)xn;
                string strPathRootOld, strServerNameOld, strOSOld, strMBOld, strHDOld, strCPUOld,strMSOld;
                strPathRootOld = xeOld.GetAttribute("PathRoot");
                strServerNameOld = xeOld.GetAttribute("ServerName");
                strOSOld = xeOld.GetAttribute("OS");
                strMBOld = xeOld.GetAttribute("MB");
                strHDOld = xeOld.GetAttribute("HD");
                strCPUOld = xeOld.GetAttribute("CPU");
                strMSOld = xeOld.GetAttribute("MS");


                string nDiffer = "";
                if (strPathRoot != strPathRootOld) nDiffer += "、平台虚拟目录";
                if (strServerName != strServerNameOld) nDiffer += "、服务器名称";
                if (strOS != strOSOld) nDiffer += "、操作系统";
                if (strMB != strMBOld) nDiffer += "、主板信息";
                if (strHD != strHDOld) nDiffer += "、硬盘信息";
                if (strCPU != strCPUOld) nDiffer += "、CPU信息";
                if (strMS != strMSOld) nDiffer += "、内存信息";
                // Each mismatch prepends a separator. For example, an OS and CPU mismatch gives
                // "、操作系统、CPU信息"; Substring(1) drops the leading separator before "不匹配！" is
                // appended.
                if (nDiffer.Length > 0) nDiffer = nDiffer.Substring(1) + "不匹配！";
                return nDiffer;
            }
        }

        /// <summary>
        /// 授权信息维护
        ///    采用本地授权和远程授权相结合，区分是否应用缓存
        /// </summary>
        public static class LccCache
        {
            /// <summary>
            /// Guards replacement of xdLcc and the three ID arrays, and the daily refresh.
            /// </summary>
            private static object syncRoot = new object();              //编要缓存锁定用
            private static XmlDocument xdLcc = null;                    //授权信息，以xdLcc作为缓存变量
            /// <summary>
            /// The three arrays are rebuilt by InitArray whenever xdLcc is replaced. They are null
            /// only between ClearCache and the next LoadCache.
            /// </summary>
            private static int[] arSubPlate = null;                     //授权子平台
            private static int[] arBoard = null;                        //授权板块
            private static int[] arModule = null;                       //授权模块

            /// <summary>
            /// Starts far in the past, so the first LoadCache2 call on any day is allowed to
            /// contact the server.
            /// </summary>
            private static DateTime dtLastGetLicenceDate = DateTime.Parse("1990-01-01");    //上次远程获取授权信息日期

            /// <summary>
            /// 清除授权的缓存，如果外部独立链接修改授权，授权生效需要调用此函数
            /// </summary>
            /// <returns>true:成功,false:失败，错误信息保存在xml节点的Errormsg属性中</returns>
            public static bool ClearCache()
            {
                lock (syncRoot)
                {
                    xdLcc = null;
                    arSubPlate = null;
                    arBoard = null;
                    arModule = null;
                }

                // After dropping the local cache, BasePlate.Module.ReleaseCache is invoked by
                // reflection on a new instance whenever bin\BasePlate.dll exists. The result is
                // true regardless of what happens there.
                string assemblyFilePath = ToolMethod.PathApplicationPhyFull + "bin\\BasePlate.dll";

                if (File.Exists(assemblyFilePath))
                {
                    System.Reflection.Assembly projAssembly = System.Reflection.Assembly.LoadFile(assemblyFilePath);

                    Type module = projAssembly.GetType("BasePlate.Module");
                    System.Reflection.MethodInfo method = module.GetMethod("ReleaseCache");
                    object instance = projAssembly.CreateInstance("BasePlate.Module");
                    method.Invoke(instance, new object[] { });
                    method = null;
                    projAssembly = null;
                  
                    module = null;
                    instance = null;
                }

                return true;
            }

            /// <summary>
            /// 获取授权信息，返回授权的xml信息
            /// </summary>
            /// <returns>授权信息，XML格式</returns>
            public static XmlDocument GetLccXD()
            {
                // Unregistered platforms get a fresh ErrorID 4 document and never touch the cache
                // or the server.
                int HID = LccMethod.SetupHID;
                if (HID <= 0)
                {
                    XmlDocument xd_ = new XmlDocument();
                    xd_.LoadXml("<Welsara ErrorID='4' ErrorMsg='请先注册平台！'/>");
                    return xd_;
                }

                LoadCache(HID);
                return xdLcc;
            }

            /// <summary>
            /// 加载授权缓存
            /// </summary>
            /// <param name="nHID">注册平台ID</param>
            private static void LoadCache(int nHID)
            {
                // The first load prefers lcc.config. It is accepted only when it has no ErrorID
                // and its HID matches the registered HID; otherwise the licence is fetched from
                // the server, which rewrites lcc.config. An error result is cached too.
                if (xdLcc == null)
                {
                    lock (syncRoot)
                    {
                        //双检锁机制
                        if (xdLcc == null)
                        {
                            XmlDocument xdLocal = LoadFromLocal();
                            //本地的平台和注册平台一样，并未出错，则将本地作为缓存信息
                            if (xdLocal.DocumentElement.GetAttribute("ErrorID").Length <= 0 && xdLocal.DocumentElement.GetAttribute("HID") == nHID.ToString())
                            {
                                xdLcc = new XmlDocument();
                                xdLcc.LoadXml(xdLocal.DocumentElement.OuterXml);
                            }
                            //否则从服务器获取信息，并将服务器的信息作为缓存信息
                            else
                            {
                                xdLcc = new XmlDocument();
                                xdLcc.LoadXml(LoadFromServer().DocumentElement.OuterXml);
                            }
                            InitArray();
                        }
                    }
                }

                //授权初始化成功后，进入连续加载状态
                if (xdLcc.DocumentElement.GetAttribute("ErrorID").Length <= 0)
                {
                    //如果今天超过有效期，则强行加载
                    DateTime dtExpireDate = DateTime.Parse(xdLcc.DocumentElement.GetAttribute("ExpireDate")).Date;
                    // On or after the expiry date the refresh is forced. Even a failed fetch then
                    // replaces the licence, so checks start returning false.
                    if (DateTime.Now.Date >= dtExpireDate)
                    {
                        LoadCache2(true);
                    }
                    else
                    {
                        //检测现在的时间是否在有效期49天内，如果大于有效期-49天，则加载
                        if (DateTime.Now.Date >= dtExpireDate.AddDays(-49))
                        {
                            LoadCache2(false);
                        }
                        else
                        {
                            //如果授权结束日不为0(是试用版)，并且到试用结束日<=1(已经出现问题了)
                            int nTrialEndDate = int.Parse(xdLcc.DocumentElement.GetAttribute("TrialEndDate"));
                            if (nTrialEndDate > 0 && (DateTime.Now.AddDays(-1).ToString("yyyyMMdd")) == nTrialEndDate.ToString())
                            {
                                LoadCache2(false);
                            }
                        }
                    }
                }
            }

            /// <summary>
            ///  连续加载作用如下：
            ///  1、如果不是今天加载的，即到了最新的一天，则加载
            /// </summary>
            /// <param name="IsForce">是否强加载</param>
            private static void LoadCache2(bool IsForce)
            {
                // At most one server fetch per calendar day. The timestamp is set even when the
                // fetch fails, so a failing server is not retried until the next day.
                if (dtLastGetLicenceDate.Date != DateTime.Now.Date)
                {
                    lock (syncRoot)
                    {
                        XmlDocument xdLocal = LoadFromServer();
                        // Forced loads accept an error document. Non-forced loads keep the current
                        // licence unless the server returned a valid one.
                        if ((IsForce) || xdLocal.DocumentElement.GetAttribute("ErrorID").Length <= 0)
                        {
                            xdLcc = new XmlDocument();
                            xdLcc.LoadXml(xdLocal.DocumentElement.OuterXml);
                            InitArray();
                        }


                        dtLastGetLicenceDate = DateTime.Now;
                    }
                }
            }

            /// <summary>
            /// 从本地加载授权信息
            /// </summary>
            /// <returns>返回授权的xml信息</returns>
            private static XmlDocument LoadFromLocal()
            {
                // Returns ErrorID 1 when the file exists but cannot be loaded or decrypted, and
                // ErrorID 2 when it is missing. Otherwise it returns the decrypted licence root.
                XmlDocument xd_lcc = new XmlDocument();
                string strLocalPath = ToolMethod.PathApplicationPhyFull + "BasePlate\\#system#\\lcc.config";
                if (File.Exists(strLocalPath))
                {
                    try
                    {
                        xd_lcc.Load(ToolMethod.PathApplicationPhyFull + "BasePlate\\#system#\\lcc.config");
                        string strXML = Welsara.Cryptographer.Aes.Decrypt(xd_lcc.DocumentElement.GetAttribute("En"), "LCC_KEY_PLACEHOLDER");
                        xd_lcc.LoadXml(strXML);
                    }
                    catch (Exception e)
                    {
                        xd_lcc.LoadXml("<Welsara/>");
                        xd_lcc.DocumentElement.SetAttribute("ErrorID", "1");
                        xd_lcc.DocumentElement.SetAttribute("ErrorMsg", "授权信息加载失败：" + e.Message);
                    }
                }
                else
                {
                    xd_lcc.LoadXml("<Welsara/>");
                    xd_lcc.DocumentElement.SetAttribute("ErrorID", "2");
                    xd_lcc.DocumentElement.SetAttribute("ErrorMsg", "授权信息不存在！");
                }
                return xd_lcc;
            }

            /// <summary>
            /// 从服务器获取授权信息，并保存到本地授权缓存
            /// </summary>
            private static XmlDocument LoadFromServer()
            {
                string ErrorMsg = "";
                // Licence_Get saves the server reply to lcc.config. On success, the licence is
                // re-read from that file so it goes through the same decryption path as a local
                // load.
                bool IsOK = LccMethod.Licence_Get(out ErrorMsg);
                if (IsOK)
                {
                    return LoadFromLocal();
                }
                else
                {
                    XmlDocument xd_lcc = new XmlDocument();
                    xd_lcc.LoadXml("<Welsara/>");
                    // ErrorID 3 marks a server fetch failure, and the message from Licence_Get is
                    // appended.
                    xd_lcc.DocumentElement.SetAttribute("ErrorID", "3");
                    xd_lcc.DocumentElement.SetAttribute("ErrorMsg", "授权信息获取失败：" + ErrorMsg);
                    return xd_lcc;
                }
            }

            /// <summary>
            /// 将授权的ID代码写入数组里面
            /// </summary>
            private static void InitArray()
            {
                // Runs only inside the syncRoot lock, right after xdLcc is replaced. Error
                // documents lack these attributes and so produce empty arrays rather than null.
                string strSubPlateIDs = xdLcc.DocumentElement.GetAttribute("SubPlateIDs");
                string strBoardIDs = xdLcc.DocumentElement.GetAttribute("BoardIDs");
                string strModuleIDs = xdLcc.DocumentElement.GetAttribute("ModuleIDs");

                if (strSubPlateIDs.Length > 0)
                {
                    string[] arIDS = strSubPlateIDs.Split(',');
                    arSubPlate = new int[arIDS.Length];
                    for (int i = 0; i < arIDS.Length; i++)
                    {
                        // IDs keep the order they have in the attribute. The binary searches below
                        // therefore require each list to be in ascending order.
                        arSubPlate[i] = int.Parse(arIDS[i]);
                    }
                }
                else arSubPlate = new int[0];
                if (strBoardIDs.Length > 0)
                {
                    string[] arIDS = strBoardIDs.Split(',');
                    arBoard = new int[arIDS.Length];
                    for (int i = 0; i < arIDS.Length; i++)
                    {
                        arBoard[i] = int.Parse(arIDS[i]);
                    }
                }
                else arBoard = new int[0];
                if (strModuleIDs.Length > 0)
                {
                    string[] arIDS = strModuleIDs.Split(',');
                    arModule = new int[arIDS.Length];
                    for (int i = 0; i < arIDS.Length; i++)
                    {
                        arModule[i] = int.Parse(arIDS[i]);
                    }
                }
                else arModule = new int[0];
            }

            /// <summary>
            /// 验证子板块许可
            /// </summary>
            /// <param name="nSubPlate">子板块ID值</param>
            /// <returns>true表示拥有许养，false表示无许可</returns>
            public static bool LCCheckSubPlate(int nSubPlate)
            {
                //如果nSubPlate>=10000，那么直接返回true
                if (nSubPlate >= 10000) return true;

                // Sub-plate IDs of 10000 and above skip the licence entirely. Below that, an
                // unregistered platform is always refused.
                int HID = LccMethod.SetupHID;
                if (HID <= 0) return false;

                //加载授权缓存
                LoadCache(HID);
                // An empty array means nothing is licensed, which covers every error document.
                if (arSubPlate.Length <= 0) return false;

                //子板块授权0或1够用了，避免出现大数组问题，采用二分查找算法搜子板块ID,查找成功，返回true，
                int pLow = 0, pHigh = arSubPlate.Length - 1, pMid;

                while (pLow <= pHigh)
                {
                    // Worked trace: with arSubPlate {1,3,5,8} and a search for 5, the first
                    // midpoint is index 1 (value 3 < 5), so pLow becomes 2. The next midpoint is
                    // index 2, which matches and returns true.
                    pMid = (pLow + pHigh) / 2;
                    if (nSubPlate == arSubPlate[pMid])
                    {
                        return true;
                    }
                    else if (nSubPlate < arSubPlate[pMid])
                        pHigh = pMid - 1;
                    else
                        pLow = pMid + 1;
                }
                return false;
            }

            /// <summary>
            /// 验证具体板块许可
            /// </summary>
            /// <param name="nBoard">具体板块ID值</param>
            /// <returns>true表示拥有许养，false表示无许可</returns>
            public static bool LCCheckBoard(int nBoard)
            {
                // Unlike the sub-plate and module checks, this has no bypass threshold; every
                // board ID must be present in the licence.
                int HID = LccMethod.SetupHID;
                if (HID <= 0) return false;
                //加载授权缓存
                LoadCache(HID);

                // Relies on BoardIDs being in ascending order, just as the sub-plate search relies
                // on SubPlateIDs.
                if (arBoard.Length <= 0) return false;

                //子板块授权0或1够用了，避免出现大数组问题，采用二分查找算法搜子板块ID
                int pLow = 0, pHigh = arBoard.Length - 1, pMid;

                while (pLow <= pHigh)
                {
                    pMid = (pLow + pHigh) / 2;
                    if (nBoard == arBoard[pMid])
                    {
                        return true;
                    }
                    else if (nBoard < arBoard[pMid])
                        pHigh = pMid - 1;
                    else
                        pLow = pMid + 1;
                }
                return false;
            }


            /// <summary>
            /// 验证模块许可
            /// </summary>
            /// <param name="nModule">模块ID值</param>
            /// <returns>true表示拥有许养，false表示无许可</returns>
            public static bool LCCheckModule(int nModule)
            {
                //如果nModule>=2560000，那么直接返回true
                if (nModule >= 2560000) return true;

                // The bypass threshold 2560000 equals 10000*256. Under the module-to-sub-plate
                // rule (Module_ID/256), it lines up with the sub-plate bypass at 10000.
                int HID = LccMethod.SetupHID;
                if (HID <= 0) return false;

                //加载授权缓存
                LoadCache(HID);

                // Relies on ModuleIDs being in ascending order. An empty licence list, which
                // LCModuleIDS would report as "-1", leaves this array empty, so the check returns
                // false.
                if (arModule.Length <= 0) return false;

                //子板块授权0或1够用了，避免出现大数组问题，采用二分查找算法搜子板块ID
                int pLow = 0, pHigh = arModule.Length - 1, pMid;

                while (pLow <= pHigh)
                {
                    pMid = (pLow + pHigh) / 2;
                    if (nModule == arModule[pMid])
                    {
                        return true;
                    }
                    else if (nModule < arModule[pMid])
                        pHigh = pMid - 1;
                    else
                        pLow = pMid + 1;
                }

                return false;

            }

        }
    }
}
