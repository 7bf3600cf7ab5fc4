// A stand-in for Microsoft Graph's SharePoint sites and drives, for running and testing the library on this
// machine. It answers the requests that GraphService makes under /v1.0/ from a folder on disk laid out as
// <folder>/<hostname>/<site path>/<drive name>/<items>. Every id encodes a path relative to <folder>, so
// nothing is kept in memory; "root" is the alias of a drive's top folder.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class GraphStandIn : IDisposable
    {
        private readonly string _folder;
        private readonly string? _creatorEmail;
        private readonly int _pageSize;
        private readonly HttpListener _listener = new HttpListener();

        // Arguments: <folder> <url prefix> [<creator email>], e.g. demo http://127.0.0.1:5080/ alice@contoso.com
        public static void Main(string[] args)
        {
            using var standIn = new GraphStandIn(args[0], args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine($"Serving {standIn._folder} at {args[1]}v1.0");
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves the folder at the prefix until disposed; with a creator email, every item says that user created it.
        // A folder's children come pageSize at a time, 200 as from Graph unless given.
        public GraphStandIn(string folder, string prefix, string? creatorEmail, int pageSize = 200)
        {
            _folder = Path.GetFullPath(folder);
            _creatorEmail = creatorEmail;
            _pageSize = pageSize;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _ = Serve();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }
                (int status, object body) reply;
                try
                {
                    var path = Uri.UnescapeDataString(context.Request.RawUrl!.Split('?')[0]);
                    reply = Answer(context.Request.HttpMethod, Regex.Replace(path, "^/v1\\.0/", ""), context.Request.InputStream, context.Request.Url!);
                }
                catch (Exception e)
                {
                    reply = Error(400, "invalidRequest", e.Message);
                }
                var bytes = reply.body as byte[] ?? Encoding.UTF8.GetBytes(reply.body.ToString()!);
                context.Response.StatusCode = reply.status;
                context.Response.ContentType = reply.body is byte[] ? "application/octet-stream" : "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private (int, object) Answer(string method, string path, Stream body, Uri url)
        {
            // sites/{hostname}:{site path}, or sites/{site id}/drives
            var m = Regex.Match(path, "^sites/(?:([^/:]+):(.*)|([^/]+)/drives)$");
            if (m.Success)
            {
                var site = m.Groups[1].Success ? Join(m.Groups[1].Value, m.Groups[2].Value) : FromId(m.Groups[3].Value);
                if (!Directory.Exists(Full(site)))
                {
                    return Error(404, "itemNotFound", $"The site {site} was not found.");
                }
                if (m.Groups[1].Success)
                {
                    return (200, new JsonObject { ["id"] = $"{m.Groups[1].Value},{Id(site)},{Id(site)}" });
                }
                var drives = Directory.GetDirectories(Full(site)).Select(d => Join(site, Path.GetFileName(d)));
                return (200, List(drives.Select(drive => new JsonObject { ["id"] = Id(drive), ["name"] = Path.GetFileName(drive) })));
            }
            // drives/{drive id}/root:/{path}: or drives/{drive id}/items/{item id}, then /children or /content
            m = Regex.Match(path, "^drives/([^/]+)/(?:root:(.*?):|items/([^/]+))(/children|/content)?$");
            if (!m.Success)
            {
                return Error(400, "invalidRequest", $"{method} {path} is not served here.");
            }
            var driveId = m.Groups[1].Value;
            var drive = FromId(driveId);
            var item = m.Groups[2].Success ? Join(drive, m.Groups[2].Value) : m.Groups[3].Value == "root" ? drive : FromId(m.Groups[3].Value);
            var full = Full(item);
            // A PUT makes its file and any missing folders; a POST needs its folder; the rest need their item.
            var found = method == "PUT" || (method == "POST" ? Directory.Exists(full) : Path.Exists(full));
            if (!Directory.Exists(Full(drive)) || !found)
            {
                return Error(404, "itemNotFound", $"The item {item} was not found.");
            }
            switch (method + m.Groups[4].Value)
            {
                case "GET":
                    return (200, Item(driveId, item));
                case "GET/children":
                    // A page starts at the index in $skiptoken; @odata.nextLink asks for the next one while any are left.
                    var entries = Directory.GetFileSystemEntries(full).Order().ToArray();
                    var token = Regex.Match(url.Query, "skiptoken=(\\d+)");
                    var skip = token.Success ? int.Parse(token.Groups[1].Value) : 0;
                    var page = List(entries.Skip(skip).Take(_pageSize).Select(e => Item(driveId, Join(item, Path.GetFileName(e)))));
                    if (skip + _pageSize < entries.Length)
                    {
                        page["@odata.nextLink"] = $"{url.GetLeftPart(UriPartial.Path)}?$skiptoken={skip + _pageSize}";
                    }
                    return (200, page);
                case "GET/content":
                    return (200, File.ReadAllBytes(full));
                case "PUT/content":
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    using (var file = File.Create(full))
                    {
                        body.CopyTo(file);
                    }
                    return (200, Item(driveId, item));
                case "POST/children":
                    var request = JsonNode.Parse(body)!;
                    var name = (string)request["name"]!;
                    var created = name;
                    for (var n = 1; Path.Exists(Path.Combine(full, created)); n++)
                    {
                        if ((string?)request["@microsoft.graph.conflictBehavior"] != "rename")
                        {
                            return Error(409, "nameAlreadyExists", $"{name} already exists.");
                        }
                        created = $"{name} {n}";
                    }
                    Directory.CreateDirectory(Path.Combine(full, created));
                    return (201, Item(driveId, Join(item, created)));
                case "PATCH":
                    // Only a move: the item goes into the folder of parentReference.id under its own name.
                    var target = FromId((string)JsonNode.Parse(body)!["parentReference"]!["id"]!);
                    var moved = Join(target, Path.GetFileName(full));
                    if (!Directory.Exists(Full(target)))
                    {
                        return Error(404, "itemNotFound", $"The folder {target} was not found.");
                    }
                    if (Path.Exists(Full(moved)))
                    {
                        return Error(409, "nameAlreadyExists", $"{moved} already exists.");
                    }
                    Directory.Move(full, Full(moved)); // moves files too
                    return (200, Item(driveId, moved));
            }
            return Error(400, "invalidRequest", $"{method} {path} is not served here.");
        }

        private JsonObject Item(string driveId, string item)
        {
            var full = Full(item);
            var parent = item.Substring(0, Math.Max(item.LastIndexOf('/'), 0));
            var json = new JsonObject
            {
                ["id"] = Id(item),
                ["name"] = Path.GetFileName(full),
                ["parentReference"] = new JsonObject { ["driveId"] = driveId, ["id"] = Id(parent), ["name"] = Path.GetFileName(parent) },
            };
            if (Directory.Exists(full))
            {
                json["folder"] = new JsonObject { ["childCount"] = Directory.GetFileSystemEntries(full).Length };
            }
            else
            {
                json["file"] = new JsonObject();
            }
            if (_creatorEmail != null)
            {
                json["createdBy"] = new JsonObject { ["user"] = new JsonObject { ["id"] = Id(_creatorEmail), ["email"] = _creatorEmail } };
            }
            return json;
        }

        private static JsonObject List(IEnumerable<JsonObject> items)
        {
            return new JsonObject { ["value"] = new JsonArray(items.ToArray<JsonNode>()) };
        }

        private static (int, object) Error(int status, string code, string message)
        {
            return (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
        }

        // Paths are relative to the served folder, '/'-separated, with no slash at either end.
        private static string Join(string path, string more)
        {
            return (path + "/" + more.Trim('/')).Trim('/');
        }

        private string Full(string path)
        {
            return Path.Combine(_folder, path);
        }

        private static string Id(string path)
        {
            return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(path));
        }

        private static string FromId(string id)
        {
            return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id));
        }
    }
}
