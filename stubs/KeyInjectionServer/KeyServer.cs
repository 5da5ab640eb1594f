// Stand-in of the remote key injection server that part 006 talks to (the server can't be had; it is
// not rebuilt). It listens on 127.0.0.1 at the port the caller picks and answers, from what each
// request carries: discovery (where tokens are issued), tokens (an API key checked and echoed as XML,
// or a user and password exchanged for a bearer token), and the three key injection requests
// (device certificate -> server certificates and host nonce; device signature and nonce -> key
// material and a new host nonce; key verification -> the verdict). Settings choose the accepted
// credentials and a stage to refuse; every request is recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace KeyInjectionServer
{
    /// <summary>One request as the server received it.</summary>
    public class ServerRequest
    {
        public string Path;
        public string Authorization;
        public string Body;
        public string Answer;
    }

    public class KeyServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<ServerRequest> requests = new List<ServerRequest>();
        readonly HashSet<string> issuedTokens = new HashSet<string>();
        readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        string kek = "", nonceH = "", numKeys = "";

        /// <summary>The credentials accepted: the user and password of a password grant, the API key of a key request.</summary>
        public string AcceptedUser = "user", AcceptedPassword = "secret", AcceptedApiKey = "apikey";
        /// <summary>The key injection stage (1 to 3) answered with FAILURE; 0 for none.</summary>
        public int RefuseStage;

        public string BaseUrl { get; }
        public string DiscoveryUrl => BaseUrl + "discovery";
        public string TokenUrl => BaseUrl + "token";
        public string KeyInjectionUrl => BaseUrl + "rki";

        public KeyServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public List<ServerRequest> Requests { get { lock (requests) return new List<ServerRequest>(requests); } }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                ServerRequest r = new ServerRequest { Path = c.Request.Url.AbsolutePath.Trim('/'), Authorization = c.Request.Headers["Authorization"] };
                using (StreamReader reader = new StreamReader(c.Request.InputStream, Encoding.ASCII)) r.Body = reader.ReadToEnd();
                lock (requests) requests.Add(r);
                int status = 200;
                string answer;
                lock (requests) answer = r.Answer = Answer(r, ref status);
                byte[] data = Encoding.ASCII.GetBytes(answer ?? "");
                c.Response.StatusCode = status;
                c.Response.KeepAlive = false;
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
                c.Response.Close();
            }
        }

        string Answer(ServerRequest r, ref int status)
        {
            switch (r.Path)
            {
                case "discovery":
                    return "{\"access_token\":\"" + TokenUrl + "\"}";
                case "token":
                    return Token(r.Body, ref status);
                case "rki":
                    if (!Authorized(r.Authorization)) { status = 401; return "Unauthorized"; }
                    return KeyInjection(r.Body);
            }
            status = 404;
            return "Not found";
        }

        /// <summary>A JSON key request (its API key checked) or a password grant (exchanged for a bearer token).</summary>
        string Token(string body, ref int status)
        {
            if (body.TrimStart().StartsWith("{"))
            {
                string app = Json(body, "application"), profile = Json(body, "applicationProfile");
                if (Json(body, "apiKey") != AcceptedApiKey || app == "" || profile == "" || Json(body, "encryptionKey") == "") { status = 401; return "Unauthorized"; }
                return "<TokenResponse><Application>" + app + "</Application><UseToken>TRUE</UseToken></TokenResponse>";
            }
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.TrimEnd(';').Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                form[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            if (!form.TryGetValue("grant_type", out string grant) || grant != "password" || !form.TryGetValue("username", out string user) || user != AcceptedUser
                || !form.TryGetValue("password", out string password) || password != AcceptedPassword) { status = 401; return "Unauthorized"; }
            string token = Hex(Random(16));
            issuedTokens.Add(token);
            return "ACCESS_TOKEN\n" + token;
        }

        /// <summary>No header: no token mode. "Bearer X": a token this server issued. Anything else: the accepted API key.</summary>
        bool Authorized(string auth)
        {
            if (string.IsNullOrEmpty(auth)) return true;
            if (auth.StartsWith("Bearer ")) return issuedTokens.Contains(auth.Substring(7));
            return auth == AcceptedApiKey;
        }

        string KeyInjection(string body)
        {
            if (Xml(body, "CertificateKEK") != "")
            {
                if (RefuseStage == 1) return Failure("S1", "denied");
                kek = Xml(body, "CertificateKEK");
                string serial = Xml(body, "SerialNumber");
                nonceH = Hex(Random(8));
                return "<DeviceResponse><CmdStatus>SUCCESS</CmdStatus><Stage>S1</Stage><E_Cert>" + Digest("CEK", kek, serial) + "</E_Cert><S_Cert>" +
                    Digest("CSK", kek, serial) + "</S_Cert><NonceH>" + nonceH + "</NonceH></DeviceResponse>";
            }
            if (Xml(body, "SIGN2") != "")
            {
                string nonceD = Xml(body, "NONCE_DEVICE");
                numKeys = Xml(body, "NumKeys");
                if (RefuseStage == 2) return Failure("S2", "denied");
                if (kek == "" || nonceD == "" || !int.TryParse(numKeys, out int n) || n < 1) return Failure("S2", "Unexpected request");
                string sign2 = Digest("SIGN", nonceD, nonceH);
                nonceH = Hex(Random(8));
                return "<DeviceResponse><CmdStatus>SUCCESS</CmdStatus><Stage>S2</Stage><SIGN2>" + sign2 + "</SIGN2><SKT>" + Digest("SKT", kek, nonceD) +
                    "</SKT><EKS>" + Digest("EKS", kek, nonceD) + "</EKS><NonceH>" + nonceH + "</NonceH><NumKeys>" + numKeys + "</NumKeys></DeviceResponse>";
            }
            if (Xml(body, "SIGN3") != "")
            {
                if (RefuseStage == 3) return Failure("S3", "denied");
                if (Xml(body, "KVS") == "" || Xml(body, "NONCE_DEVICE") == "") return Failure("S3", "Unexpected request");
                return "<DeviceResponse><CmdStatus>SUCCESS</CmdStatus><Stage>S3</Stage><TextResponse>" + numKeys + " keys verified</TextResponse></DeviceResponse>";
            }
            return Failure("S0", "Request not understood");
        }

        static string Failure(string stage, string text) =>
            "<DeviceResponse><CmdStatus>FAILURE</CmdStatus><Stage>" + stage + "</Stage><TextResponse>" + text + "</TextResponse></DeviceResponse>";

        static string Xml(string body, string name)
        {
            Match m = Regex.Match(body, "<" + name + ">([^<]*)</" + name + ">");
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        static string Json(string body, string name)
        {
            Match m = Regex.Match(body, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        static string Digest(params string[] parts)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.ASCII.GetBytes(string.Join("|", parts))));
        }

        byte[] Random(int n)
        {
            byte[] b = new byte[n];
            rng.GetBytes(b);
            return b;
        }

        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
    }
}
