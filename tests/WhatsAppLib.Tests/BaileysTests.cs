/*
 * Runs the Baileys client against a local gateway process that the Gateway fixture starts once for
 * the test class. Each test uses its own tenant name, so the sessions that the shared gateway
 * holds do not clash. Link plays the phone: it waits for Connect to set baileys.qr, posts that
 * code to the scan route, then awaits Connect. Tests read the state through Check's "Code",
 * expecting 0 with no session, 2 while a QR waits and 1 once READY.
 */
using System.Diagnostics;
using WhatsApp;
using Xunit;

namespace WhatsAppLib.Tests
{
    // Starts the built stand-in gateway on a free 127.0.0.1 port and stops it when the tests end.
    public sealed class Gateway : IDisposable
    {
        public const string Key = "test-key";
        private readonly Process _server;
        public string Url { get; }

        public Gateway()
        {
            // Port 0 lets the OS choose a free port, and the real URL is read from the server's
            // output.
            _server = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"BaileysServer.dll --urls http://127.0.0.1:0 --ApiKey {Key}")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardOutput = true,
                },
            };
            var listening = new TaskCompletionSource<string>();
            _server.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null && e.Data.Contains("Now listening on: ")) listening.TrySetResult(e.Data.Split(": ")[1]);
            };
            _server.Start();
            // OutputDataReceived fires only after asynchronous reading is begun.
            _server.BeginOutputReadLine();
            if (!listening.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("the stand-in gateway did not start");
            Url = listening.Task.Result;
        }

        public void Dispose() => _server.Kill();
    }

    public class BaileysTests : IClassFixture<Gateway>
    {
        private readonly Gateway _gateway;

        public BaileysTests(Gateway gateway) => _gateway = gateway;

        private Baileys Tenant(string name, string key = Gateway.Key) => new Baileys(_gateway.Url, name, key);

        private static async Task<int> Code(Baileys baileys) => (int)(await baileys.Check())["Code"];

        private static async Task QrShown(Baileys baileys)
        {
            // Polls at most 100 times, 100 ms apart, and returns quietly if no QR appears, leaving
            // the failure to later asserts.
            for (var tries = 0; baileys.qr == "" && tries < 100; tries++) await Task.Delay(100);
        }

        // Plays the phone: scans the QR that the tenant's Connect shows, then waits for Connect to end.
        private async Task<string> Link(Baileys baileys, Task<string> connect)
        {
            await QrShown(baileys);
            using var phone = new HttpClient();
            phone.DefaultRequestHeaders.Add("x-api-key", Gateway.Key);
            // The scan succeeds only while the session shows this QR; its reply is unchecked, so a
            // failed scan surfaces as Connect's timeout below.
            await phone.PostAsync($"{_gateway.Url}/tenants/{baileys.ClientID}/session/scan?qr={baileys.qr}", null);
            // Throws TimeoutException if Connect has not ended within 30 seconds.
            return await connect.WaitAsync(TimeSpan.FromSeconds(30));
        }

        private async Task<Baileys> Linked(string name)
        {
            var baileys = Tenant(name);
            await baileys.Validate_Key();
            await Link(baileys, baileys.Connect());
            return baileys;
        }

        [Fact]
        public async Task Validate_Key_accepts_the_right_key_and_reports_401_for_a_wrong_one()
        {
            var baileys = Tenant("shop-key");
            Assert.Equal("✅ Response:", await baileys.Validate_Key());
            Assert.Equal("shop-key", baileys.ClientID);

            // The gateway answers any request with a wrong x-api-key with 401.
            Assert.StartsWith("❌ Error: 401", await Tenant("shop-key", "wrong").Validate_Key());
        }

        [Fact]
        public async Task Connect_shows_the_QR_and_ends_READY_once_it_is_scanned()
        {
            var baileys = Tenant("shop-connect");
            await baileys.Validate_Key();
            // No session exists yet, so the status route reports DISCONNECTED.
            Assert.Equal(0, await Code(baileys));

            var connect = baileys.Connect();
            await QrShown(baileys);
            Assert.Equal(2, await Code(baileys));
            var qr = baileys.qr;

            Assert.Equal(qr, await Link(baileys, connect));
            Assert.True(baileys.ConnectionStatus);
            Assert.Equal("READY", baileys.ConnectionStatusDesc);
            Assert.Equal(1, await Code(baileys));
        }

        [Fact]
        public async Task SendMessage_and_SendFile_deliver_while_READY_and_a_missing_file_fails()
        {
            var baileys = await Linked("shop-send");
            var pdf = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
            File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
            try
            {
                Assert.True(await baileys.SendMessage("+966500000000", "hello"));
                Assert.True(await baileys.SendFile("+966500000000", pdf, "invoice"));
                // A missing file gives false rather than an exception.
                Assert.False(await baileys.SendFile("+966500000000", pdf + ".missing", "invoice"));
            }
            finally
            {
                File.Delete(pdf);
            }
        }

        [Fact]
        public async Task Logout_ends_the_session()
        {
            var baileys = await Linked("shop-logout");
            Assert.True(await baileys.Logout());
            // Logout removed the session, so the status is DISCONNECTED again and sending fails.
            Assert.Equal(0, await Code(baileys));
            Assert.False(await baileys.SendMessage("+966500000000", "hello"));

            // Connecting again shows the new session's QR, not the old one.
            var oldQr = baileys.qr;
            var connect = baileys.Connect();
            await QrShown(baileys);
            // Start after logout makes a new session with a fresh random QR.
            Assert.NotEqual(oldQr, baileys.qr);
            await Link(baileys, connect);
        }
    }
}
