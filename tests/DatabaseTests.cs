/*
 * Runs the Database and Database2 helpers against a SQL server. The static constructor initialises
 * Database and creates the item table and every procedure the tests call. Procedure helpers take
 * an object array whose slot 0 receives the return value and whose later slots line up with the
 * declared parameters; output values are written back into those slots. The XML helpers are
 * checked for their row, attribute and CDATA shapes, and both classes must copy outputs back from
 * their XML reader. Database2 is never given Init here and keeps its own connection apart from
 * Database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Database;
using System.Database2;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Host and port are in SqlClient's comma form, and ServiceTests reuses this value to reach
        /// the school database.
        /// </summary>
        public const string Server = "127.0.0.1,14330";

        static DatabaseTests()
        {
            // A static constructor runs once, before any DatabaseTests member is used, so every
            // test sees the same tables and procedures; the connection settings stay in Database's
            // static state.
            Database.Init(Server, "unittest", "sa", "x");
            Database.ExecuteNonQuery("create table if not exists item(id int, name nvarchar(50), Content ntext, made datetime)");
            // Returns @id * 10 and sets @count to the table's row total, so the array { null, 7,
            // "seven", 0 } comes back with 70 in slot 0.
            Database.ExecuteNonQuery(@"create procedure p_item_add @id int, @name nvarchar(50), @count int output as
                insert into item(id, name, Content, made) values (@id, @name, 'c' || @id, '2024-05-06 07:08:09');
                set @count = (select count(*) from item);
                return @id * 10");
            Database.ExecuteNonQuery("create procedure p_item_get @id int as select id, name, made from item where id = @id");
            Database.ExecuteNonQuery("create procedure p_item_content @id int as select name, Content from item where id = @id");
            Database.ExecuteNonQuery("create procedure p_item_xml @id int as select '<item id=\"' || id || '\">' || name || '</item>' from item where id = @id");
            // Both procedures are created through each class because Database cannot see objects
            // made through Database2 (see Database2UsesItsOwnSettings).
            foreach (Func<string, int> run in new Func<string, int>[] { Database.ExecuteNonQuery, Database2.ExecuteNonQuery })
            {
                // p_xml_out sets output 5, selects one element and returns 6, so the XML reader
                // helpers are also checked for the return value and the output parameter.
                run("create procedure p_xml_out @v nvarchar(20), @n int output as set @n = 5; select '<v>' || @v || '</v>'; return 6");
                // Content is selected before name to show that the CDATA helper does not depend on
                // column order.
                run("create procedure p_content_first @v nvarchar(20) as select @v as Content, 'n' as name");
            }
        }

        [Fact]
        public void SqlText()
        {
            // Removes rows from earlier runs so that the counts below are exact.
            Database.ExecuteNonQuery("delete from item where id > 100");
            // The result is the affected row count, so one statement inserting two rows gives 2.
            Assert.Equal(2, Database.ExecuteNonQuery("insert into item(id, name) values (101, 'a'), (102, 'b')"));
            Assert.Equal(2, Convert.ToInt32(Database.ExecuteScalar("select count(*) from item where id > 100")));
            DataTable dt = Database.ExecuteDataTable("select id, name from item where id > 100 order by id");
            Assert.Equal("b", dt.Rows[1]["name"]);
            // The caller owns the returned reader and must dispose it, which the using block does.
            using (SqlDataReader r = Database.ExecuteDataReader("select name from item where id = 101"))
            {
                Assert.True(r.Read());
                Assert.Equal("a", r.GetString(0));
            }
        }

        [Fact]
        public void ProcedureCopiesValuesBack()
        {
            // Slot 0 receives the return value, slots 1 and 2 are @id and @name, and slot 3
            // receives the @count output.
            object[] parms = { null, 7, "seven", 0 };
            Database.ExeProcNonQuery("p_item_add", parms);
            Assert.Equal(70, parms[0]);
            // Only >= 1 is checked, because other tests and earlier runs also add rows.
            Assert.True((int)parms[3] >= 1);
            DataTable dt = Database.ExeProcDataTable("p_item_get", new object[] { null, 7 });
            Assert.Equal("seven", dt.Rows[0]["name"]);
        }

        [Fact]
        public void XmlForms()
        {
            Database.ExeProcNonQuery("p_item_add", new object[] { null, 8, "eight", 0 });
            // Each row becomes an element under the document element with its columns as
            // attributes, and the datetime column is written in yyyy-MM-dd HH:mm:ss form.
            XmlDocument doc = Database.ExeProcXmlDocument("p_item_get", new object[] { null, 8 });
            Assert.Equal("2024-05-06 07:08:09", ((XmlElement)doc.DocumentElement.FirstChild).GetAttribute("made"));
            // The Content column becomes a CDATA section as the row element's first child;
            // p_item_add stored 'c' || id, so id 8 gives c8.
            XmlDataDocument cdata = Database.ExeProcXmlDataDocumentCDATA("p_item_content", new object[] { null, 8 });
            Assert.Equal("c8", ((XmlCDataSection)cdata.DocumentElement.FirstChild.FirstChild).Data);
            // p_item_xml returns ready-made XML as text, and the reader parses it as one item
            // element.
            XmlReader reader = Database.ExeProcXmlReader("p_item_xml", new object[] { null, 8 });
            reader.MoveToContent();
            Assert.Equal("eight", reader.ReadElementContentAsString());
        }

        [Fact]
        public void XmlReaderBringsOutputsAndContentNeedNotBeLast()
        {
            foreach (Func<string, object[], XmlReader> xmlReader in new Func<string, object[], XmlReader>[] { Database.ExeProcXmlReader, Database2.ExeProcXmlReader })
            {
                object[] parms = { null, "x", 0 };
                XmlReader reader = xmlReader("p_xml_out", parms);
                // Outputs are copied back before the reader is returned: the return value 6 goes
                // into slot 0 and @n = 5 into slot 2.
                Assert.Equal(6, parms[0]);
                Assert.Equal(5, parms[2]);
                reader.MoveToContent();
                Assert.Equal("x", reader.ReadElementContentAsString());
            }
            foreach (Func<string, object[], XmlDataDocument> cdata in new Func<string, object[], XmlDataDocument>[] { Database.ExeProcXmlDataDocumentCDATA, Database2.ExeProcXmlDataDocumentCDATA })
            {
                // name stays an attribute while Content becomes the CDATA child, even though
                // Content is the first column.
                XmlElement record = (XmlElement)cdata("p_content_first", new object[] { null, "c" }).DocumentElement.FirstChild;
                Assert.Equal("n", record.GetAttribute("name"));
                Assert.Equal("c", ((XmlCDataSection)record.FirstChild).Data);
            }
        }

        [Fact]
        public void Database2UsesItsOwnSettings()
        {
            Database2.ExecuteNonQuery("create table if not exists own(v int)");
            Database2.ExecuteNonQuery("insert into own values (5)");
            Assert.Equal(5, Convert.ToInt32(Database2.ExecuteScalar("select max(v) from own")));
            // The table made through Database2 is invisible to Database, so the same query fails
            // there with SqlException.
            Assert.Throws<SqlException>(() => Database.ExecuteScalar("select v from own"));
        }

        [Fact]
        public void SqlErrorReachesCaller()
        {
            // Server errors are not swallowed: the SqlException reaches the caller, and its
            // message names the missing table.
            SqlException e = Assert.Throws<SqlException>(() => Database.ExecuteNonQuery("select * from missing_table"));
            Assert.Contains("missing_table", e.Message);
            // DeriveParameters 找不到过程时抛出 InvalidOperationException
            Assert.Throws<InvalidOperationException>(() => Database.ExeProcNonQuery("p_missing", new object[] { null }));
        }
    }
}
