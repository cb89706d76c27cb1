// Stand-in for the game's servers (part 2): the federation backend and the DLC file host, answered
// by the request's host. It keeps what it received so a run can read it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn
{
    public class Backend
    {
        public class Session
        {
            public string user;
            public HashSet<string> scopes;
        }

        public class Order
        {
            public string id, item, user;
            public long createTime;
            public bool cancelled;
        }

        readonly HttpServer http;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly object sync = new object();
        int nextOrder = 1000;

        /// <summary>The federation domain the manifest names; hosts are &lt;location&gt;-&lt;service&gt;&lt;domain&gt;.</summary>
        const string domain = ".velrerex.test";
        /// <summary>The app's package, which the old auth password rule mixes in.</summary>
        const string packageName = "net.velrerex.client";
        /// <summary>The folder the DLC file host serves.</summary>
        public string dlcRoot;
        /// <summary>Set by a test: the notify URL new orders name (null: the payment host's).</summary>
        public string notifyUrl;
        /// <summary>Set by a test: a status to answer instead of the real one (0 answers normally).</summary>
        public Func<Request, int> fail;

        readonly List<Request> received_ = new List<Request>();
        readonly List<string> logs_ = new List<string>();
        readonly List<Order> orders_ = new List<Order>();

        /// <summary>Copies, safe to read while requests come in: every request, the tracking logs, the orders.</summary>
        public List<Request> received { get { lock (sync) return new List<Request>(received_); } }
        public List<string> logs { get { lock (sync) return new List<string>(logs_); } }
        public List<Order> orders { get { lock (sync) return new List<Order>(orders_); } }
        readonly HashSet<string> redeemCodes = new HashSet<string> { "WELCOME" };
        readonly List<string> redeemed = new List<string>();

        public int port { get { return http.port; } }

        public Backend(int port = 0, string dlcRoot = null)
        {
            this.dlcRoot = dlcRoot;
            http = new HttpServer(port, Handle);
        }

        /// <summary>The requests received so far whose path ends with the given function.</summary>
        public List<Request> Received(string func)
        {
            lock (sync) return received_.Where(r => r.path.TrimEnd('/').EndsWith("/" + func)).ToList();
        }

        Response Handle(Request req)
        {
            lock (sync) received_.Add(req);
            Console.WriteLine("stand-in server: {0} http://{1}{2}", req.method, req.host, req.path);
            int forced = fail == null ? 0 : fail(req);
            if (forced != 0) return Response.Json(forced, "{\"error\":\"forced by the run\"}");

            if (req.host == "domains" + domain) return Domains();
            if (req.host == "dlc" + domain) return DlcFile(req);
            if (req.host == "crash" + domain) return Ok(new { received = req.files.Count + req.form.Count });
            if (req.host == "stand-in" + domain) return Summary();
            // The fixed hosts of Tracking's upload without sign-in.
            if (req.host.EndsWith("-tracking-beta.example") && req.path.Trim('/') == "log_direct") return TrackDirect(req);
            if (!req.host.EndsWith(domain) || req.host.IndexOf('-') < 0) return Response.Json(404, "{\"error\":\"unknown host\"}");

            string name = req.host.Substring(0, req.host.Length - domain.Length);
            string location = name.Substring(0, name.IndexOf('-'));
            string service = name.Substring(name.IndexOf('-') + 1);
            string func = req.path.Trim('/');
            if (service.StartsWith("eve") && func == "config") return EveConfig(req, location);
            if (service.StartsWith("auth") && (func == "auth2" || func == "auth")) return Authorize(req, func == "auth2");
            if (service.StartsWith("error") && func == "fed_error") return Ok(new { logged = true });
            if (service.StartsWith("tracking") && func == "log_direct") return TrackDirect(req);

            Session session;
            lock (sync)
            {
                string token;
                req.cookies.TryGetValue("token", out token);
                sessions.TryGetValue(token ?? string.Empty, out session);
            }
            Func<string, bool> allowed = scope => session != null && session.scopes.Contains(scope);
            if (service.StartsWith("tracking") && func == "log") return allowed("TrackingWrite") ? Track(req) : Unauthorized();
            if (service.StartsWith("payment")) return allowed("PaymentWrite") ? Payment(req, func, session, location) : Unauthorized();
            if (service.StartsWith("translation") && func == "translate") return allowed("Translation") ? Translate(req) : Unauthorized();
            if (service.StartsWith("redeem") && func == "redeem") return allowed("Redeem") ? Redeem(req, session) : Unauthorized();
            return Response.Json(404, "{\"error\":\"unknown function\"}");
        }

        static Response Ok(object value)
        {
            return Response.Json(200, JsonSerializer.Serialize(value));
        }

        static Response Unauthorized()
        {
            return Response.Json(401, "{\"error\":\"unauthorized\"}");
        }

        static Response Domains()
        {
            return Ok(new
            {
                domains = new object[]
                {
                    new Dictionary<string, object> { { "Domain", "us" }, { "TimeZone", -5 }, { "Name.en", "Americas" } },
                    new Dictionary<string, object> { { "Domain", "eu" }, { "TimeZone", 1 }, { "Name.en", "Europe" } },
                    new Dictionary<string, object> { { "Domain", "cn" }, { "TimeZone", 8 }, { "Name.en", "China" } },
                }
            });
        }

        Response EveConfig(Request req, string location)
        {
            Func<string, string> url = svc => "http://" + location + "-" + svc + domain + "/";
            var fed = new Dictionary<string, string>
            {
                { "Auth", url("auth") }, { "Tracking", url("tracking") }, { "Payment", url("payment") },
                { "Translation", url("translation") }, { "Redeem", url("redeem") }, { "Error", url("error") },
            };
            var third = new Dictionary<string, string> { { "region", location }, { "client_id", req.Param("client_id") ?? string.Empty } };
            var resp = Ok(new Dictionary<string, object> { { "Fed", fed }, { "3rd", third } });
            resp.headers["Date"] = DateTime.UtcNow.ToString("R");
            resp.headers["Ip"] = req.remoteIp;
            resp.headers["Env"] = "stand-in";
            return resp;
        }

        /// <summary>The password rule of Auth.GeneratePassword: four hex digits of the user's MD5.</summary>
        static string Password(string user, bool auth2)
        {
            string source = auth2 ? user : user + "." + packageName;
            using (var md5 = MD5.Create())
            {
                string hex = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(source)).Select(b => b.ToString("x2")));
                return new string(new[] { hex[8], hex[12], hex[16], hex[20] });
            }
        }

        Response Authorize(Request req, bool auth2)
        {
            string user = req.Param("user_name"), type = req.Param("user_type");
            if (string.IsNullOrEmpty(user) || req.Param("user_pass") != Password(user, auth2))
                return Response.Json(403, "{\"error\":\"bad password\"}");
            string token = Guid.NewGuid().ToString("N");
            var scopes = new HashSet<string>((req.Param("scope") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            lock (sync) sessions[token] = new Session { user = type + ":" + user, scopes = scopes };
            var resp = Ok(new { user_id = type + ":" + user, scope = string.Join("|", scopes) });
            resp.headers["Set-Cookie"] = "token=" + token + "; Path=/";
            return resp;
        }

        Response Track(Request req)
        {
            string pack = req.Param("logs");
            int count;
            try
            {
                using (var doc = JsonDocument.Parse(pack ?? string.Empty))
                {
                    count = doc.RootElement.GetArrayLength();
                    lock (sync) foreach (var e in doc.RootElement.EnumerateArray()) logs_.Add(e.GetRawText());
                }
            }
            catch (Exception)
            {
                return Response.Json(400, "{\"error\":\"logs is no JSON array\"}");
            }
            return Ok(new { received = count });
        }

        Response TrackDirect(Request req)
        {
            if (!req.headers.ContainsKey("connection_key") || !req.headers.ContainsKey("user")) return Unauthorized();
            return Track(req);
        }

        Response Payment(Request req, string func, Session session, string location)
        {
            lock (sync)
            {
                if (func == "order_id")
                {
                    var order = new Order { id = "o" + (nextOrder++), item = req.Param("item_id"), user = session.user, createTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                    orders_.Add(order);
                    return Ok(new { order_id = order.id, notify_url = notifyUrl ?? "http://" + location + "-payment" + domain + "/notify/" });
                }
                if (func == "order_pending_list")
                {
                    var open = orders_.Where(o => o.user == session.user && !o.cancelled)
                        .Select(o => new { order_id = o.id, item_id = o.item, create_time = o.createTime });
                    return Ok(new { orders = open.ToArray() });
                }
                if (func == "order_cancel")
                {
                    var order = orders_.FirstOrDefault(o => o.id == req.Param("order_id") && o.user == session.user && !o.cancelled);
                    if (order == null) return Response.Json(404, "{\"error\":\"no such open order\"}");
                    order.cancelled = true;
                    return Ok(new { cancelled = order.id });
                }
            }
            return Response.Json(404, "{\"error\":\"unknown function\"}");
        }

        static Response Translate(Request req)
        {
            string lang = req.Param("lang"), text = req.Param("text");
            if (string.IsNullOrEmpty(lang) || text == null) return Response.Json(400, "{\"error\":\"text and lang wanted\"}");
            return Ok(new Dictionary<string, string> { { lang, "[" + lang + "] " + text } });
        }

        Response Redeem(Request req, Session session)
        {
            string code = req.Param("code");
            lock (sync)
            {
                if (code == null || !redeemCodes.Contains(code)) return Response.Json(404, "{\"error\":\"unknown code\"}");
                if (redeemed.Contains(session.user + "/" + code)) return Response.Json(409, "{\"error\":\"already used\"}");
                redeemed.Add(session.user + "/" + code);
            }
            return Ok(new { code = code, payload = req.Param("payload") });
        }

        Response Summary()
        {
            lock (sync)
            {
                var counts = received_.GroupBy(r => r.host + r.path).ToDictionary(g => g.Key, g => g.Count());
                return Ok(new { requests = counts, logs = logs_.Select(l => JsonDocument.Parse(l).RootElement).ToArray(), orders = orders_.Count, redeemed = redeemed });
            }
        }

        /// <summary>Files of the DLC folder; a Range header is answered with 206 and that part.</summary>
        Response DlcFile(Request req)
        {
            string path = dlcRoot == null ? null : Path.GetFullPath(Path.Combine(dlcRoot, req.path.TrimStart('/')));
            if (path == null || !path.StartsWith(Path.GetFullPath(dlcRoot)) || !File.Exists(path))
                return Response.Json(404, "{\"error\":\"no such file\"}");
            byte[] data = File.ReadAllBytes(path);
            var resp = new Response { contentType = "application/octet-stream", body = data };
            string range;
            if (req.headers.TryGetValue("Range", out range) && range.StartsWith("bytes="))
            {
                var ends = range.Substring(6).Split('-');
                long from = long.Parse(ends[0]);
                long to = ends[1].Length > 0 ? Math.Min(long.Parse(ends[1]), data.Length - 1) : data.Length - 1;
                if (from >= data.Length || to < from) return Response.Json(416, "{\"error\":\"bad range\"}");
                resp.status = 206;
                resp.body = data.Skip((int)from).Take((int)(to - from + 1)).ToArray();
                resp.headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", from, to, data.Length);
            }
            return resp;
        }
    }
}
