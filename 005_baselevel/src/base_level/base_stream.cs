using System.Text;
using System.IO;

namespace base_level
{
    public class base_stream
    {
        public base_stream()
        {
        }

        public void Write(string path, string s)
        {
            StreamWriter sw = new StreamWriter(path, false, Encoding.Default);
            sw.Write(s);
            sw.Close();
        }

        public string Read(string path)
        {
            StreamReader reader = new StreamReader(path, Encoding.Default);
            string str = reader.ReadToEnd();
            reader.Close();
            return str;
        }
    }
}
