/*
 * Wraps SQL Server access for a web application in static helpers that run ad-hoc SQL or stored
 * procedures and return row counts, scalars, DataTables, readers or XML. A single static
 * connection string is built once, from explicit arguments, AppSettings or a ..\web.config file
 * read directly. Every query helper first calls CheckExpire, directly or through an overload;
 * CheckExpire compares a fixed cutoff with the clock and otherwise builds that string lazily.
 * Stored-procedure helpers derive the parameter list from the server, fill it by position from the
 * caller's object array, and copy output and return values back into the same array. Each call
 * creates its own connection, and the reader-returning helpers hand ownership of it to the reader.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Text;
using System.IO;

namespace System.Database
{
	/// <summary>
	/// All members are static, so the constructor yields an instance with no state, and the
	/// connection string is shared by every caller in the process.
	/// </summary>
	public class Database
	{
		public Database()
		{
		}

		//数据库地址、密码、库名、用户名。
		static protected string CONN_STRING_2="Server={0};Max Pool Size=25;initial catalog={2};password={1};persist security info=True;user id={3};packet size=4096";

		//试用到期日期年月日。
		static DateTime dt = new DateTime(3000,12,31);

		//连接信息串。
		static protected string CONN_STRING = null;

		//检查是否在超过截至日期。
		private static bool CheckExpire()
		{
			// When the cutoff in dt is earlier than the current time, a fixed notice is written to
			// the current HttpContext response and the response is ended. This path therefore
			// relies on running inside an ASP.NET request.
			if(dt < System.DateTime.Now)
			{
				System.Web.HttpContext current=System.Web.HttpContext.Current;
				current.Response.Write("对不起！<br/>您的试用期已结束，请与鼎创技术人员联系！");
				current.Response.End();
				return false;
			}
			else
			{
				// Initialization runs on every query, but Init_2 returns at once when CONN_STRING
				// is already set, so configuration is read only on the first call.
				Init_2();
			}
			return true;
		}

		//供外部直接调用的一个初始化用接口函数，因为有截止日期验证，所以内部不能直接调用这个初始化函数。
		public static bool Init()
		{			
			// Because Init_2 does nothing after the first success, calling Init after a query or
			// after the four-argument overload does not reload configuration.
			Init_2();	
			return true;
		}

		//又一个初始化函数，用来初始化数据库地址等配置信息，突破从web.config中读取配置信息。
		public static bool Init(string szServer,string szDatabase,string szUserID,string szPassword)
		{
			// Explicit values take effect only while CONN_STRING is still null. An empty server
			// sends Init_2 to the web.config fallback, which overwrites any of the four values it
			// finds there.
			return Init_2(szServer,szDatabase,szUserID,szPassword);
		}

		//初始化数据连接串，在传入的数据库配置信息为空的情况下，会从web.config中读取。
		static private bool Init_2()
		{
			
			if(CONN_STRING == null)
			{
				string szServer,szDatabase,szUserID,szPassword;
				// AppSettings gives null for a missing key, which the four-argument overload
				// treats the same as an empty server or user.
				szServer = System.Configuration.ConfigurationManager.AppSettings["Server"];
				szDatabase = System.Configuration.ConfigurationManager.AppSettings["Database"];
				szUserID = System.Configuration.ConfigurationManager.AppSettings["UserID"];
				szPassword = System.Configuration.ConfigurationManager.AppSettings["Password"];
				return Init_2(szServer,szDatabase,szUserID,szPassword);

			}
			return true;
		}

		//初始化数据连接串。
		static private bool Init_2(string szServer,string szDatabase,string szUserID,string szPassword)
		{
			if(CONN_STRING == null)
			{
				string s;
				if(szServer == null || szServer.Length == 0)
				{
					// Reached when no server was supplied. The relative path ..\web.config is
					// parsed as plain XML with XmlResolver cleared, so no external resources are
					// fetched, and configuration/appSettings is scanned by hand.
					System.Xml.XmlDocument doc=new System.Xml.XmlDocument();
					doc.XmlResolver = null;
					doc.Load("..\\web.config");
					System.Xml.XmlElement x = doc["configuration"]["appSettings"];
					for(int i=0;i<x.ChildNodes.Count;i++)
					{
						System.Xml.XmlNode a=x.ChildNodes[i];
						// Only add elements count, and element names and keys are lower-cased
						// before comparing, so Server, SERVER and server all match. A later add
						// with the same key overwrites an earlier one, and unknown keys are
						// ignored.
						if(a.LocalName.ToLower()=="add")
						{
							s=a.Attributes["key"].Value.ToLower();
							switch(s)
							{
								case "server":
									szServer = a.Attributes["value"].Value;
									break;
								case "database":
									szDatabase = a.Attributes["value"].Value;
									break;
								case "password":
									szPassword = a.Attributes["value"].Value;
									break;
								case "userid":
									szUserID = a.Attributes["value"].Value;
									break;
							}
						}
					}
				}
				// Only a missing user id gets a default (sa); a missing server, database or
				// password goes into the string as an empty value.
				if(szUserID == null || szUserID.Length == 0)
				{
					szUserID = "sa";
				}
				// Argument order follows the placeholders in CONN_STRING_2: {0} server, {1}
				// password, {2} database, {3} user. For server db1, database shop, empty user and
				// password pw, the result starts Server=db1 and contains initial
				// catalog=shop;password=pw and user id=sa.
				CONN_STRING = string.Format(CONN_STRING_2,szServer,szPassword,szDatabase,szUserID);
			}
			return true;
		}

		/// <summary>
		/// Leaves CONN_STRING untouched, so the string built by the first initialization stays in
		/// force for the life of the process.
		/// </summary>
		static public bool UnInit()
		{
			return true;
		}

		//执行非查询数据库访问函数，执行SQL语句。
		static public int ExecuteNonQuery(string szSql)
		{
			CheckExpire();
			// A connection is created per call and disposed by using, which returns it to the pool
			// (Max Pool Size=25) even when the command throws.
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand(szSql,CONN);
				CONN.Open();
				return COM.ExecuteNonQuery();
			}
		}


		//执行单个值查询，执行SQL语句。
		static public object ExecuteScalar(string szSql)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand(szSql,CONN);
				CONN.Open();
				// Yields the first column of the first row, or null when the query returns no
				// rows.
				return COM.ExecuteScalar();
			}
		}

		//执行普通查询，返回一个DataTable类型数据表。
		static public System.Data.DataTable ExecuteDataTable(string szSql)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlDataAdapter  ADP;
				ADP = new SqlDataAdapter(szSql,CONN);
				DataTable _data = new DataTable();
				// Fill opens the closed connection itself and closes it again, so no explicit Open
				// is needed; all rows are buffered in the returned table.
				ADP.Fill(_data);
				return _data;
			}
		}

		//执行普通查询，返回一个SqlDataReader。
		//上述的方法基本上都可以完成查询功能了，可为什么这里还有一个ExecuteDataReader呢？
		//因为在取查询结果的时候，上述的方法有一个严重的缺陷：
		//那就是在上述返回数据表的方法中，必须先将查询的记录全部装载到内存中。
		//如果遇到那种需要处理较多数据的查询，则将会占用相当大的内存空间，内存吃紧的时候，还会造成服务器死机！
		//所以要对此类情况作单独处理，用这种方法来实现对查询结果的逐条处理。
		//注：这种方法一旦使用是有前提的： SqlConnection对象不能关闭。故使用此方法时外部要将DataReader的CommandBehavior设置成
		//CloseConnection。这样在DataReader关闭时，可以自动关闭Connection以释放连接资源。所以在外部使用此方法时要注意在做完操作后要对
		//SqlDataReader对象进行关闭，否则你的其他任何数据库访问将导致不可预料的结果！
		static public SqlDataReader ExecuteDataReader(string szSql)
		{
			CheckExpire();
			// Not wrapped in using, because CommandBehavior.CloseConnection passes ownership to
			// the returned reader; the connection stays open until the caller closes that reader.
			SqlConnection CONN = new SqlConnection(CONN_STRING);
			SqlCommand COM=new SqlCommand(szSql,CONN);
			CONN.Open();
			try
			{
				return COM.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				CONN.Close();	//出错时没有 DataReader 替调用者关闭连接
				throw;
			}
		}

		//执行一个存储过程的更改操作，返回影响的行数。参照此类中其他方法就可以很容易的理解此方法。
		static public int ExeProcNonQuery(string szProcName,object[] objParms)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand();
				COM.CommandText=szProcName;
				COM.Connection=CONN;
				COM.CommandType = System.Data.CommandType.StoredProcedure; 
				// Stored-procedure helpers allow 600 seconds instead of the default command
				// timeout.
				COM.CommandTimeout=600;
				CONN.Open();
				// DeriveParameters asks the server for the procedure's parameter list, which is
				// why the connection is opened first. For SQL Server that list starts with the
				// return value, so objParms[0] lines up with it and the caller's inputs begin at
				// index 1.
				SqlCommandBuilder.DeriveParameters(COM);
				// Values are assigned by position up to the shorter of the two lists. Extra array
				// entries are ignored, derived parameters past the end of the array get no value,
				// and a null array skips the loop.
				for(int i=0;objParms != null && i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					COM.Parameters[i].Value = objParms[i];
				}
				int iRes = COM.ExecuteNonQuery();
				// After execution, output, input-output and return-value parameters are written
				// back into the caller's array in place. For a procedure taking @a and output @b,
				// passing {null, 5, null} leaves {return code, 5, value of @b}.
				for(int i=0;objParms != null && i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					if(
						COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
					{
						objParms[i] = COM.Parameters[i].Value;
					}
				}
				return iRes;
			}
		}

		//执行一个存储过程查询，返回首行首例结果。参照此类中其他方法就可以很容易的理解此方法。
		static public object ExeProcScalar(string szProcName,object[] objParms)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand();
				COM.CommandText=szProcName;
				COM.Connection=CONN;
				COM.CommandType = System.Data.CommandType.StoredProcedure; 
				COM.CommandTimeout=600;
				CONN.Open();
				SqlCommandBuilder.DeriveParameters(COM);
				for(int i=0;objParms != null && i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					COM.Parameters[i].Value = objParms[i];
				}
				// Parameter handling matches ExeProcNonQuery; only this call differs, yielding the
				// first column of the first row.
				object oRes = COM.ExecuteScalar();
				for(int i=0;objParms != null && i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					if(
						COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
					{
						objParms[i] = COM.Parameters[i].Value;
					}
				}
				return oRes;
			}
		}
	
		//执行一个存储过程查询，返回一个DataTable数据表。参照此类中其他方法就可以很容易的理解此方法。
		static public System.Data.DataTable ExeProcDataTable(string szProcName,object[] objParms)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand();
				COM.CommandText=szProcName;
				COM.Connection=CONN;
				COM.CommandType = System.Data.CommandType.StoredProcedure; 
				// This helper allows 1200 seconds, twice the timeout of the other procedure
				// helpers.
				COM.CommandTimeout=1200;
				CONN.Open();
				// Unlike ExeProcNonQuery, parameters are derived only when an array is given; with
				// null the procedure runs with no parameters.
				if(objParms != null)
				{
					SqlCommandBuilder.DeriveParameters(COM);
					for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
					{
						COM.Parameters[i].Value = objParms[i];
					}
				}
				// The adapter reuses the command's already-open connection and leaves it open
				// after Fill; the using block closes it.
				SqlDataAdapter  ADP  =  new SqlDataAdapter(COM);
				DataTable _data = new DataTable();
				ADP.Fill(_data);
				// Output values are copied back only after Fill has read the whole result set.
				for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					if(
						COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
					{
						objParms[i] = COM.Parameters[i].Value;
					}
				}
				return _data;
			}
		}
		
		//执行一个存储过程查询，返回一个SqlDataReader对象。参照此类中其他方法和ExecuteDataReader方法就可以很容易的理解此方法。
		static public SqlDataReader ExeProcDataReader(string szProcName,object[] objParms)
		{
			CheckExpire();
			// As in ExecuteDataReader, the connection belongs to the returned reader and closes
			// when the caller closes it. It is closed here instead if deriving parameters or
			// executing throws.
			SqlConnection CONN = new SqlConnection(CONN_STRING);
			SqlCommand COM=new SqlCommand();
			COM.CommandText=szProcName;
			COM.Connection=CONN;
			COM.CommandType = System.Data.CommandType.StoredProcedure; 
			COM.CommandTimeout=600;
			CONN.Open();
			SqlDataReader _data;
			try
			{
				if(objParms != null)
				{
					SqlCommandBuilder.DeriveParameters(COM);
					for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
					{
						COM.Parameters[i].Value = objParms[i];
					}
				}
				_data = COM.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				CONN.Close();	//出错时没有 DataReader 替调用者关闭连接
				throw;
			}
			for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
			{
				if(
					COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
					|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
					|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
				{
					objParms[i] = COM.Parameters[i].Value;
				}
			}
			return _data;
		}

		//执行一个存储过程查询，返回一个XmlReader对象
		static public System.Xml.XmlReader ExeProcXmlReader(string szProcName,object[] objParms)
		{
			CheckExpire();
			SqlConnection CONN = new SqlConnection(CONN_STRING);
			SqlCommand COM=new SqlCommand();
			COM.CommandText=szProcName;
			COM.Connection=CONN;
			COM.CommandType = System.Data.CommandType.StoredProcedure; 
			COM.CommandTimeout=600;
			CONN.Open();
			if(objParms != null)
			{
				SqlCommandBuilder.DeriveParameters(COM);
				for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					COM.Parameters[i].Value = objParms[i];
				}
			}
			//读入内存后关闭读取器与连接：连接得以释放，输出参数也要到这时才有值
			XmlReader _sql = COM.ExecuteXmlReader();
			// The server's XML stream is copied into a string so the connection can be closed
			// before returning. Fragment conformance is used because the result may hold several
			// top-level elements.
			StringWriter _sw = new StringWriter();
			XmlWriter _xw = XmlWriter.Create(_sw, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment });
			_xw.WriteNode(_sql, true);
			_xw.Close();
			_sql.Close();
			CONN.Close();
			// The returned reader reads only from the in-memory string and holds no database
			// resources, so the caller need not close it to free the connection.
			XmlReader _data = XmlReader.Create(new StringReader(_sw.ToString()), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
			for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
			{
				if(
					COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
					|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
					|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
				{
					objParms[i] = COM.Parameters[i].Value;
				}
			}
			return _data;
		}

		//执行SQL语句或存储过程查询，返回一个XmlDataDocument对象。 
		//注意存储过程中的列名将作为Xml文档Record节点的属性名。
		//实现类似如下：
		////比如：有如下数据表：
		//  名      | 性别 |    年龄  |  身高
		//  -------------------------------
		//  东方   |   男   |    34     |   175
		// 
		// 查询结果将是： <Record     名 = "东方"      性别 = "男"      年龄 = "34"     身高 = "175">  </Record>
		static public System.Xml.XmlDataDocument ExeProcXmlDataDocument(string szProcName,object[] objParms)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand();
				COM.CommandText=szProcName;
				COM.Connection=CONN;
				COM.CommandType = System.Data.CommandType.StoredProcedure; 
				COM.CommandTimeout=600;
				CONN.Open();
				if(objParms != null)
				{
					SqlCommandBuilder.DeriveParameters(COM);
					for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
					{
						COM.Parameters[i].Value = objParms[i];
					}
				}
				// Builds text of the form Welsara root containing one Record element per row, then
				// loads it into the document; with no rows the root is empty.
				System.Xml.XmlDataDocument _xml = new XmlDataDocument();
				SqlDataReader  _data = COM.ExecuteReader(CommandBehavior.CloseConnection);
				StringBuilder _sb = new StringBuilder();
				StringWriter _sw = new StringWriter(_sb);
				XmlTextWriter _xtw = new XmlTextWriter(_sw);
				// WriteStartDocument(true) emits an XML declaration marked standalone="yes".
				_xtw.WriteStartDocument(true);
				_xtw.WriteStartElement("Welsara");
				while(_data.Read())
				{
					_xtw.WriteStartElement("Record");
					for(int i = 0;i<_data.FieldCount ;i++)
					{
						// Each column becomes an attribute named after the column. Values go
						// through ToString, so NULL becomes an empty string, and numbers and dates
						// follow the current culture's formatting.
						_xtw.WriteAttributeString(_data.GetName(i),_data[i].ToString());
					}
					_xtw.WriteEndElement();
				}
				// Closing the reader also closes the connection (CommandBehavior.CloseConnection)
				// and makes output parameter values available to the copy-back below.
				_data.Close();
				_xtw.WriteEndElement();
				_xtw.WriteEndDocument();
				_xml.LoadXml(_sw.ToString());
				_sw.Close();
				for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					if(
						COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
					{
						objParms[i] = COM.Parameters[i].Value;
					}
				}
				
				return _xml;
			}
		}

		//执行SQL语句或存储过程查询，返回一个XmlDataDocument对象。 
		//实现类似如下：
		////比如：有如下数据表：
		//  名      | 性别 |    年龄  |  身高       | Content
		//  -------------------------------
		//  东方   |   男   |    34     |   175    | ddddddddddddddddddddddd
		// 
		// 查询结果将是： <Record     名 = "东方"      性别 = "男"      年龄 = "34"     身高 = "175">
		//                           <![CDATA[
		//                                           ddddddddddddddddddddddd
		//                                     ]]>
		//                </Record>
		static public System.Xml.XmlDataDocument ExeProcXmlDataDocumentCDATA(string szProcName,object[] objParms)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand();
				COM.CommandText=szProcName;
				COM.Connection=CONN;
				COM.CommandType = System.Data.CommandType.StoredProcedure; 
				COM.CommandTimeout=600;
				CONN.Open();
				if(objParms != null)
				{
					SqlCommandBuilder.DeriveParameters(COM);
					for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
					{
						COM.Parameters[i].Value = objParms[i];
					}
				}
				System.Xml.XmlDataDocument _xml = new XmlDataDocument();
				SqlDataReader  _data = COM.ExecuteReader(CommandBehavior.CloseConnection);
				StringBuilder _sb = new StringBuilder();
				StringWriter _sw = new StringWriter(_sb);
				XmlTextWriter _xtw = new XmlTextWriter(_sw);
				_xtw.WriteStartDocument(true);
				_xtw.WriteStartElement("Welsara");
				while(_data.Read())
				{
					_xtw.WriteStartElement("Record");
					string _content = null;
					for(int i = 0;i<_data.FieldCount ;i++)
					{
						// The column name is matched exactly and case-sensitively. A NULL Content
						// still becomes an empty string, so an empty CDATA section is written
						// rather than none. For columns Name=x and Content=abc, the row becomes a
						// Record with attribute Name="x" holding CDATA abc.
						if(_data.GetName(i) == "Content")
						{
							_content = _data[i].ToString();
						}
						else
							_xtw.WriteAttributeString(_data.GetName(i),_data[i].ToString());
					}
					//CDATA 写在全部属性之后，Content 列不必是最后一列
					if(_content != null) _xtw.WriteCData(_content);
					_xtw.WriteEndElement();
				}
				_data.Close();
				_xtw.WriteEndElement();
				_xtw.WriteEndDocument();
				_xml.LoadXml(_sw.ToString());
				_sw.Close();
				for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					if(
						COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
					{
						objParms[i] = COM.Parameters[i].Value;
					}
				}
				return _xml;
			}
		}

		//执行SQL语句或存储过程查询，返回一个XmlDocument对象。 
		static public System.Xml.XmlDocument ExeProcXmlDocument(string szProcName,string szNodeName,object[] objParms)
		{
			CheckExpire();
			using(SqlConnection CONN = new SqlConnection(CONN_STRING))
			{
				SqlCommand COM=new SqlCommand();
				COM.CommandText=szProcName;
				COM.Connection=CONN;
				COM.CommandType = System.Data.CommandType.StoredProcedure; 
				COM.CommandTimeout=600;
				CONN.Open();
				if(objParms != null)
				{
					SqlCommandBuilder.DeriveParameters(COM);
					for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
					{
						COM.Parameters[i].Value = objParms[i];
					}
				}
				System.Xml.XmlDocument _xml = new XmlDocument();
				SqlDataReader  _data = COM.ExecuteReader(CommandBehavior.CloseConnection);
				StringBuilder _sb = new StringBuilder();
				StringWriter _sw = new StringWriter(_sb);
				XmlTextWriter _xtw = new XmlTextWriter(_sw);
				_xtw.WriteStartDocument(true);
				_xtw.WriteStartElement("Welsara");
				while(_data.Read())
				{
					// Each row element takes the caller-supplied name instead of Record.
					_xtw.WriteStartElement(szNodeName);
					for(int i = 0;i<_data.FieldCount ;i++)
					{
						// DateTime columns are written as yyyy-MM-dd HH:mm:ss, 24-hour with
						// seconds. A NULL in such a column fails the cast, and the catch writes
						// its ToString value, an empty string, instead.
						if(_data.GetFieldType(i).ToString() == "System.DateTime")
						{
							try {
							_xtw.WriteAttributeString(_data.GetName(i),((DateTime)_data[i]).ToString("yyyy-MM-dd HH:mm:ss"));
							}
							catch
							{
								_xtw.WriteAttributeString(_data.GetName(i),_data[i].ToString());
							}
						}
						else
							_xtw.WriteAttributeString(_data.GetName(i),_data[i].ToString());
					}
					_xtw.WriteEndElement();
				}
				_data.Close();
				_xtw.WriteEndElement();
				_xtw.WriteEndDocument();
				_xml.LoadXml(_sw.ToString());
				_sw.Close();
				for(int i=0;i<COM.Parameters.Count && i<objParms.Length;i++)
				{
					if(
						COM.Parameters[i].Direction == System.Data.ParameterDirection.InputOutput
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.Output
						|| COM.Parameters[i].Direction == System.Data.ParameterDirection.ReturnValue)
					{
						objParms[i] = COM.Parameters[i].Value;
					}
				}
				
				return _xml;
			}
		}
		/// <summary>
		/// Names row elements Record, giving the same attribute layout as ExeProcXmlDataDocument
		/// but as a plain XmlDocument with the DateTime formatting above.
		/// </summary>
		static public System.Xml.XmlDocument ExeProcXmlDocument(string szProcName,object[] objParms)
		{
			return ExeProcXmlDocument(szProcName,"Record",objParms);
		}
	}
}
