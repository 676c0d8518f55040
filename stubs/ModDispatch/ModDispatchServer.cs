// Stand-in for the EldaLio Mod Dispatch server ("Air"), which cannot be had here. It serves only
// what the launcher calls: GET /api/mods/manifest (EngineCore.FetchManifest) and the downloadUrl
// of each file (EngineCore.SyncGameMods), both built on each request from a folder laid out as
// MODS_ROOT/SLUG/PACK_ID/TARGET_REL_PATH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ModDispatch
{
    public class ModDispatchServer : IDisposable
    {
        private const string FilePrefix = "/api/mods/file/";
        private readonly string modsRoot;
        private readonly HttpListener listener = new HttpListener();
        private Thread worker;

        public string BaseUrl { get; private set; }

        public ModDispatchServer(string modsRoot, int port)
        {
            this.modsRoot = Path.GetFullPath(modsRoot);
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            worker = new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { return; }
                    try { Serve(ctx); }
                    catch (Exception ex) { Console.Error.WriteLine("ModDispatch: " + ex.Message); }
                    finally { ctx.Response.Close(); }
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public void Dispose()
        {
            listener.Close();
            if (worker != null) worker.Join(5000);
        }

        private void Serve(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            byte[] body = null;
            string contentType = "application/octet-stream";
            if (ctx.Request.HttpMethod == "GET" && path == "/api/mods/manifest")
            {
                body = Encoding.UTF8.GetBytes(BuildManifestJson());
                contentType = "application/json; charset=utf-8";
            }
            else if (ctx.Request.HttpMethod == "GET" && path.StartsWith(FilePrefix, StringComparison.Ordinal))
            {
                // Only files that the manifest lists are served, so no request reaches outside
                // MODS_ROOT.
                string wanted = path.Substring(FilePrefix.Length);
                foreach (ServedFile f in ScanFiles())
                {
                    if (UrlPath(f) == wanted) { body = File.ReadAllBytes(f.FullPath); break; }
                }
            }

            if (body == null)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        private class ServedFile
        {
            public string Slug, PackId, SourceRelPath, TargetRelPath, FullPath;
        }

        private List<ServedFile> ScanFiles()
        {
            var files = new List<ServedFile>();
            if (!Directory.Exists(modsRoot)) return files;
            foreach (string gameDir in Directory.GetDirectories(modsRoot))
            {
                string slug = Path.GetFileName(gameDir);
                foreach (string full in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories))
                {
                    string source = full.Substring(gameDir.Length + 1).Replace('\\', '/');
                    int slash = source.IndexOf('/');
                    // A file straight in the game folder belongs to no pack and is not served.
                    if (slash <= 0) continue;
                    files.Add(new ServedFile
                    {
                        Slug = slug,
                        PackId = source.Substring(0, slash),
                        SourceRelPath = source,
                        TargetRelPath = source.Substring(slash + 1),
                        FullPath = full
                    });
                }
            }
            return files.OrderBy(f => f.Slug, StringComparer.Ordinal).ThenBy(f => f.SourceRelPath, StringComparer.Ordinal).ToList();
        }

        private static string UrlPath(ServedFile f)
        {
            return Uri.EscapeDataString(f.Slug) + "/" + string.Join("/", f.SourceRelPath.Split('/').Select(Uri.EscapeDataString));
        }

        private string BuildManifestJson()
        {
            var games = new Dictionary<string, object>();
            foreach (var group in ScanFiles().GroupBy(f => f.Slug))
            {
                var files = new List<object>();
                var digestLines = new List<string>();
                long totalBytes = 0;
                foreach (ServedFile f in group)
                {
                    byte[] bytes = File.ReadAllBytes(f.FullPath);
                    string sha = Sha256Hex(bytes);
                    totalBytes += bytes.Length;
                    digestLines.Add(f.TargetRelPath + ":" + sha);
                    files.Add(new Dictionary<string, object>
                    {
                        { "id", f.Slug + "/" + f.SourceRelPath },
                        { "packId", f.PackId },
                        { "sourceRelPath", f.SourceRelPath },
                        { "targetRelPath", f.TargetRelPath },
                        { "size", bytes.LongLength },
                        { "sha256", sha },
                        { "downloadUrl", BaseUrl + FilePrefix + UrlPath(f) }
                    });
                }
                digestLines.Sort(StringComparer.Ordinal);
                games[group.Key] = new Dictionary<string, object>
                {
                    { "buildDigest", Sha256Hex(Encoding.UTF8.GetBytes(string.Join("\n", digestLines))).Substring(0, 12) },
                    { "totalFiles", files.Count },
                    { "totalBytes", totalBytes },
                    { "files", files }
                };
            }
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(new Dictionary<string, object> { { "games", games } });
        }

        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }
    }
}
