/*
 * Wraps ADO.NET calls against one SQL Server database behind static methods. They run either raw
 * SQL text or stored procedures and return a row count, a scalar, a DataTable, an open reader or
 * XML. Every public method first calls CheckExpire, which compares the clock with a fixed cutoff;
 * before the cutoff it runs Init_2, which builds the shared CONN_STRING once from appSettings or a
 * parent web.config. Stored-procedure methods get the parameter list from the server, fill it by
 * position from the caller's object array, and afterwards copy output, input-output and return
 * values back into that array. Methods that return a SqlDataReader leave the connection open for
 * the caller; the rest open and close their own.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

namespace System.Database2
{
    /// <summary>
    /// 数据库访问类
    /// </summary>
    public class Database2
    {
        public Database2()
        {
        }

        /// <summary>
        /// Composite format template in which {0} is the server, {1} the password, {2} the catalog
        /// and {3} the user id. Init_2 passes its arguments as s, p, d, u to match these positions.
        /// Max Pool Size caps the pool at 25 connections for this exact string.
        /// </summary>
        protected static string CONN_STRING_2 = "Server={0};Max Pool Size=25;initial catalog={2};password={1};persist security info=True;user id={3};packet size=4096";

        /// <summary>
        /// Cutoff compared with the local clock on every public call. Once DateTime.Now is later,
        /// CheckExpire stops the request instead of initialising.
        /// </summary>
        private static DateTime dt = new DateTime(3000, 12, 31);

        /// <summary>
        /// Gate run at the start of each public method. Before the cutoff it hands off to Init_2,
        /// so CONN_STRING is filled before any SqlConnection is built. After the cutoff it writes a
        /// notice to the current HTTP response and ends that response.
        /// </summary>
        private static bool CheckExpire()
        {

            if (Database2.dt < DateTime.Now)
            {
                System.Web.HttpContext context = System.Web.HttpContext.Current;
                context.Response.Write("对不起！<br/>您的试用期已结束，请与示例公司技术人员联系！");
                context.Response.End();
                return false;
            }
            else
            {
                // Initialisation is lazy, so configuration is first read on the first public call
                // and not when the type loads.
                Database2.Init_2();
                return true;
            }
        }

        /// <summary>
        /// Cached connection string, where null means not yet built. Init_2 fills it once and every
        /// later call reuses it, so configuration edits are not picked up while the type stays
        /// loaded.
        /// </summary>
        protected static string CONN_STRING = null;

        /// <summary>
        /// Builds CONN_STRING only when it is still null and always returns true. It first reads
        /// the four keys from the running application's appSettings. Only if the server is missing
        /// does it scan the parent folder's web.config. It then defaults the user and formats the
        /// template.
        /// </summary>
        private static bool Init_2()
        {

            if (CONN_STRING == null)
            {
                #region 获取连接字符串
                // Each key is read on its own; a missing key gives null rather than throwing.
                string s = System.Configuration.ConfigurationManager.AppSettings["Server2"];
                string d = System.Configuration.ConfigurationManager.AppSettings["Database2"];
                string u = System.Configuration.ConfigurationManager.AppSettings["UserID2"];
                string p = System.Configuration.ConfigurationManager.AppSettings["Password2"];

                // Only an absent or empty server starts the fallback. When it runs, any matching
                // key found in the parent file replaces the catalog, user or password already read
                // from AppSettings.
                if (s == null || s.Length == 0)
                {
                    //try in ..\web.config
                    XmlDocument doc = new XmlDocument();
                    // The path is relative, so it resolves against the process's current
                    // directory.
                    doc.Load("..\\web.config");
                    XmlElement ele = doc["configuration"]["appSettings"];
                    for (int l = 0; l < ele.ChildNodes.Count; l++)
                    {
                        XmlNode node = ele.ChildNodes[l];
                        // The element name is lowercased before comparing, so Add or ADD elements
                        // count too. Comments, remove and clear entries are skipped.
                        if (node.LocalName.ToLower() == "add")
                        {
                            // Keys also match regardless of case. If a key appears twice, the
                            // later element wins because the loop keeps overwriting. Keys outside
                            // the four cases are ignored.
                            string k = node.Attributes["key"].Value.ToLower();
                            switch (k)
                            {
                                case "server2":
                                    s = node.Attributes["value"].Value;
                                    break;
                                case "database2":
                                    d = node.Attributes["value"].Value;
                                    break;
                                case "userid2":
                                    u = node.Attributes["value"].Value;
                                    break;
                                case "password2":
                                    p = node.Attributes["value"].Value;
                                    break;
                            }
                        }
                    }
                }
                #endregion

                // An empty or absent user id falls back to the fixed login name below.
                if (u == null || u.Length == 0)
                {
                    u = "sa";
                }

                // Example: s="db01", p="x", d="Shop" and u empty give "Server=db01;…initial
                // catalog=Shop;password=x;…user id=sa;…". A null server or catalog becomes an
                // empty value, because string.Format renders null arguments as empty text.
                CONN_STRING = string.Format(CONN_STRING_2, s, p, d, u);
            }

            return true;
        }

        /// <summary>
        /// 执行SQL语句,返回影响的记录数
        /// </summary>
        /// <param name="szSql">SQL语句</param>
        /// <returns>影响的记录数</returns>
        public static int ExecuteNonQuery(string szSql)
        {
            // Must run before the connection is built, because it is what makes CONN_STRING
            // non-null on the first call.
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                // The SQL text is sent as-is with no parameters, so the caller supplies the
                // complete statement.
                SqlCommand myCommand = new SqlCommand(szSql, cn);
                cn.Open();
                // Returns the rows affected by INSERT, UPDATE or DELETE, and -1 for statements
                // such as SELECT.
                return myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行查询语句,返回首行首列
        /// </summary>
        /// <param name="szSql">查询语句</param>
        /// <returns>首行首列记录</returns>
        public static object ExecuteScalar(string szSql)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand(szSql, cn);
                cn.Open();
                // Returns null when the query yields no rows, and DBNull.Value when the first cell
                // is SQL NULL.
                return myCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// 执行查询语句,返回DataTable
        /// </summary>
        /// <param name="szSql">Sql语句</param>
        /// <returns>DataTable</returns>
        public static DataTable ExecuteDataTable(string szSql)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlDataAdapter myAdapter = new SqlDataAdapter(szSql, cn);
                // Raises the timeout to 120 seconds from the provider's 30-second default.
                myAdapter.SelectCommand.CommandTimeout = 120;
                DataTable myDataTable = new DataTable();
                // Fill opens the closed connection itself, reads every row into memory and closes
                // it again; the using block then disposes it.
                myAdapter.Fill(myDataTable);
                return myDataTable;
            }
        }

        /// <summary>
        /// 执行查询语句,返回SqlDataReader
        /// </summary>
        /// <param name="szSql">查询语句</param>
        /// <returns>SqlDataReader</returns>
        public static SqlDataReader ExecuteDataReader(string szSql)
        {
            CheckExpire();
            // There is no using block because the connection must outlive this method.
            // CommandBehavior.CloseConnection ties its closing to the returned reader, so the
            // caller must close or dispose that reader.
            SqlConnection cn = new SqlConnection(CONN_STRING);
            SqlCommand myCommand = new SqlCommand(szSql, cn);
            cn.Open();
            try
            {
                return myCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                cn.Close(); //出错时没有 DataReader 替调用者关闭连接
                throw;
            }
        }

        /// <summary>
        /// 执行存储过程,返回执行的记录数
        /// </summary>
        /// <param name="szProcName">存储过程名称</param>
        /// <param name="objParms">存储过程参数</param>
        /// <returns>记录数</returns>
        public static int ExeProcNonQuery(string szProcName, object[] objParms)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = szProcName;
                myCommand.Connection = cn;
                myCommand.CommandType = CommandType.StoredProcedure;
                // Allows up to 600 seconds, while ExeProcScalar keeps the provider default.
                myCommand.CommandTimeout = 600;
                cn.Open();
                // Needs the open connection, because it asks the server for the procedure's
                // parameter list. SqlClient lists @RETURN_VALUE first, so objParms[0] lines up
                // with the return value and objParms[1] with the first declared parameter. Unlike
                // the table and XML methods, this one runs derivation even when objParms is null.
                SqlCommandBuilder.DeriveParameters(myCommand);

                int i = 0;
                // Assignment stops at whichever list is shorter. For example, with three derived
                // parameters and a two-element array, indices 0 and 1 are set and index 2 is left
                // as derived. Extra array entries are ignored.
                for (; objParms != null && i < myCommand.Parameters.Count && i < objParms.Length; i++)
                {
                    myCommand.Parameters[i].Value = objParms[i];
                }
                int RetNum = myCommand.ExecuteNonQuery();

                // Values are copied back only after execution has finished, when the server has
                // sent output and return values. The same shorter-list bound applies.
                for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
                {
                    if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                        || myCommand.Parameters[m].Direction == ParameterDirection.Output
                        || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                    {
                        // Writes into the caller's own array, which therefore also acts as the
                        // output channel. Input-only slots keep what the caller passed.
                        objParms[m] = myCommand.Parameters[m].Value;
                    }
                }
                return RetNum;
            }
        }

        /// <summary>
        /// 执行查询存储过程,返回记录首行首列,没有记录返回null
        /// </summary>
        /// <param name="szProcName">存储过程名称</param>
        /// <param name="objParms">存储过程参数</param>
        /// <returns>首行首列记录</returns>
        public static object ExeProcScalar(string szProcName, object[] objParms)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = szProcName;
                myCommand.Connection = cn;
                myCommand.CommandType = CommandType.StoredProcedure;
                // No CommandTimeout is set here, so the provider default applies.
                cn.Open();
                SqlCommandBuilder.DeriveParameters(myCommand);

                int i = 0;
                for (; objParms != null && i < myCommand.Parameters.Count && i < objParms.Length; i++)
                {
                    myCommand.Parameters[i].Value = objParms[i];
                }
                // Gives null when the procedure returns no rows. Output values are read below once
                // the scalar call has completed.
                object oReturn = myCommand.ExecuteScalar();

                for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
                {
                    if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                        || myCommand.Parameters[m].Direction == ParameterDirection.Output
                        || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                    {
                        objParms[m] = myCommand.Parameters[m].Value;
                    }
                }
                return oReturn;
            }
        }

        /// <summary>
        /// 执行查询存储过程,返回DataTable
        /// </summary>
        /// <param name="szProcName">存储过程名称</param>
        /// <param name="objParms">存储过程参数</param>
        /// <returns>DataTable</returns>
        public static DataTable ExeProcDataTable(string szProcName, object[] objParms)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = szProcName;
                myCommand.Connection = cn;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandTimeout = 600;
                cn.Open();
                // With a null array nothing is derived, so the procedure runs with no parameters
                // and the copy-back loop does nothing.
                if (objParms != null)
                {
                    SqlCommandBuilder.DeriveParameters(myCommand);
                    for (int i = 0; i < myCommand.Parameters.Count && i < objParms.Length; i++)
                    {
                        myCommand.Parameters[i].Value = objParms[i];
                    }

                }
                SqlDataAdapter mySqlDataAdapter = new SqlDataAdapter(myCommand);
                DataTable myDataTable = new DataTable();
                // Fill reads the whole result set before the copy-back loop runs.
                mySqlDataAdapter.Fill(myDataTable);

                for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
                {
                    if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                        || myCommand.Parameters[m].Direction == ParameterDirection.Output
                        || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                    {
                        objParms[m] = myCommand.Parameters[m].Value;
                    }
                }

                return myDataTable;
            }
        }

        /// <summary>
        /// 执行查询存储过程,返回SqlDataReader
        /// </summary>
        /// <param name="szProcName">存储过程名称</param>
        /// <param name="objParms">存储过程参数</param>
        /// <returns>SqlDataReader</returns>
        public static SqlDataReader ExeProcDataReader(string szProcName, object[] objParms)
        {
            CheckExpire();
            // The caller owns this connection through the returned reader, as in
            // ExecuteDataReader.
            SqlConnection cn = new SqlConnection(CONN_STRING);
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = szProcName;
            myCommand.Connection = cn;
            myCommand.CommandType = CommandType.StoredProcedure;
            cn.Open();

            SqlDataReader myReader;
            try
            {
                if (objParms != null)
                {
                    // Derivation and value assignment sit inside the try, so a failure here also
                    // closes the connection before rethrowing.
                    SqlCommandBuilder.DeriveParameters(myCommand);
                    for (int i = 0; i < myCommand.Parameters.Count && i < objParms.Length; i++)
                    {
                        myCommand.Parameters[i].Value = objParms[i];
                    }
                }
                myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                cn.Close(); //出错时没有 DataReader 替调用者关闭连接
                throw;
            }

            for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
            {
                if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                    || myCommand.Parameters[m].Direction == ParameterDirection.Output
                    || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                {
                    objParms[m] = myCommand.Parameters[m].Value;
                }
            }

            return myReader;
        }

        /// <summary>
        /// Runs a procedure that returns XML and hands back a reader over an in-memory copy of it.
        /// The connection is therefore already closed when the caller reads, and output slots are
        /// copied back before returning.
        /// </summary>
        public static XmlReader ExeProcXmlReader(string szProcName, object[] objParms)
        {
            CheckExpire();
            SqlConnection cn = new SqlConnection(CONN_STRING);
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = szProcName;
            myCommand.Connection = cn;
            myCommand.CommandType = CommandType.StoredProcedure;
            cn.Open();

            if (objParms != null)
            {
                SqlCommandBuilder.DeriveParameters(myCommand);
                for (int i = 0; i < myCommand.Parameters.Count && i < objParms.Length; i++)
                {
                    myCommand.Parameters[i].Value = objParms[i];
                }
            }
            //读入内存后关闭读取器与连接：连接得以释放，输出参数也要到这时才有值
            XmlReader sqlXmlReader = myCommand.ExecuteXmlReader();
            StringWriter writer = new StringWriter();
            // Fragment conformance lets the copy hold several top-level elements, or plain text,
            // without a single root.
            XmlWriter xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment });
            xmlWriter.WriteNode(sqlXmlReader, true);
            xmlWriter.Close();
            sqlXmlReader.Close();
            cn.Close();
            // The returned reader reads from the buffered string, so nothing ties it to the
            // database connection.
            XmlReader myXmlReader = XmlReader.Create(new StringReader(writer.ToString()), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
            {
                if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                    || myCommand.Parameters[m].Direction == ParameterDirection.Output
                    || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                {
                    objParms[m] = myCommand.Parameters[m].Value;
                }
            }
            return myXmlReader;
        }

        /// <summary>
        /// Turns every row of the procedure's result into a Record element, writing each column as
        /// an attribute named after the column, all under one Welsara root. It returns the parsed
        /// document.
        /// </summary>
        public static XmlDataDocument ExeProcXmlDataDocument(string szProcName, object[] objParms)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = szProcName;
                myCommand.Connection = cn;
                myCommand.CommandType = CommandType.StoredProcedure;
                cn.Open();
                if (objParms != null)
                {
                    SqlCommandBuilder.DeriveParameters(myCommand);
                    for (int i = 0; i < myCommand.Parameters.Count && i < objParms.Length; i++)
                    {
                        myCommand.Parameters[i].Value = objParms[i];
                    }
                }
                XmlDataDocument doc = new XmlDataDocument();
                // CloseConnection makes myReader.Close below also close the connection; the using
                // block then disposes it.
                SqlDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                XmlTextWriter mywriter = new XmlTextWriter(writer);
                // Writes the XML declaration with standalone="yes".
                mywriter.WriteStartDocument(true);
                mywriter.WriteStartElement("Welsara");
                while (myReader.Read())
                {
                    mywriter.WriteStartElement("Record");
                    for (int i = 0; i < myReader.FieldCount; i++)
                    {
                        // Each value goes through ToString, so SQL NULL becomes an empty
                        // attribute, and numbers and dates use the current culture's formatting.
                        mywriter.WriteAttributeString(myReader.GetName(i), myReader[i].ToString());
                    }
                    mywriter.WriteEndElement();
                }
                // The reader is closed before the copy-back loop, so the output values are
                // available by then.
                myReader.Close();
                mywriter.WriteEndElement();
                mywriter.WriteEndDocument();
                // Parsing the built text is where malformed output, such as two columns with the
                // same name, would throw.
                doc.LoadXml(writer.ToString());
                writer.Close();
                for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
                {
                    if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                        || myCommand.Parameters[m].Direction == ParameterDirection.Output
                        || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                    {
                        objParms[m] = myCommand.Parameters[m].Value;
                    }
                }
                return doc;
            }
        }

        /// <summary>
        /// Same shape as ExeProcXmlDataDocument, except that a column named Content becomes a CDATA
        /// child of its Record instead of an attribute. This keeps markup or line breaks in that
        /// column readable as text.
        /// </summary>
        public static XmlDataDocument ExeProcXmlDataDocumentCDATA(string szProcName, object[] objParms)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = szProcName;
                myCommand.Connection = cn;
                myCommand.CommandType = CommandType.StoredProcedure;
                cn.Open();
                if (objParms != null)
                {
                    SqlCommandBuilder.DeriveParameters(myCommand);
                    for (int i = 0; i < myCommand.Parameters.Count && i < objParms.Length; i++)
                    {
                        myCommand.Parameters[i].Value = objParms[i];
                    }
                }
                XmlDataDocument doc = new XmlDataDocument();
                SqlDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                XmlTextWriter mywriter = new XmlTextWriter(writer);
                mywriter.WriteStartDocument(true);
                mywriter.WriteStartElement("Welsara");
                while (myReader.Read())
                {

                    mywriter.WriteStartElement("Record");
                    string content = null;
                    for (int i = 0; i < myReader.FieldCount; i++)
                    {
                        // The match is exact and case-sensitive, so a column named content is
                        // still written as an attribute.
                        if (myReader.GetName(i) == "Content")
                        {
                            // A NULL Content gives an empty string rather than null, so an empty
                            // CDATA section is still written for that row.
                            content = myReader[i].ToString();
                        }
                        else
                        {
                            mywriter.WriteAttributeString(myReader.GetName(i), myReader[i].ToString());
                        }
                    }
                    //CDATA 写在全部属性之后，Content 列不必是最后一列
                    if (content != null) mywriter.WriteCData(content);
                    mywriter.WriteEndElement();
                }
                myReader.Close();
                mywriter.WriteEndElement();
                mywriter.WriteEndDocument();
                doc.LoadXml(writer.ToString());
                writer.Close();
                for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
                {
                    if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                        || myCommand.Parameters[m].Direction == ParameterDirection.Output
                        || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                    {
                        objParms[m] = myCommand.Parameters[m].Value;
                    }
                }
                return doc;
            }
        }

        /// <summary>
        /// 执行查询存储过程,返回XmlDocument
        /// </summary>
        /// <param name="szProcName">存储过程名称</param>
        /// <param name="szNodeName">Xml节点名称</param>
        /// <param name="objParms">存储过程参数</param>
        /// <returns>XmlDocument</returns>
        public static XmlDocument ExeProcXmlDocument(string szProcName, string szNodeName, object[] objParms)
        {
            CheckExpire();
            using (SqlConnection cn = new SqlConnection(CONN_STRING))
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = szProcName;
                myCommand.Connection = cn;
                myCommand.CommandType = CommandType.StoredProcedure;
                cn.Open();
                if (objParms != null)
                {
                    SqlCommandBuilder.DeriveParameters(myCommand);
                    for (int i = 0; i < myCommand.Parameters.Count && i < objParms.Length; i++)
                    {
                        myCommand.Parameters[i].Value = objParms[i];
                    }
                }

                XmlDocument doc = new XmlDocument();
                SqlDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                XmlTextWriter mywriter = new XmlTextWriter(writer);
                mywriter.WriteStartDocument(true);
                mywriter.WriteStartElement("Welsara");
                while (myReader.Read())
                {

                    // Each row's element is named by the caller, so szNodeName must be a valid XML
                    // name.
                    mywriter.WriteStartElement(szNodeName);
                    for (int i = 0; i < myReader.FieldCount; i++)
                    {
                        // Only DateTime columns get fixed formatting; other types use their
                        // ToString like the methods above.
                        if (myReader.GetFieldType(i).ToString() == "System.DateTime")
                        {
                            try 
                            {
                                // Gives culture-independent text; for example, a value of 5 March
                                // 2024 at 14:07:09 becomes "2024-03-05 14:07:09".
                                mywriter.WriteAttributeString(myReader.GetName(i), ((DateTime)(myReader[i])).ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            catch
                            {
                                // Reached when the cast fails, as it does for a NULL date whose
                                // value is DBNull. The attribute is then written with DBNull's
                                // empty string.
                                mywriter.WriteAttributeString(myReader.GetName(i), myReader[i].ToString());
                            }
                        }
                        else
                        {
                            mywriter.WriteAttributeString(myReader.GetName(i), myReader[i].ToString());
                        }
                    }
                    mywriter.WriteEndElement();
                }
                myReader.Close();
                mywriter.WriteEndElement();
                mywriter.WriteEndDocument();
                doc.LoadXml(writer.ToString());
                writer.Close();
                for (int m = 0; objParms != null && m < myCommand.Parameters.Count && m < objParms.Length; m++)
                {
                    if (myCommand.Parameters[m].Direction == ParameterDirection.InputOutput
                        || myCommand.Parameters[m].Direction == ParameterDirection.Output
                        || myCommand.Parameters[m].Direction == ParameterDirection.ReturnValue)
                    {
                        objParms[m] = myCommand.Parameters[m].Value;
                    }
                }

                return doc;
            }
        }
        /// <summary>
        /// Convenience overload that names each row element Record, matching the element name used
        /// by the XmlDataDocument methods.
        /// </summary>
        public static XmlDocument ExeProcXmlDocument(string szProcName, object[] objParms)
        {
            return ExeProcXmlDocument(szProcName, "Record", objParms);
        }
    }
}
