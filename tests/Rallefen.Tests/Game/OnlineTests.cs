/*
 * Runs online flows against a server process and the built Play example. The OnlineServer fixture
 * takes the server URL from RALLEFEN_SERVER, or else starts the server DLL on a free loopback port
 * and kills it on dispose. Each test makes fresh random users and runs one or more Play sessions,
 * each with its own data folder and a scripted input of clicks, typing, keys and waits. It then
 * reads the save, PlayerPrefs and social log files those sessions wrote, and calls the server's
 * HTTP routes directly with bearer tokens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>The server stand-in the online tests talk to: the one .ci/run started (RALLEFEN_SERVER), else one
    /// started here on a free port of 127.0.0.1 and stopped after.</summary>
    public sealed class OnlineServer : IDisposable
    {
        /// <summary>
        /// Found once, when the type is first used, by walking up from the test binaries.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public string Url { get; }
        readonly Process server;

        public OnlineServer()
        {
            Url = Environment.GetEnvironmentVariable("RALLEFEN_SERVER");
            // With the variable set, no process is started, so `server` stays null and Dispose
            // does nothing.
            if (!string.IsNullOrEmpty(Url)) return;
            // Binding port 0 lets the OS choose a free port. It is read and released here, then
            // passed to the server on its command line.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Repo, "stubs/server/bin/Debug/net10.0/Rallefen.Server.dll")}\" --port {port}")
                { RedirectStandardOutput = true, UseShellExecute = false });
            // Reads the server's first output line only to wait for it before any test uses Url.
            server.StandardOutput.ReadLine();   // listening
            Url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            if (server == null) return;
            server.Kill();
            server.WaitForExit();
        }

        static string FindRepo()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Rallefen.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>The online jobs: the built start example runs as the player's process with -servidor, one data
    /// folder per player, and the player's input on its standard input.</summary>
    [Collection("Game")]
    public class OnlineTests : IClassFixture<OnlineServer>
    {
        /// <summary>
        /// Input script for the age screen. Each date field is clicked and typed into, then
        /// "Continuar" is clicked.
        /// </summary>
        const string AgeGate = "click DD\ntype 01\nclick MM\ntype 01\nclick AAAA\ntype 1990\nclick Continuar\n";
        /// <summary>
        /// One PIN shared by every user the tests create.
        /// </summary>
        const string Pin = "1234";
        /// <summary>
        /// One HttpClient is reused for every direct server call.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        readonly OnlineServer server;

        public OnlineTests(OnlineServer server) { this.server = server; }

        [Fact]
        public void SignUpSignOutAndSignInOnAnotherPc()
        {
            string ana = NewUser(), pcA = Playing.NewDataDir(), pcB = Playing.NewDataDir();
            string shown = Play(pcA, AgeGate + Form("Crear cuenta", ana, "Crear la cuenta") + "click Guardar ahora en mi cuenta\nclick Salir de la cuenta\nwait 60\n");
            Assert.Contains("Saliste de la cuenta", shown);
            // Signing out must clear the stored token in that folder's PlayerPrefs.
            Assert.Equal("", (string)Prefs(pcA)["gk.online.token"]);
            // Asks the server, with a fresh token, which version of the house the account holds.
            int version = (int)Ask("GET", "/partida", Token(ana))["version"];
            Assert.True(version >= 2);                                     // the house went up before leaving

            Play(pcB, AgeGate + Form("Entrar", ana, "Entrar") + "click Guardar ahora en mi cuenta\n");
            Assert.Equal(ana, (string)Prefs(pcB)["gk.online.user"]);
            Assert.Equal(version + 2, (int)Prefs(pcB)["gk.online.version"]);   // took the account's house, saved it once, and once more on quit
            Delete(ana);
        }

        [Fact]
        public void TheHouseGoesUpEachMinuteAndANewerOneComesBackOnStart()
        {
            string ana = NewUser(), pcA = Playing.NewDataDir(), pcB = Playing.NewDataDir();
            // Waiting 3700 frames keeps the session open long enough for the timed upload, before
            // closing adds another.
            Play(pcA, AgeGate + Form("Crear cuenta", ana, "Crear la cuenta")
                + "click Guardar ahora en mi cuenta\nclick Volver\nclick Continuar\nwait 3700\n");
            // sign-up 1, "Guardar ahora" 2, a minute in the house 3, closing the game 4
            Assert.Equal(4, (int)Ask("GET", "/partida", Token(ana))["version"]);

            Play(pcB, AgeGate + Form("Entrar", ana, "Entrar") + "click Guardar ahora en mi cuenta\nclick Volver\nclick Continuar\nclick Saltar tutorial\nwait 60\n");
            // The first PC's own file still shows tutorial 0. A later -1 there can only come from
            // the house the second PC uploaded.
            Assert.Equal(0, (int)Save(pcA)["tutorial"]);

            Play(pcA, "click Menú\nwait 300\n");                          // the dock folds once the tutorial is over
            Assert.Equal(-1, (int)Save(pcA)["tutorial"]);                  // the first PC took the newer house
            Delete(ana);
        }

        [Fact]
        public void TheSecondSeesTheFirstGetsItsGiftAndBuysItsListing()
        {
            string ana = NewUser(), bea = NewUser(), pcA = Playing.NewDataDir(), pcB = Playing.NewDataDir();
            Play(pcA, AgeGate + Form("Crear cuenta", ana, "Crear la cuenta") + "click Guardar ahora en mi cuenta\nclick Volver\nclick Continuar\n"
                + "key M\nwait 10\nat 960 199\nat 787 379\nat 1493 503\nat 1493 503\nat 1493 503\nat 1375 628\nwait 600\n"); // Vender, planks, ×4, publish
            // Single requires exactly one listing of the player's own.
            JObject listing = (JObject)Save(pcA)["market"]["mine"].Single();
            Assert.True((int)listing["serverId"] > 0);
            // Price is the quantity times the unit price. For example, 4 planks at 3 give 12.
            int units = (int)listing["qty"], price = units * (int)listing["unitPrice"];

            Play(pcB, AgeGate + Form("Crear cuenta", bea, "Crear la cuenta") + "click Guardar ahora en mi cuenta\nclick Volver\nclick Continuar\n");
            // Signing up the second user must show the first as a neighbour in its friends list.
            Assert.Contains(Save(pcB)["friends"], f => (string)f["name"] == ana && (bool)f["neighbour"]);

            Play(pcA, "click Amigos\nwait 600\nkey G\nwait 10\nclick 50\nwait 600\n");   // the gift disc on the newest neighbour's card
            Assert.Contains("Regalaste 50 cookies a " + bea, Log(pcA));

            Play(pcB, "click Amigos\nwait 600\nkey M\nwait 600\nat 465 503\nclick Máx\nclick Comprar\nwait 600\n");  // the first offer: the player's
            JObject b = Save(pcB);
            Assert.Contains(ana + " te regaló 50 cookies (lo trajo la mafia)", Log(pcB));
            Assert.Equal(10 + units, (int)b["inventory"]["plank"]);
            // With units 4 and price 12, the buyer ends with 500 + 50 - 12 = 538 cookies and 10 +
            // 4 planks.
            Assert.Equal(500 + 50 - price, (double)b["cookies"]);

            Play(pcA, "click Amigos\nwait 600\n");
            JObject a = Save(pcA);
            Assert.Contains(bea + " compró tus " + units + " Tablón: +" + price + " cookies", Log(pcA));
            Assert.Equal(500 - 50 + price, (double)a["cookies"]);
            // Sold out, the listing must be gone from the seller's own market list.
            Assert.Empty((JArray)a["market"]["mine"]);
            Delete(ana); Delete(bea);
        }

        [Fact]
        public void HelpAndVisitsReachTheNeighbourAndASabotageLetterIsTaken()
        {
            string ana = NewUser(), bea = NewUser(), pcA = Playing.NewDataDir(), pcB = Playing.NewDataDir();
            Play(pcA, AgeGate + Form("Crear cuenta", ana, "Crear la cuenta") + "click Guardar ahora en mi cuenta\n");
            Play(pcB, AgeGate + Form("Crear cuenta", bea, "Crear la cuenta") + "click Guardar ahora en mi cuenta\nclick Volver\nclick Continuar\n"
                + "key G\nwait 10\nclick x5\nwait 600\nat 286 503\nclick Volver a casa (Esc)\nwait 600\n");  // help with 5 planks; the visit disc, and home
            Assert.Equal(5, (int)Save(pcB)["inventory"]["plank"]);

            // Finds the first user's id among the second user's neighbours, then sends the
            // sabotage straight through the server route.
            JObject neighbour = (JObject)Ask("GET", "/vecinos", Token(bea))["vecinos"].First(v => (string)v["name"] == ana);
            Ask("POST", "/vecinos/" + neighbour["id"] + "/envio", Token(bea), new JObject { ["kind"] = "sabotaje", ["attack"] = "dirt" });
            Play(pcA, "click Amigos\nwait 600\n");
            string log = Log(pcA);
            Assert.Contains(bea + " te ayudó con 5 Tablón (lo trajo la mafia)", log);
            Assert.Contains(bea + " visitó tu casa", log);
            Assert.Contains(bea + " intentó sabotearte, pero tu casa es nueva y la mafia la protege", log);
            // The five planks of help arrive through the social log, on top of the amount the
            // first user already held.
            Assert.Equal(15, (int)Save(pcA)["inventory"]["plank"]);
            Delete(ana); Delete(bea);
        }

        [Fact]
        public void AListingIsWithdrawnFromThePlayersMarket()
        {
            string ana = NewUser(), bea = NewUser(), pcA = Playing.NewDataDir();
            Play(pcA, AgeGate + Form("Crear cuenta", ana, "Crear la cuenta") + "click Guardar ahora en mi cuenta\nclick Volver\nclick Continuar\n"
                + "key M\nwait 10\nat 960 199\nat 621 379\nat 1375 628\nwait 600\nat 1194 199\nwait 10\nat 547 305\nwait 600\n"); // publish 1 plank; Mis anuncios, withdraw
            JObject a = Save(pcA);
            Assert.Empty((JArray)a["market"]["mine"]);
            Assert.Equal(10, (int)a["inventory"]["plank"]);
            // The second user is made directly on the server only to read the market with a token.
            Ask("POST", "/cuentas/registro", null, new JObject { ["user"] = bea, ["pin"] = Pin });
            // The withdrawn listing must no longer be offered to others.
            Assert.DoesNotContain(Ask("GET", "/mercado", Token(bea))["anuncios"], l => (string)l["sellerName"] == ana);
            Delete(ana); Delete(bea);
        }

        // ----- helpers -----

        static string NewUser() => "t" + Guid.NewGuid().ToString("N").Substring(0, 7);

        /// <summary>
        /// Script lines that open the given tab, fill the user and PIN fields, and press the given
        /// button.
        /// </summary>
        static string Form(string tab, string user, string button) =>
            $"click {tab}\nclick account_user\ntype {user}\nclick account_pin\ntype {Pin}\nclick {button}\n";

        /// <summary>Runs the start example as the player's process; returns what its last frame showed.</summary>
        string Play(string dataDir, string input)
        {
            string dll = Path.Combine(OnlineServer.Repo, "examples/Play/bin/Debug/net10.0/Play.dll");
            // The session runs a fixed 300 frames unless the script's waits extend it.
            // RALLEFEN_DATA points it at this player's folder.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{dll}\" -servidor {server.Url} --frames 300")
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.Environment["RALLEFEN_DATA"] = dataDir;
            using (Process p = Process.Start(start))
            {
                // Standard error is drained in the background before input is written, so a full
                // error pipe cannot stall the process while standard output is read.
                Task<string> errors = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                // Closing standard input ends the script, so the process sees no more commands.
                p.StandardInput.Close();
                string shown = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit fails the test, with the error text and the shown output as the
                // message.
                Assert.True(p.ExitCode == 0, errors.Result + shown);
                return shown;
            }
        }

        static JObject Save(string dataDir) => JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "rallefen-save.json")));

        static JObject Prefs(string dataDir) => JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "PlayerPrefs.json")));

        /// <summary>
        /// Joins the save's socialLog entries into one string, one per line, for Contains checks.
        /// </summary>
        static string Log(string dataDir) => string.Join("\n", Save(dataDir)["socialLog"].Select(l => (string)l));

        /// <summary>Asks the server as a client does; the answer's object, or an empty one.</summary>
        JObject Ask(string method, string route, string token, JObject body = null)
        {
            HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), server.Url + route);
            if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
            if (body != null) req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            // Sends synchronously. An empty body gives an empty object, and any other body must
            // parse as a JSON object.
            string text = http.Send(req).Content.ReadAsStringAsync().Result;
            return text.Length > 0 ? JObject.Parse(text) : new JObject();
        }

        /// <summary>
        /// Signs in again on each call and returns the token the server hands back.
        /// </summary>
        string Token(string user) => (string)Ask("POST", "/cuentas/entrar", null, new JObject { ["user"] = user, ["pin"] = Pin })["token"];

        /// <summary>Leaves the shared server with no accounts of this test, so the next one's neighbours are its own.</summary>
        void Delete(string user) => Ask("DELETE", "/cuentas/yo", Token(user), new JObject { ["pin"] = Pin });
    }
}
