// 001 的示例：通过 SQL Server 替身使用 System.Database.Database 与 System.Database2.Database2
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Database;
using System.Database2;

namespace DatabaseExample
{
    class Program
    {
        static void Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "127.0.0.1,14330";
            Database.Init(server, "example", "sa", "x");

            Database.ExecuteNonQuery("create table if not exists student(id int, name nvarchar(50), joined datetime)");
            // Emptying the table first keeps reruns repeatable: after the insert there are two
            // students, and after p_student_add there are three.
            Database.ExecuteNonQuery("delete from student");
            int n = Database.ExecuteNonQuery("insert into student values (1, '张三', '2024-09-01 08:00:00'), (2, '李四', '2024-09-02 08:00:00')");
            Console.WriteLine("ExecuteNonQuery: " + n + " rows written");
            Console.WriteLine("ExecuteScalar: " + Database.ExecuteScalar("select count(*) from student") + " students");
            // Rows are read by column name, so the select list must keep the names id and name.
            foreach (DataRow row in Database.ExecuteDataTable("select id, name from student order by id").Rows)
                Console.WriteLine("ExecuteDataTable: " + row["id"] + " " + row["name"]);
            // The using disposes the reader. GetDateTime(1) needs the joined column to come back
            // as a datetime value.
            using (SqlDataReader r = Database.ExecuteDataReader("select name, joined from student order by id"))
                while (r.Read()) Console.WriteLine("ExecuteDataReader: " + r.GetString(0) + " " + r.GetDateTime(1).ToString("yyyy-MM-dd"));

            Database.ExecuteNonQuery(@"create procedure p_student_add @id int, @name nvarchar(50), @total int output as
                insert into student(id, name, joined) values (@id, @name, '2024-09-03 08:00:00');
                set @total = (select count(*) from student);
                return 0");
            Database.ExecuteNonQuery("create procedure p_student_get @id int as select id, name, joined from student where id = @id");
            // Slot 0 is a placeholder that is printed afterwards as the return value, and slots 1
            // and 2 feed @id and @name. Slot 3 is printed as @total, so the call writes results
            // back into this array. With the two rows above, return 0 and @total 3 are expected.
            object[] parms = { null, 3, "王五", 0 };
            Database.ExeProcNonQuery("p_student_add", parms);
            Console.WriteLine("ExeProcNonQuery: return " + parms[0] + ", @total = " + parms[3]);
            // The leading null again takes the return-value slot, so 3 lands on @id.
            DataTable dt = Database.ExeProcDataTable("p_student_get", new object[] { null, 3 });
            Console.WriteLine("ExeProcDataTable: " + dt.Rows[0]["id"] + " " + dt.Rows[0]["name"]);
            XmlDocument xd = Database.ExeProcXmlDocument("p_student_get", "Student", new object[] { null, 3 });
            Console.WriteLine("ExeProcXmlDocument: " + xd.DocumentElement.OuterXml);

            // Database2 从本程序的配置文件读取 Server2/Database2/UserID2/Password2
            Database2.ExecuteNonQuery("create table if not exists note(text nvarchar(50))");
            Database2.ExecuteNonQuery("insert into note values ('来自 Database2')");
            Console.WriteLine("Database2.ExecuteScalar: " + Database2.ExecuteScalar("select count(*) from note") + " notes");
        }
    }
}
