// Stand-in for the game's servers (part 1): a small HTTP/1.1 server that also takes requests sent
// to it as a proxy (absolute URIs, and CONNECT tunnels served over TLS), so it can answer by the
// request's host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace StandIn
{
    /// <summary>
    /// Serves HTTP/1.1 on the loopback address, one request per connection: each accepted client is
    /// served on a thread-pool item, and the connection closes after the single response is
    /// written. A CONNECT request is answered with 200, then the stream is wrapped in TLS using the
    /// self-signed certificate made in the constructor, and the request read through the tunnel
    /// takes the CONNECT target's host. ReadRequest fills a Request with the host, the unescaped
    /// path, the query, the headers, the cookies and the body, and parses url-encoded or multipart
    /// forms. An exception from the handler becomes a 500 JSON reply naming the exception type.
    /// </summary>
    public class Request
    {
        public string method, host, path, remoteIp;
        public Dictionary<string, string> query = new Dictionary<string, string>();
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> form = new Dictionary<string, string>();
        public Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        public Dictionary<string, string> cookies = new Dictionary<string, string>();
        public byte[] body = new byte[0];

        public string Param(string key)
        {
            string v;
            if (form.TryGetValue(key, out v) || query.TryGetValue(key, out v)) return v;
            return null;
        }
    }

    public class Response
    {
        public int status = 200;
        public string contentType = "application/json";
        public Dictionary<string, string> headers = new Dictionary<string, string>();
        public byte[] body = new byte[0];

        public static Response Json(int status, string json)
        {
            return new Response { status = status, body = Encoding.UTF8.GetBytes(json) };
        }
    }

    public class HttpServer
    {
        readonly TcpListener listener;
        readonly Func<Request, Response> handler;
        /// <summary>Self-signed, made at start, for the tunnels of CONNECT.</summary>
        readonly X509Certificate2 certificate;

        public int port { get; private set; }

        public HttpServer(int port, Func<Request, Response> handler)
        {
            this.handler = handler;
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=stand-in", key, HashAlgorithmName.SHA256);
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "stand-in server" }.Start();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var req = ReadRequest(stream);
                    if (req == null) return;
                    if (req.method == "CONNECT")
                    {
                        // A tunnel: its one request comes over TLS and is answered by the tunnel's host.
                        string tunnel = req.host;
                        var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(established, 0, established.Length);
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate);
                        stream = tls;
                        req = ReadRequest(stream);
                        if (req == null) return;
                        req.host = tunnel;
                    }
                    req.remoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    Response resp;
                    try { resp = handler(req); }
                    catch (Exception e) { resp = Response.Json(500, "{\"error\":\"" + e.GetType().Name + "\"}"); }
                    Write(stream, resp);
                }
                catch (IOException) { }
                catch (AuthenticationException) { }
            }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        static Request ReadRequest(Stream s)
        {
            string line = ReadLine(s);
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Split(' ');
            var req = new Request { method = parts[0] };
            string target = req.method == "CONNECT" ? "https://" + parts[1] + "/" : parts[1];
            while (!string.IsNullOrEmpty(line = ReadLine(s)))
            {
                int i = line.IndexOf(':');
                if (i > 0) req.headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            Uri uri;
            if (!Uri.TryCreate(target, UriKind.Absolute, out uri) || uri.Scheme == "file")
                uri = new Uri("http://" + (req.headers.ContainsKey("Host") ? req.headers["Host"] : "localhost") + target);
            req.host = uri.Host.ToLowerInvariant();
            req.path = Uri.UnescapeDataString(uri.AbsolutePath);
            ParsePairs(uri.Query.TrimStart('?'), req.query);
            string cookie;
            if (req.headers.TryGetValue("Cookie", out cookie))
                foreach (var c in cookie.Split(';'))
                {
                    int i = c.IndexOf('=');
                    if (i > 0) req.cookies[c.Substring(0, i).Trim()] = c.Substring(i + 1).Trim();
                }
            string expect;
            if (req.headers.TryGetValue("Expect", out expect) && expect.ToLowerInvariant() == "100-continue")
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                s.Write(cont, 0, cont.Length);
            }
            string length;
            if (req.headers.TryGetValue("Content-Length", out length))
            {
                req.body = new byte[int.Parse(length)];
                int read = 0;
                while (read < req.body.Length)
                {
                    int n = s.Read(req.body, read, req.body.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            string type;
            req.headers.TryGetValue("Content-Type", out type);
            if (type != null && type.StartsWith("application/x-www-form-urlencoded"))
                ParsePairs(Encoding.UTF8.GetString(req.body), req.form);
            else if (type != null && type.StartsWith("multipart/form-data"))
                ParseMultipart(req, type.Substring(type.IndexOf("boundary=") + 9).Trim('"'));
            return req;
        }

        static void ParsePairs(string text, Dictionary<string, string> into)
        {
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                string k = i < 0 ? pair : pair.Substring(0, i);
                string v = i < 0 ? string.Empty : pair.Substring(i + 1);
                into[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
        }

        static void ParseMultipart(Request req, string boundary)
        {
            // Latin-1 keeps every byte as one char, so file parts come back unchanged.
            var latin1 = Encoding.Latin1;
            string text = latin1.GetString(req.body);
            foreach (var part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0) continue;
                string head = part.Substring(0, split);
                string content = part.Substring(split + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                string name = Attr(head, "name"), fileName = Attr(head, "filename");
                if (name == null) continue;
                if (fileName != null) req.files[name + "/" + fileName] = latin1.GetBytes(content);
                else req.form[name] = Encoding.UTF8.GetString(latin1.GetBytes(content));
            }
        }

        static string Attr(string head, string attr)
        {
            int i = head.IndexOf(" " + attr + "=\"");
            if (i < 0) return null;
            i += attr.Length + 3;
            return head.Substring(i, head.IndexOf('"', i) - i);
        }

        static void Write(Stream s, Response resp)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", resp.status, ((HttpStatusCode)resp.status).ToString());
            sb.AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\nConnection: close\r\n", resp.contentType, resp.body.Length);
            foreach (var h in resp.headers) sb.AppendFormat("{0}: {1}\r\n", h.Key, h.Value);
            sb.Append("\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            s.Write(head, 0, head.Length);
            s.Write(resp.body, 0, resp.body.Length);
            s.Flush();
        }
    }
}
