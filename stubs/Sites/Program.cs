// Stand-in for the four film sites the app reads (kinopoisk.ru, imdb.com, kinonews.ru, kinorium.com).
// One small HTTP proxy on 127.0.0.1 that serves those hosts itself and never connects anywhere:
//   CONNECT host:443 is answered with TLS under a certificate for that host, signed by a CA made at start;
//   plain-http requests (absolute-URI form, as a proxy gets them, or origin form with Host) are served too.
// Usage: dotnet run --project stubs/Sites -- [port] [ca.pem path]
//   port 0 (the default) picks a free one; the CA goes to $TMPDIR/boxmovies-sites-PID/ca.pem unless a path is
//   given. Ready line on standard output: "PROXY 127.0.0.1:PORT CA /path/ca.pem". SITES_LOG=1 logs requests.
// The app reaches it as a phone behind a proxy: HTTPS_PROXY=HTTP_PROXY=http://127.0.0.1:PORT, SSL_CERT_FILE=ca.pem.
using System;
using System.Collections.Concurrent;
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
using System.Threading.Tasks;

namespace BoxMovies.Sites
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string caPath = args.Length > 1 ? Path.GetFullPath(args[1])
                : Path.Combine(Path.GetTempPath(), "boxmovies-sites-" + Environment.ProcessId, "ca.pem");

            var catalogue = Catalogue.Load(Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
            var proxy = new Proxy(new SiteServer(catalogue), new Certificates());
            Directory.CreateDirectory(Path.GetDirectoryName(caPath));
            File.WriteAllText(caPath, proxy.Certs.CaPem);
            int chosen = proxy.Start(port);
            Console.WriteLine("PROXY 127.0.0.1:" + chosen + " CA " + caPath);
            Console.Out.Flush();
            // Runs until the process is ended (Ctrl+C, or a test ends it by its id).
            var quit = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
            quit.Wait();
            return 0;
        }
    }

    /// <summary>A self-made CA and, per host, a leaf certificate signed by it.</summary>
    public sealed class Certificates
    {
        readonly X509Certificate2 ca;
        /// <summary>
        /// Unlike the real sites, which do not share keys, one RSA key here serves as the key of
        /// every host's leaf certificate.
        /// </summary>
        readonly RSA leafKey = RSA.Create(2048);
        readonly ConcurrentDictionary<string, SslStreamCertificateContext> leaves = new ConcurrentDictionary<string, SslStreamCertificateContext>();
        public string CaPem { get; }

        public Certificates()
        {
            var caKey = RSA.Create(2048);
            var req = new CertificateRequest("CN=BoxMovies film sites stand-in CA, O=BoxMovies stubs", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            CaPem = ca.ExportCertificatePem() + "\n";
        }

        public SslStreamCertificateContext For(string host) => leaves.GetOrAdd(host.ToLowerInvariant(), h =>
        {
            var req = new CertificateRequest("CN=" + h, leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(h);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7f;
            using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(29), serial);
            using var withKey = cert.CopyWithPrivateKey(leafKey);
            var leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
            // An empty chain is passed, so the TLS handshake carries the leaf alone and the client
            // has to hold this CA itself, unlike the real sites, whose certificates chain to
            // public roots.
            return SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(), offline: true);
        });
    }

    /// <summary>One request as the proxy got it.</summary>
    public sealed class Request
    {
        public string Method, Scheme, Host, Target;   // Target: path and query as sent
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Path => Target.Split('?')[0];
        public string Query => Target.Contains('?') ? Target.Substring(Target.IndexOf('?') + 1) : "";
        public string Url => Scheme + "://" + Host + Target;
        public string Cookie(string name)
        {
            if (!Headers.TryGetValue("Cookie", out var all)) return null;
            foreach (var part in all.Split(';'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0].Trim() == name) return kv[1].Trim();
            }
            return null;
        }
    }

    public sealed class Response
    {
        public int Status = 200;
        public string Reason = "OK";
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = Array.Empty<byte>();

        public static Response Html(string html, Encoding enc)
        {
            var r = new Response { Body = enc.GetBytes(html) };
            r.Headers.Add(new KeyValuePair<string, string>("Content-Type", "text/html; charset=" + enc.WebName));
            return r;
        }
        public static Response Redirect(string location, int status = 302)
        {
            var r = new Response { Status = status, Reason = status == 301 ? "Moved Permanently" : "Found" };
            r.Headers.Add(new KeyValuePair<string, string>("Location", location));
            r.Headers.Add(new KeyValuePair<string, string>("Content-Type", "text/html; charset=utf-8"));
            return r;
        }
        public static Response Text(int status, string reason, string text)
        {
            var r = new Response { Status = status, Reason = reason, Body = Encoding.UTF8.GetBytes(text) };
            r.Headers.Add(new KeyValuePair<string, string>("Content-Type", "text/plain; charset=utf-8"));
            return r;
        }
    }

    /// <summary>The proxy itself: reads requests, hands them to the site server, writes the answers.</summary>
    public sealed class Proxy
    {
        readonly SiteServer sites;
        public Certificates Certs { get; }
        TcpListener listener;

        public Proxy(SiteServer sites, Certificates certs) { this.sites = sites; Certs = certs; }

        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.NoDelay = true;
                    var conn = new Conn(client.GetStream());
                    var head = await conn.ReadHead();
                    if (head == null) return;
                    var first = head[0].Split(' ');
                    if (first.Length < 3) return;
                    if (first[0] == "CONNECT")
                    {
                        var hostPort = first[1];
                        var host = hostPort.Contains(':') ? hostPort.Substring(0, hostPort.LastIndexOf(':')) : hostPort;
                        if (!sites.Serves(host))
                        {
                            Log("CONNECT " + hostPort + " refused (not a stand-in site)");
                            await conn.Write(Response.Text(502, "Bad Gateway", "stubs/Sites serves only the film sites\n"), "CONNECT", false);
                            return;
                        }
                        await conn.WriteRaw("HTTP/1.1 200 Connection established\r\n\r\n");
                        var ssl = new SslStream(conn.Stream, false);
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificateContext = Certs.For(host),
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                            ClientCertificateRequired = false,
                        });
                        var tls = new Conn(ssl);
                        while (true)
                        {
                            var h = await tls.ReadHead();
                            if (h == null) return;
                            if (!await Handle(tls, h, "https", host)) return;
                        }
                    }
                    else
                    {
                        var h = head;
                        while (h != null)
                        {
                            if (!await Handle(conn, h, "http", null)) return;
                            h = await conn.ReadHead();
                        }
                    }
                }
                catch (IOException) { }
                catch (AuthenticationException e) { Log("TLS: " + e.Message); }
                catch (ObjectDisposedException) { }
                catch (Exception e) { Log("error: " + e); }
            }
        }

        // Serves one request; false when the connection is to be closed.
        async Task<bool> Handle(Conn conn, List<string> head, string scheme, string tunnelHost)
        {
            var first = head[0].Split(' ');
            var req = new Request { Method = first[0], Scheme = scheme, Target = first[1] };
            for (int i = 1; i < head.Count; i++)
            {
                int c = head[i].IndexOf(':');
                if (c > 0) req.Headers[head[i].Substring(0, c).Trim()] = head[i].Substring(c + 1).Trim();
            }
            // Any request body is read past by its Content-Length and dropped, so the page code
            // sees only the method, target and headers, and form fields sent by POST never reach a
            // page as they would on a real site.
            if (req.Headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n) && n > 0)
                await conn.Skip(n);
            if (req.Target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || req.Target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var u = new Uri(req.Target);
                req.Host = u.Host;
                req.Target = u.PathAndQuery;
            }
            else
                req.Host = tunnelHost ?? (req.Headers.TryGetValue("Host", out var hh) ? hh : "");
            if (req.Host.Contains(':')) req.Host = req.Host.Substring(0, req.Host.LastIndexOf(':'));
            req.Host = req.Host.ToLowerInvariant();

            Response resp;
            try { resp = sites.Answer(req); }
            catch (Exception e) { Log("page error " + req.Url + ": " + e); resp = Response.Text(500, "Internal Server Error", "stub error\n"); }
            Log(req.Method + " " + req.Url + " -> " + resp.Status + (req.Cookie(SiteServer.CaptchaCookie) != null ? " (cookie)" : ""));
            bool keep = !(req.Headers.TryGetValue("Connection", out var cn) && cn.Equals("close", StringComparison.OrdinalIgnoreCase))
                && !(req.Headers.TryGetValue("Proxy-Connection", out var pc) && pc.Equals("close", StringComparison.OrdinalIgnoreCase));
            await conn.Write(resp, req.Method, keep);
            return keep;
        }

        static readonly object logLock = new object();
        // SITES_LOG=1 prints one line per request on standard error (off by default, so a caller that
        // redirects standard error without reading it never blocks the proxy).
        public static bool Verbose = Environment.GetEnvironmentVariable("SITES_LOG") == "1";
        static void Log(string line)
        {
            if (!Verbose) return;
            lock (logLock) Console.Error.WriteLine("[sites] " + line);
        }
    }

    /// <summary>A byte stream read as HTTP/1.1 heads, written as responses.</summary>
    sealed class Conn
    {
        public readonly Stream Stream;
        readonly byte[] buf = new byte[16384];
        int start, end;

        public Conn(Stream s) { Stream = s; }

        async Task<bool> Fill()
        {
            if (start > 0) { Buffer.BlockCopy(buf, start, buf, 0, end - start); end -= start; start = 0; }
            if (end == buf.Length) throw new IOException("request head too long");
            int n = await Stream.ReadAsync(buf, end, buf.Length - end);
            if (n <= 0) return false;
            end += n;
            return true;
        }

        // The request line and header lines, or null when the peer closed.
        public async Task<List<string>> ReadHead()
        {
            while (true)
            {
                for (int i = start; i + 3 < end; i++)
                    if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                    {
                        var text = Encoding.Latin1.GetString(buf, start, i - start);
                        start = i + 4;
                        var lines = new List<string>(text.Split("\r\n"));
                        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
                        return lines.Count == 0 ? null : lines;
                    }
                if (!await Fill()) return null;
            }
        }

        public async Task Skip(int n)
        {
            while (n > 0)
            {
                if (start == end && !await Fill()) return;
                int k = Math.Min(n, end - start);
                start += k; n -= k;
            }
        }

        public Task WriteRaw(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            return Stream.WriteAsync(b, 0, b.Length);
        }

        public async Task Write(Response r, string method, bool keepAlive)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(r.Reason).Append("\r\n");
            foreach (var h in r.Headers) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            sb.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
            sb.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
            var head = Encoding.UTF8.GetBytes(sb.ToString());
            await Stream.WriteAsync(head, 0, head.Length);
            if (method != "HEAD") await Stream.WriteAsync(r.Body, 0, r.Body.Length);
            await Stream.FlushAsync();
        }
    }
}
