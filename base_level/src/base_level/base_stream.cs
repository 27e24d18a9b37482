/*
 * Writes a whole string to a file, replacing what was there, and reads a whole file back. Both
 * methods use Encoding.Default, so text written here reads back correctly on the same machine.
 */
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
            using (StreamWriter sw = new StreamWriter(path, false, Encoding.Default))
            {
                sw.Write(s);
            }
        }

        public string Read(string path)
        {
            using (StreamReader reader = new StreamReader(path, Encoding.Default))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
