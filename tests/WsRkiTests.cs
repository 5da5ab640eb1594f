using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IDTechSDK;
using KeyInjectionServer;
using SpectrumPro_ws;
using Xunit;

namespace Tests
{
    /// <summary>The whole remote key injection run against the key injection server's stand-in on 127.0.0.1.</summary>
    public class WsRkiTests : DeviceTest
    {
        /// <summary>
        /// Static, so every test in the class uses the same server; tests run one at a time, so its
        /// per-test settings are reset in the constructor.
        /// </summary>
        static readonly KeyServer Server = new KeyServer(FreePort());
        /// <summary>
        /// Server.Requests keeps growing across tests; this count is how many came before this
        /// test.
        /// </summary>
        readonly int seen;

        public WsRkiTests()
        {
            // Stage 0 lets the server answer normally; tests set 1 or 3 so it refuses at that
            // stage, which the receipt then shows as S1 or S3.
            Server.RefuseStage = 0;
            seen = Server.Requests.Count;
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port; the listener is stopped before
        /// returning, so the caller binds the port itself later.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static twsRecord Record(string url = null) => new twsRecord
        {
            kioskNumber = "K42", kioskLocation = "Lobby", application = "app", applicationProfile = "profile", connectionTimeout = 5,
            remoteKeyInjectionURL = url ?? Server.KeyInjectionUrl, remoteKeyInjectionDiscoveryURL = Server.DiscoveryUrl,
        };

        /// <summary>
        /// Skips the requests counted before this test, then keeps those with the given path, such
        /// as "rki" or "token".
        /// </summary>
        ServerRequest[] NewRequests(string path) => Server.Requests.Skip(seen).Where(r => r.Path == path).ToArray();

        /// <summary>The device's side: serial number, certificate, then (all) certificates taken, key request, keys loaded, keys verified.</summary>
        static void QueueDevice(bool all)
        {
            // The serial number reply is the hex of the text, and its 112233 tail is what the
            // server body shows as CertificateKEK.
            StandInDevice.QueueReply(Common.stringToHexString("SN00000000000001"), "1A860001000300112233");
            // With all false only the first two replies are queued, for runs that stop before the
            // later device steps.
            if (all) StandInDevice.QueueReply("0000000000000000", "7C8E820000030400AABBCCDD0002001122", "0000000000000000",
                "788E8200" + "00000000000000000000" + "0200C1C2000200D1D2000200E1E2");
        }

        static string Run(twsRecord record)
        {
            string receipt = null;
            // Signalled by the hook once the receipt is logged.
            ManualResetEventSlim logged = new ManualResetEventSlim();
            Action<string> hook = xml => { receipt = xml; logged.Set(); };
            // Removed in finally so a later test's run can't write into this test's variables.
            IDT_Device.XmlLogged += hook;
            try
            {
                // Success here only means the run started; the receipt may still say FAILURE.
                Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_processRKI_TWS(record, ""));
                Assert.True(logged.Wait(60000), "no receipt");
                return receipt;
            }
            finally { IDT_Device.XmlLogged -= hook; }
        }

        [Fact]
        public void RunLogsASuccessReceipt()
        {
            QueueDevice(true);
            twsRecord record = Record();
            // The ampersand checks that the request body escapes it as &amp;.
            record.kioskLocation = "Lobby & Hall";
            string receipt = Run(record);
            Assert.Contains("<successfulRKI>SUCCESS</successfulRKI>", receipt);
            Assert.Contains("<KioskNumber>K42</KioskNumber>", receipt);
            ServerRequest[] rki = NewRequests("rki");
            // Three rki calls: the first carries the serial number and KEK, the second SIGN2 and
            // the key-request nonce, the third SIGN3 and the verification nonce, all taken from
            // the queued replies.
            Assert.Equal(3, rki.Length);
            Assert.Contains("<KioskNumber>K42</KioskNumber>", rki[0].Body);
            Assert.Contains("<KioskLocation>Lobby &amp; Hall</KioskLocation>", rki[0].Body);
            Assert.Contains("<CertificateKEK>112233</CertificateKEK>", rki[0].Body);
            Assert.Contains("<SerialNumber>SN00000000000001</SerialNumber>", rki[0].Body);
            Assert.Contains("<SIGN2>1122</SIGN2>", rki[1].Body);
            Assert.Contains("<NONCE_DEVICE>AABBCCDD</NONCE_DEVICE>", rki[1].Body);
            Assert.Contains("<SIGN3>D1D2</SIGN3>", rki[2].Body);
            Assert.Contains("<NONCE_DEVICE>E1E2</NONCE_DEVICE>", rki[2].Body);
            // Neither CSS nor token mode is set, so no Authorization header is sent.
            Assert.Null(rki[0].Authorization);
            // The device got the server's certificates and its key material.
            string eCert = System.Text.RegularExpressions.Regex.Match(rki[0].Answer, "<E_Cert>(.*)</E_Cert>").Groups[1].Value;
            // The server's answers hold E_Cert and SKT; the device frames for sending certificates
            // (7A8A82) and loading keys (7E8E82) must contain them.
            string skt = System.Text.RegularExpressions.Regex.Match(rki[1].Answer, "<SKT>(.*)</SKT>").Groups[1].Value;
            Assert.Contains(StandInDevice.Sent, f => f.Hex.StartsWith("7A8A82") && f.Hex.Contains(eCert));
            Assert.Contains(StandInDevice.Sent, f => f.Hex.StartsWith("7E8E82") && f.Hex.Contains(skt));
        }

        [Fact]
        public void CssTokenModeSendsTheApiKeyAndAServerFailureIsLogged()
        {
            twsRecord record = Record();
            record.useCSS = true;
            record.key = "enc";
            record.token = "wrong";
            // A mismatched token returns RETURN_CODE_DO_NO_VERIFICATION at once, before any run
            // starts.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_NO_VERIFICATION, IDTech_ws.ws_processRKI_TWS(record, ""));
            record.token = "apikey";
            // Refusing at stage 1 means only one rki request is made, and its Authorization is the
            // bare token with no Bearer prefix.
            Server.RefuseStage = 1;
            QueueDevice(false);
            string receipt = Run(record);
            Assert.Contains("<successfulRKI>FAILURE</successfulRKI>", receipt);
            Assert.Contains("S1  Command Receipt  No CEK.  denied", receipt);
            Assert.Equal("apikey", NewRequests("rki").Single().Authorization);
        }

        [Fact]
        public void PasswordTokenModeSendsTheBearerToken()
        {
            twsRecord record = Record();
            record.useToken = true;
            record.token = "user";
            record.key = "wrong";
            // A wrong key is refused the same way as a wrong token.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_NO_VERIFICATION, IDTech_ws.ws_processRKI_TWS(record, ""));
            record.key = "secret";
            // Refusing at stage 3 lets all three rki requests go through first, each carrying the
            // token.
            Server.RefuseStage = 3;
            QueueDevice(true);
            string receipt = Run(record);
            Assert.Contains("S3  Command Receipt  denied", receipt);
            // The token is the second line of the last answer from the token endpoint.
            string token = NewRequests("token").Last().Answer.Split('\n')[1];
            Assert.All(NewRequests("rki"), r => Assert.Equal("Bearer " + token, r.Authorization));
            Assert.Equal(3, NewRequests("rki").Length);
        }

        [Fact]
        public void ServerDownGivesAFailureReceipt()
        {
            QueueDevice(false);
            // Same URL with a fresh free port nothing listens on, so the request can't connect.
            string receipt = Run(Record(new UriBuilder(Server.KeyInjectionUrl) { Port = FreePort() }.ToString()));
            Assert.Contains("<successfulRKI>FAILURE</successfulRKI>", receipt);
            // The unanswered request leaves no certificates for the device: the run stops there.
            Assert.Contains("JumpStart - Send Certificate", receipt);
            // Only the two queued commands went out through sendCommand.
            Assert.Equal(2, StandInDevice.Sent.Count(f => f.Route == "sendCommand"));
        }

        /// <summary>A server on 127.0.0.1 that answers every request with this body.</summary>
        static HttpListener Page(string body)
        {
            HttpListener page = new HttpListener();
            page.Prefixes.Add("http://127.0.0.1:" + FreePort() + "/");
            page.Start();
            byte[] data = Encoding.ASCII.GetBytes(body);
            // Serves the same body to every request until the listener is stopped; GetContext then
            // throws and the catch ends the thread.
            new Thread(() =>
            {
                try { while (true) { HttpListenerContext c = page.GetContext(); c.Response.OutputStream.Write(data, 0, data.Length); c.Response.Close(); } }
                catch { }
            }) { IsBackground = true }.Start();
            return page;
        }

        [Fact]
        public void MarkupAndAmpersandsFromTheServerStillGiveAFailureReceipt()
        {
            // A body that is not XML and has a bare ampersand still yields a receipt naming the
            // stage reached.
            using (HttpListener page = Page("<html><body>Bad gateway & proxy</body></html>"))
            {
                QueueDevice(false);
                Assert.Contains("JumpStart - Send Certificate", Run(Record(page.Prefixes.First())));
            }
            // A well-formed failure response: its TextResponse appears in the receipt with the
            // entity still escaped.
            using (HttpListener page = Page("<DeviceResponse><CmdStatus>FAILURE</CmdStatus><Stage>S1</Stage><TextResponse>Kiosk &amp; key unknown</TextResponse></DeviceResponse>"))
            {
                QueueDevice(false);
                Assert.Contains("S1  Command Receipt  No CEK.  Kiosk &amp; key unknown", Run(Record(page.Prefixes.First())));
            }
        }

        [Fact]
        public void ExceptionInTheRunClearsTheUpdateFlag()
        {
            twsRecord record = Record();
            record.kioskNumber = null;
            QueueDevice(false);
            // Still success, since the null kiosk number throws only later in the run; the next
            // line polls up to 60 s.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_processRKI_TWS(record, ""));
            // The flag is set while the device answers its two commands; the missing kiosk number then throws.
            Assert.True(SpinWait.SpinUntil(() => StandInDevice.Sent.Count(f => f.Route == "sendCommand") == 2 && !IDTechComm.currentComm("").rkiUpdate, 60000));
        }
    }
}
