// A stand-in of the game's online server for running the game here (not the server itself). It answers
// the routes that OnlineAccount calls, keeps accounts, houses, mailboxes and market listings in memory,
// and forgets them all when it stops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rallefen.Server
{
    /// <summary>An account: its sign-in pair, its house (null before the first PUT /partida) and its mailbox.</summary>
    sealed class Account
    {
        public int id;
        public string user;
        public string pin;
        public string name;
        public long created;
        public long seen;
        public string data;
        public int version;
        public readonly List<JObject> mailbox = new List<JObject>();
    }

    /// <summary>A listing on the player market.</summary>
    sealed class Offer
    {
        public int id;
        public Account seller;
        public string item;
        public int qty;
        public int unitPrice;
        public long created;
    }

    /// <summary>One request: the caller (null without a known token), its token, the id in the route and the body.</summary>
    sealed class Ask
    {
        public Account me;
        public string token;
        public int id;
        public JObject body;
    }

    /// <summary>One answer: the status code and the JSON object, none for 204.</summary>
    sealed class Reply
    {
        public int code;
        public JObject json;
    }

    static class Program
    {
        // The same shapes as Accounts.Check in the core.
        static readonly Regex UserShape = new Regex("^[\\p{L}\\p{N}_.-]{3,16}\\z");
        static readonly Regex PinShape = new Regex("^[0-9]{4}\\z");

        static readonly List<Account> accounts = new List<Account>();
        static readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        static readonly List<Offer> offers = new List<Offer>();
        static int nextAccount = 1, nextLetter = 1, nextOffer = 1;

        /// <summary>The routes, with "{id}" for a number in the second place. Only the first two need no token.</summary>
        static readonly Dictionary<string, Func<Ask, Reply>> routes = new Dictionary<string, Func<Ask, Reply>>
        {
            ["POST /cuentas/registro"] = Register,
            ["POST /cuentas/entrar"] = SignIn,
            ["GET /cuentas/yo"] = a => Ok(200, new JObject { ["user"] = UserOf(a.me) }),
            ["DELETE /cuentas/yo"] = DeleteAccount,
            ["POST /cuentas/salir"] = a => { tokens.Remove(a.token); return Ok(204, null); },
            ["GET /partida"] = GetHouse,
            ["PUT /partida"] = PutHouse,
            ["GET /vecinos"] = Neighbours,
            ["GET /vecinos/{id}/casa"] = NeighbourHouse,
            ["POST /vecinos/{id}/envio"] = SendLetter,
            ["GET /buzon"] = a => Ok(200, new JObject { ["cartas"] = new JArray(a.me.mailbox) }),
            ["POST /buzon/recibido"] = MailTaken,
            ["GET /mercado"] = Market,
            ["POST /mercado"] = List,
            ["DELETE /mercado/{id}"] = Withdraw,
            ["POST /mercado/{id}/comprar"] = Buy,
        };

        static readonly object gate = new object();

        static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--port");
            int port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 5080;
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            WebApplication app = builder.Build();
            app.Run(Serve);
            app.Start();
            Console.WriteLine("Servidor de prueba escuchando en http://127.0.0.1:" + port);
            app.WaitForShutdown();
        }

        static async Task Serve(HttpContext ctx)
        {
            string text;
            using (StreamReader reader = new StreamReader(ctx.Request.Body, Encoding.UTF8)) text = await reader.ReadToEndAsync();
            Reply r;
            // One request at a time, so the state needs no other locks.
            lock (gate)
            {
                try
                {
                    r = Handle(ctx.Request.Method, ctx.Request.Path.Value ?? "", ctx.Request.Headers.Authorization.ToString(), text);
                }
                catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException
                    || e is InvalidCastException || e is OverflowException)
                {
                    r = Error(400, "Petición no válida");
                }
            }
            ctx.Response.StatusCode = r.code;
            if (r.json == null) return;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(r.json.ToString(Formatting.None), Encoding.UTF8);
        }

        static Reply Handle(string method, string route, string auth, string text)
        {
            string[] path = route.Trim('/').Split('/');
            Ask a = new Ask();
            if (path.Length > 1 && int.TryParse(path[1], out a.id)) path[1] = "{id}";
            string key = method + " /" + string.Join("/", path);
            if (!routes.TryGetValue(key, out Func<Ask, Reply> run)) return Error(404, "No existe esa ruta");
            if (auth.StartsWith("Bearer ")) a.token = auth.Substring(7);
            if (a.token != null) tokens.TryGetValue(a.token, out a.me);
            if (a.me == null && key != "POST /cuentas/registro" && key != "POST /cuentas/entrar")
                return Error(401, "Sin sesión: vuelve a entrar");
            if (a.me != null) a.me.seen = Now();
            a.body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            return run(a);
        }

        // ----- Cuentas -----

        static Reply Register(Ask a)
        {
            string user = ((string)a.body["user"] ?? "").Trim(), pin = (string)a.body["pin"];
            if (!UserShape.IsMatch(user)) return Error(400, "El usuario necesita de 3 a 16 letras o números");
            if (pin == null || !PinShape.IsMatch(pin)) return Error(400, "El PIN son 4 números");
            if (accounts.Any(x => string.Equals(x.user, user, StringComparison.OrdinalIgnoreCase)))
                return Error(409, "Ese usuario ya existe");
            Account me = new Account { id = nextAccount++, user = user, pin = pin, name = user, created = Now(), seen = Now() };
            accounts.Add(me);
            return Ok(201, new JObject { ["token"] = NewToken(me), ["user"] = UserOf(me) });
        }

        static Reply SignIn(Ask a)
        {
            string user = ((string)a.body["user"] ?? "").Trim(), pin = (string)a.body["pin"];
            Account me = accounts.Find(x => string.Equals(x.user, user, StringComparison.OrdinalIgnoreCase) && x.pin == pin);
            if (me == null) return Error(401, "Usuario o PIN incorrectos");
            me.seen = Now();
            return Ok(200, new JObject { ["token"] = NewToken(me), ["user"] = UserOf(me) });
        }

        /// <summary>The account goes with its house, its mailbox, its sessions and its listings.</summary>
        static Reply DeleteAccount(Ask a)
        {
            if ((string)a.body["pin"] != a.me.pin) return Error(403, "El PIN no es correcto");
            accounts.Remove(a.me);
            foreach (string t in tokens.Where(kv => kv.Value == a.me).Select(kv => kv.Key).ToList()) tokens.Remove(t);
            offers.RemoveAll(o => o.seller == a.me);
            return Ok(204, null);
        }

        // ----- Partida -----

        static Reply GetHouse(Ask a)
        {
            if (a.me.data == null) return Error(404, "Todavía no tienes casa en la cuenta");
            return Ok(200, new JObject { ["data"] = a.me.data, ["version"] = a.me.version });
        }

        /// <summary>The house is kept only when the caller knew the stored version (0 before the first one).</summary>
        static Reply PutHouse(Ask a)
        {
            string data = (string)a.body["data"];
            if (data == null) return Error(400, "Falta la casa");
            JObject.Parse(data);
            if ((int?)a.body["version"] != a.me.version) return Error(409, "Tu casa cambió en otro PC");
            a.me.data = data;
            a.me.version++;
            return Ok(200, new JObject { ["version"] = a.me.version });
        }

        // ----- Vecinos y buzón -----

        static Reply Neighbours(Ask a)
        {
            JArray list = new JArray();
            foreach (Account x in accounts.Where(x => x != a.me))
            {
                JObject v = new JObject { ["id"] = x.id, ["name"] = x.name, ["created"] = x.created, ["seen"] = x.seen };
                if (x.data != null) v["house"] = Summary(JObject.Parse(x.data));
                list.Add(v);
            }
            return Ok(200, new JObject { ["vecinos"] = list });
        }

        /// <summary>What the neighbour list shows of a saved GameState: its cats, its rooms, the cookies in its
        /// jars, the meals in its feeders (and in a pantry not yet moved into them) and what it asks for.</summary>
        static JObject Summary(JObject s)
        {
            JArray modules = s["modules"] as JArray ?? new JArray();
            List<JToken> items = modules.SelectMany(m => m["items"] as JArray ?? new JArray()).ToList();
            JObject pantry = s["pantry"] as JObject ?? new JObject();
            return new JObject
            {
                ["cats"] = (s["cats"] as JArray)?.Count ?? 0,
                ["rooms"] = modules.Count,
                ["jar"] = (int)Math.Floor(items.Sum(i => (double?)i["jar"] ?? 0)),
                ["meals"] = items.Sum(i => (int?)i["servings"] ?? 0) + pantry.Properties().Sum(p => (int?)p.Value ?? 0),
                ["helpRequest"] = (string)s["helpRequest"],
            };
        }

        static Account Neighbour(Ask a) => accounts.Find(x => x.id == a.id && x != a.me);

        static Reply NeighbourHouse(Ask a)
        {
            Account x = Neighbour(a);
            if (x == null) return Error(404, "No existe ese vecino");
            if (x.data == null) return Error(404, "Todavía no tiene casa");
            return Ok(200, new JObject { ["data"] = x.data });
        }

        /// <summary>A letter to a neighbour's mailbox, with the fields of its kind.</summary>
        static Reply SendLetter(Ask a)
        {
            Account x = Neighbour(a);
            if (x == null) return Error(404, "No existe ese vecino");
            string kind = (string)a.body["kind"];
            JObject letter = new JObject { ["id"] = nextLetter, ["kind"] = kind, ["fromName"] = a.me.name };
            switch (kind)
            {
                case "regalo":
                    letter["cookies"] = (int?)a.body["cookies"] ?? 0;
                    break;
                case "ayuda":
                    letter["item"] = (string)a.body["item"];
                    letter["qty"] = (int?)a.body["qty"] ?? 0;
                    break;
                case "sabotaje":
                    letter["attack"] = (string)a.body["attack"];
                    break;
                case "visita":
                    break;
                default:
                    return Error(400, "Esa carta no existe");
            }
            nextLetter++;
            x.mailbox.Add(letter);
            return Ok(201, new JObject { ["id"] = (int)letter["id"] });
        }

        static Reply MailTaken(Ask a)
        {
            HashSet<int> ids = new HashSet<int>((a.body["ids"] as JArray ?? new JArray()).Select(t => (int)t));
            a.me.mailbox.RemoveAll(l => ids.Contains((int)l["id"]));
            return Ok(204, null);
        }

        // ----- Mercado -----

        /// <summary>The listings of the other players.</summary>
        static Reply Market(Ask a)
        {
            JArray list = new JArray();
            foreach (Offer o in offers.Where(o => o.seller != a.me))
                list.Add(new JObject
                {
                    ["id"] = o.id, ["item"] = o.item, ["qty"] = o.qty, ["unitPrice"] = o.unitPrice,
                    ["sellerName"] = o.seller.name, ["created"] = o.created,
                });
            return Ok(200, new JObject { ["anuncios"] = list });
        }

        static Reply List(Ask a)
        {
            string item = (string)a.body["item"];
            int qty = (int?)a.body["qty"] ?? 0, unitPrice = (int?)a.body["unitPrice"] ?? 0;
            if (string.IsNullOrEmpty(item) || qty < 1 || unitPrice < 1) return Error(400, "Anuncio no válido");
            Offer o = new Offer { id = nextOffer++, seller = a.me, item = item, qty = qty, unitPrice = unitPrice, created = Now() };
            offers.Add(o);
            return Ok(201, new JObject { ["id"] = o.id });
        }

        static Reply Withdraw(Ask a)
        {
            Offer o = offers.Find(x => x.id == a.id);
            if (o == null) return Error(404, "Ese anuncio ya no está");
            if (o.seller != a.me) return Error(403, "Ese anuncio no es tuyo");
            offers.Remove(o);
            return Ok(200, new JObject());
        }

        /// <summary>The units leave the listing, and the mailboxes tell both sides: the buyer pays and gets the items
        /// by a "compra" letter, the seller gets the cookies by a "venta" letter.</summary>
        static Reply Buy(Ask a)
        {
            Offer o = offers.Find(x => x.id == a.id);
            if (o == null) return Error(404, "Ese anuncio ya no está");
            if (o.seller == a.me) return Error(400, "Ese anuncio es tuyo");
            int qty = (int?)a.body["qty"] ?? 0;
            if (qty < 1) return Error(400, "Cantidad no válida");
            if (qty > o.qty) return Error(409, "No quedan tantas unidades");
            o.qty -= qty;
            if (o.qty == 0) offers.Remove(o);
            long cookies = (long)qty * o.unitPrice;
            a.me.mailbox.Add(new JObject
            {
                ["id"] = nextLetter++, ["kind"] = "compra", ["fromName"] = o.seller.name,
                ["listing"] = o.id, ["item"] = o.item, ["qty"] = qty, ["cookies"] = cookies,
            });
            o.seller.mailbox.Add(new JObject
            {
                ["id"] = nextLetter++, ["kind"] = "venta", ["fromName"] = a.me.name,
                ["listing"] = o.id, ["item"] = o.item, ["qty"] = qty, ["cookies"] = cookies,
            });
            return Ok(201, new JObject { ["qty"] = o.qty });
        }

        // ----- Detalles -----

        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static JObject UserOf(Account me) => new JObject { ["usuario"] = me.user, ["name"] = me.name };

        static string NewToken(Account me)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = me;
            return token;
        }

        static Reply Ok(int code, JObject json) => new Reply { code = code, json = json };

        static Reply Error(int code, string text) => new Reply { code = code, json = new JObject { ["error"] = text } };
    }
}
