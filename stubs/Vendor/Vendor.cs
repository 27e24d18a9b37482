/*
 * 替身（stand-in）：厂商的两台服务器，经代理设置（system.net/defaultProxy）指向本机。
 * - 授权与登录服务器 lcc.example：一律拒绝，返回 <Welsara ErrorID="1" ErrorMsg="...">false</Welsara>，
 *   不接受任何登录，也不发放授权。
 * - 发布服务器 update.vendor.example、publish-center.example：一个小的可用替代，发布给定目录中的更新包。
 *   目录结构：<目录>/<SubPlate_ID>.<SubPlateName>/<PublishNo>.<PublishName>.zip；
 *   子平台 1 由 BasePlatePublish_GetXD 发布，2 由 SafetyPromotePublish_GetXD，其余由 Publish_GetAllowUpdateXD；
 *   包从 http://<同一主机>/lcc/files/<子平台目录>/<文件名> 下载。
 * 用法：mono Vendor.exe <端口> <包目录>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace Stubs.Vendor
{
    class Program
    {
        static string Folder;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Folder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("vendor stand-in (licence server, publish server) on 127.0.0.1:" + port + ", packages in " + Folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => Serve(client));
                t.IsBackground = true;
                t.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string requestLine = ReadLine(stream);
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    string length;
                    if (headers.TryGetValue("Content-Length", out length)) Skip(stream, long.Parse(length));
                    else if (headers.ContainsKey("Transfer-Encoding"))
                        for (long n = Convert.ToInt64(ReadLine(stream).Split(';')[0], 16); n > 0; n = Convert.ToInt64(ReadLine(stream).Split(';')[0], 16))
                        {
                            Skip(stream, n);
                            ReadLine(stream);
                        }

                    string[] parts = requestLine.Split(' ');
                    string host;
                    headers.TryGetValue("Host", out host);
                    Uri uri = new Uri(parts[1].StartsWith("http") ? parts[1] : "http://" + host + parts[1]);
                    Respond(stream, uri);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        static void Respond(Stream stream, Uri uri)
        {
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            string method = path.Substring(path.LastIndexOf('/') + 1);
            Console.WriteLine(uri.Host + path);
            if (uri.Host == "lcc.example")
            {
                Send(stream, "200 OK", "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><Welsara ErrorID=\"1\" ErrorMsg=\"授权服务器替身：拒绝 " + SecurityElement.Escape(method) + "\">false</Welsara>"));
                return;
            }
            if (path.StartsWith("/lcc/files/", StringComparison.OrdinalIgnoreCase))
            {
                string file = Path.GetFullPath(Path.Combine(Folder, path.Substring("/lcc/files/".Length)));
                if (file.StartsWith(Folder + Path.DirectorySeparatorChar) && File.Exists(file))
                {
                    Send(stream, "200 OK", "application/zip", File.ReadAllBytes(file));
                    return;
                }
            }
            else
            {
                // 子平台 1、2 各有自己的方法，其余子平台按子平台分组
                string[] methods = { "BasePlatePublish_GetXD", "SafetyPromotePublish_GetXD", "Publish_GetAllowUpdateXD" };
                int n = Array.FindIndex(methods, m => m.Equals(method, StringComparison.OrdinalIgnoreCase));
                if (n >= 0)
                {
                    Send(stream, "200 OK", "text/xml; charset=utf-8", Encoding.UTF8.GetBytes("<Welsara>" + Publishes(uri, n < 2 ? (n + 1).ToString() : null, n == 2) + "</Welsara>"));
                    return;
                }
            }
            Send(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
        }

        /// <summary>列出子平台目录中的包；subPlate 为 null 时列出 1、2 以外的子平台</summary>
        static string Publishes(Uri uri, string subPlate, bool grouped)
        {
            StringBuilder sb = new StringBuilder();
            List<string> dirs = new List<string>(Directory.GetDirectories(Folder));
            dirs.Sort(StringComparer.Ordinal);
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);
                int dot = name.IndexOf('.');
                if (dot <= 0) continue;
                string id = name.Substring(0, dot);
                if (subPlate != null ? id != subPlate : id == "1" || id == "2") continue;
                if (grouped) sb.Append("<SubPlate SubPlate_ID=\"" + SecurityElement.Escape(id) + "\" SubPlateName=\"" + SecurityElement.Escape(name.Substring(dot + 1)) + "\">");
                List<string> files = new List<string>(Directory.GetFiles(dir, "*.zip"));
                files.Sort((a, b) => PublishNo(a).CompareTo(PublishNo(b)));
                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    int fdot = fileName.IndexOf('.');
                    if (fdot <= 0) continue;
                    sb.Append("<Publish PublishNo=\"" + SecurityElement.Escape(fileName.Substring(0, fdot)) + "\" PublishName=\"" + SecurityElement.Escape(fileName.Substring(fdot + 1))
                        + "\" FileSize=\"" + new FileInfo(file).Length + "\" PublishFile=\"" + SecurityElement.Escape("http://" + uri.Host + "/lcc/files/" + Uri.EscapeDataString(name) + "/" + Uri.EscapeDataString(Path.GetFileName(file))) + "\"/>");
                }
                if (grouped) sb.Append("</SubPlate>");
            }
            return sb.ToString();
        }

        static int PublishNo(string file)
        {
            int n;
            string name = Path.GetFileName(file);
            return int.TryParse(name.Substring(0, Math.Max(0, name.IndexOf('.'))), out n) ? n : int.MaxValue;
        }

        static void Send(Stream stream, string status, string type, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        static string ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
                if (b != '\r') line.Add((byte)b);
            return Encoding.UTF8.GetString(line.ToArray());
        }

        static void Skip(Stream stream, long count)
        {
            byte[] buffer = new byte[8192];
            while (count > 0)
            {
                int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n <= 0) break;
                count -= n;
            }
        }
    }
}
