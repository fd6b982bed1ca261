// Stand-in for the site's report-sharing service: stores each POSTed report and answers with its
// link, so the Inspector's share upload can run against http://127.0.0.1:PORT (LANMELIO_SITE).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ShareServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: ShareServer.exe PORT");
                return 2;
            }
            Serve(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports"));
            return 0;
        }

        /// <summary>Answers requests until the process ends.</summary>
        private static void Serve(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            string root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(root);
            listener.Start();
            Console.WriteLine("ShareServer listening on " + root + ", reports in " + folder);
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx, root, folder));
            }
        }

        private static int count;

        private static void Handle(HttpListenerContext ctx, string root, string folder)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            int status = 404;
            string body = "{\"error\": \"not found\"}";
            try
            {
                var get = Regex.Match(path, @"^/r/(\d+)$");
                if (req.HttpMethod == "POST" && path == "/api/v1/reports")
                {
                    string json = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    status = 400;
                    body = "{\"error\": \"not JSON\"}";
                    // An empty body (or a bare null) parses to null: no report either.
                    if (new JavaScriptSerializer().DeserializeObject(json) == null) throw new ArgumentException();
                    int n = Interlocked.Increment(ref count);
                    while (File.Exists(Path.Combine(folder, n + ".json"))) n = Interlocked.Increment(ref count);
                    File.WriteAllText(Path.Combine(folder, n + ".json"), json, new UTF8Encoding(false));
                    status = 201;
                    body = "{\"url\": \"" + root + "r/" + n + "\"}";
                }
                else if (req.HttpMethod == "GET" && get.Success && File.Exists(Path.Combine(folder, get.Groups[1].Value + ".json")))
                {
                    body = File.ReadAllText(Path.Combine(folder, get.Groups[1].Value + ".json"));
                    status = 200;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                // The body did not parse as JSON (or nests too deep): status 400 stands.
            }
            Console.WriteLine(req.HttpMethod + " " + req.Url.AbsolutePath + " -> " + status);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                // The client went away; nothing to tell it.
            }
        }
    }
}
