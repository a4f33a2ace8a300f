using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Rallefen.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Rallefen.Game
{
    /// <summary>
    /// La cuenta online: guardar la casa en el servidor y visitarla desde otro PC (2026-07-14).
    /// Al abrir, si la cuenta tiene una casa más nueva que la del PC, se cambia a ella; si este PC va
    /// por delante (jugó sin conexión), gana él y manda su casa. Cada minuto, si ha cambiado, la casa se lleva al servidor.
    /// Lo que viaja es la misma casa que ya se guarda en el PC, así que la cuenta es solo la custodia:
    /// borrarla no borra nada de este PC, y sin conexión Rallefen se juega igual.
    /// </summary>
    public sealed class OnlineAccount : MonoBehaviour
    {
        public const string DefaultServer = "https://servidor.example/rallefen/servidor";
        const float PushEvery = 60f;

        /// <summary>Los anuncios del mercado online que están a la venta, menos los tuyos (2026-07-15).</summary>
        public IReadOnlyList<Listing> MarketOffers => marketOffers;

        GameBootstrap game;
        string server;
        /// <summary>
        /// The first upload waits a full minute, while the first social round starts after about 3
        /// seconds.
        /// </summary>
        float pushIn = PushEvery;
        float socialIn = 3f;
        string lastPushed;
        bool offlineTold;
        bool quitPushed;
        readonly Queue<Letter> outbox = new Queue<Letter>();
        /// <summary>Anuncios por publicar y por retirar, en orden (2026-07-15). El mercado del PC va por delante.</summary>
        readonly Queue<Listing> toList = new Queue<Listing>();
        readonly Queue<Listing> toWithdraw = new Queue<Listing>();
        /// <summary>Lo que se lista de otros: no es mercado de este PC.</summary>
        readonly List<Listing> marketOffers = new List<Listing>();
        /// <summary>
        /// Set far in the past so the first market request is never held back by the 15-second gap.
        /// </summary>
        float marketFetchedAt = -999f;
        bool marketWanted;

        /// <summary>
        /// This throws InvalidCastException if the game's backend is anything other than
        /// LocalBackend.
        /// </summary>
        LocalBackend Local => (LocalBackend)game.Backend;

        public string Token { get; private set; }
        public string User { get; private set; }
        public string Name { get; private set; }
        public int Version { get; private set; }
        public bool Busy { get; private set; }
        public string Status { get; private set; }
        public bool SignedIn => !string.IsNullOrEmpty(Token);

        const float SocialEvery = 60f;
        /// <summary>Cuenta las rondas sociales: los vecinos se renuevan una ronda sí y otra no.</summary>
        int socialRound;

        /// <summary>Abrir el mercado pasa por aquí para traer los anuncios de otros, que no están en ningún local (2026-07-15).</summary>
        public void WantMarket() { marketWanted = true; }

        public void Init(GameBootstrap g, string[] args)
        {
            game = g;
            int i = Array.IndexOf(args, "-servidor");
            // The address after "-servidor" is used only if a value follows the flag. The trailing
            // slash is trimmed because every route starts with "/".
            server = (i >= 0 && i + 1 < args.Length ? args[i + 1] : DefaultServer).TrimEnd('/');
            if (GameSettings.Persist)
            {
                Token = PlayerPrefs.GetString("gk.online.token", "");
                User = PlayerPrefs.GetString("gk.online.user", "");
                Name = PlayerPrefs.GetString("gk.online.name", "");
                Version = PlayerPrefs.GetInt("gk.online.version", 0);
            }
            // Salir a Windows (2026-07-14): con cuenta, la casa va al servidor antes de cerrar,
            // esperando como mucho 6 segundos.
            Application.wantsToQuit += WantsToQuit;
            // Cartas a otras casas: con cuenta salen por el servidor (2026-07-14).
            Local.LetterOut += l => { if (SignedIn) outbox.Enqueue(l); };
            // Anuncios al mercado online: se publican o retiran en la próxima ronda, casi enseguida (2026-07-15).
            Local.ListingOut += l => { toList.Enqueue(l); socialIn = Mathf.Min(socialIn, 0.3f); };
            // Listings queue even without a session. Forget empties both queues and clears their
            // pending flags.
            Local.WithdrawOut += l => { toWithdraw.Enqueue(l); socialIn = Mathf.Min(socialIn, 0.3f); };
            // Mercado online (2026-07-15): con sesión, el mercado de esta casa es el de la cuenta.
            Local.OnlineMarket = SignedIn;
            Local.MarketResetPending();
            // Resume runs only with a stored token and never in demo, even when DemoOnline is set.
            if (SignedIn && !game.demo) StartCoroutine(Resume());
        }

        /// <summary>Entrar en casa de un vecino (2026-07-14, VecinosFase2.md): su casa se trae y se juega en este PC
        /// hasta que se sale, y nunca se guarda encima de la suya.</summary>
        public void VisitNeighbour(FriendState friend)
        {
            if (!SignedIn || friend == null || !friend.neighbour) return;
            StartCoroutine(Exclusive(VisitRoutine(friend)));
        }

        /// <summary>
        /// wantsToQuit is a static event. Unsubscribing keeps a destroyed component from being
        /// asked about quitting.
        /// </summary>
        void OnDestroy() { Application.wantsToQuit -= WantsToQuit; }

        public bool DemoOnline;

        bool Allowed => !game.demo || DemoOnline;

        void Update()
        {
            // All timers freeze while another routine holds Busy, while online play is not allowed
            // in demo, or during a visit.
            if (!SignedIn || Busy || !Allowed) return;
            if (game.VisitingFriend != null) return;
            pushIn -= Time.unscaledDeltaTime;
            // An upload uses up this frame. The social countdown resumes on the next frame, so the
            // two never start together.
            if (pushIn <= 0f) { pushIn = PushEvery; StartCoroutine(Push(false)); return; }
            socialIn -= Time.unscaledDeltaTime;
            // Opening the market forces a round, at most once every 15 seconds of real time.
            if (marketWanted && Time.unscaledTime - marketFetchedAt > 15f) socialIn = 0f; // ha abierto el mercado: mirar ya
            // Queued letters start a round at once when more than 5 seconds remain, so a letter
            // waits about 5 seconds at most.
            if (socialIn <= 0f || (outbox.Count > 0 && socialIn > 5f)) { socialIn = SocialEvery; StartCoroutine(Social()); }
        }

        /// <summary>El mercado del PC manda, y lo que se pone en él se publica al momento.</summary>
        IEnumerator SendListings()
        {
            foreach (Listing l in Local.MarketUnsent()) { Local.MarketSending(l); toList.Enqueue(l); }
            // The listing stays at the front until the server answers. With no connection it waits
            // for the next round, and a 401 ends the session. Any other answer, failure included,
            // removes it.
            while (SignedIn && toList.Count > 0)
            {
                Listing l = toList.Peek();
                long code = 0; JObject json = null;
                yield return Call("POST", "/mercado",
                    new { item = l.item, qty = l.qty, unitPrice = l.unitPrice }, true, (c, j) => { code = c; json = j; });
                if (code == 0) { Offline(code, json); yield break; }
                if (code == 401) { Expired(); yield break; }
                toList.Dequeue();
                if (code == 201)
                {
                    int id = (int)json["id"];
                    Local.MarketListed(l.id, id);
                }
                else
                {
                    Local.MarketListFailed(l.id);
                    game.Hud.Toast("El anuncio no se publicó: " + ErrorOf(code, json) + ". Vuelve a tu bolso", "warning");
                }
            }
        }

        IEnumerator SendWithdrawals()
        {
            while (SignedIn && toWithdraw.Count > 0)
            {
                Listing l = toWithdraw.Peek();
                long code = 0; JObject json = null;
                yield return Call("DELETE", "/mercado/" + l.serverId, null, true, (c, j) => { code = c; json = j; });
                if (code == 0) { Offline(code, json); yield break; }
                if (code == 401) { Expired(); yield break; }
                toWithdraw.Dequeue();
                // 404 es que ya no estaba: el anuncio se fue (lo compraron o lo retiraron de otro sitio).
                Local.MarketWithdrawn(l.serverId, code == 200 || code == 404);
                game.Hud.Toast(code == 200 || code == 404 ? "Anuncio retirado: vuelve a tu bolso" : ErrorOf(code, json),
                    code == 200 || code == 404 ? "bag" : "warning");
            }
        }

        IEnumerator RefreshMarket()
        {
            long code = 0; JObject json = null;
            yield return Call("GET", "/mercado", null, true, (c, j) => { code = c; json = j; });
            // The time and flag are reset even on failure, so a failing server is asked again only
            // after 15 seconds.
            marketFetchedAt = Time.unscaledTime;
            marketWanted = false;
            if (code == 401) { Expired(); yield break; }
            if (code != 200 || !(json?["anuncios"] is JArray list)) yield break;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Offers are cleared only once a valid list has arrived. On any error the previous
            // offers stay shown.
            marketOffers.Clear();
            foreach (JToken a in list)
            {
                int id = (int)a["id"];
                marketOffers.Add(new Listing
                {
                    id = "p" + id, serverId = id,
                    item = (string)a["item"], qty = (int)a["qty"], unitPrice = (int)a["unitPrice"],
                    seller = (string)a["sellerName"],
                    listedAt = game.State.gameHours - Math.Max(0, now - ((long?)a["created"] ?? now)) / 3600.0,
                });
            }
        }

        public void BuyListing(Listing offer, Action<string> done = null)
        {
            // A null offer passes 0 units, and the other overload reports the listing as gone
            // before it checks units.
            BuyListing(offer, offer != null ? offer.qty : 0, done);
        }

        /// <summary>done recibe el motivo o null, para el aviso del Centro de Cultura (2026-07-15).</summary>
        public void BuyListing(Listing offer, int units, Action<string> done = null)
        {
            // A serverId of 0 or below means the listing never reached the server.
            if (!SignedIn || offer == null || offer.serverId <= 0) { done?.Invoke("Ese anuncio ya no está"); return; }
            if (units < 1 || units > offer.qty) { done?.Invoke("Cantidad no disponible"); return; }
            // Widened to long because 50,000 units at 100,000 cookies is 5,000,000,000, past the
            // range of int.
            long total = (long)units * offer.unitPrice;
            if (game.State.cookies < total) { done?.Invoke("Te faltan " + (total - game.State.cookies) + " cookies"); return; }
            StartCoroutine(BuyRoutine(offer, units, done));
        }

        IEnumerator BuyRoutine(Listing offer, int units, Action<string> done)
        {
            long code = 0; JObject json = null;
            yield return Call("POST", "/mercado/" + offer.serverId + "/comprar", new { qty = units }, true, (c, j) => { code = c; json = j; });
            if (code == 201)
            {
                // The local copy shrinks at once. The forced refresh brings the server's count.
                offer.qty -= units;
                if (offer.qty <= 0) marketOffers.Remove(offer);
                // -100 makes the 15-second check in Update pass immediately.
                marketWanted = true; marketFetchedAt = -100f;
                socialIn = Mathf.Min(socialIn, 0.3f); // el buzón y el mercado se miran enseguida
                done?.Invoke(null);
                yield break;
            }
            if (code == 401) { Expired(); }
            // Failures also force a refresh, since a 404 or 409 means the shown offer is out of
            // date.
            marketWanted = true; marketFetchedAt = -100f;
            // After a 401 the session is already gone, but the caller still gets a reason.
            done?.Invoke(code == 409 || code == 404 ? "Alguien lo compró antes" : ErrorOf(code, json));
        }

        /// <summary>Una ronda social ahora mismo (2026-07-14, VecinosFase2.md): cartas, mercado, buzón y vecinos,
        /// que se renuevan en esta ronda.</summary>
        public void SocialNow(Action done)
        {
            if (!SignedIn) { done?.Invoke(); return; }
            // Resetting the counter makes this round one that renews neighbours.
            socialRound = 0;
            StartCoroutine(Exclusive(Social(), done));
        }

        IEnumerator Social()
        {
            if (!SignedIn || game.VisitingFriend != null) yield break;
            Busy = true;
            // Outgoing work goes before mail and market reads. Each step after the first is
            // skipped once a 401 has ended the session.
            yield return SendOutbox();
            if (SignedIn) yield return SendListings();
            if (SignedIn) yield return SendWithdrawals();
            if (SignedIn) yield return TakeMail();
            if (SignedIn && (marketWanted || game.Hud.Window == HudWindow.Market)) yield return RefreshMarket();
            // This is a post-increment: rounds 0, 2, 4 and so on renew neighbours, while rounds 1,
            // 3 and so on do not.
            if (SignedIn && socialRound++ % 2 == 0) yield return RenewNeighbours();
            Busy = false;
        }

        /// <summary>Se trae la lista de vecinos (2026-07-14, VecinosFase2.md). Pueden ser cuentas con casa o con solo
        /// un buzón.</summary>
        IEnumerator RenewNeighbours()
        {
            long code = 0; JObject json = null;
            yield return Call("GET", "/vecinos", null, true, (c, j) => { code = c; json = j; });
            if (code == 401) { Expired(); yield break; }
            if (code != 200 || !(json?["vecinos"] is JArray list)) yield break;
            List<NeighbourInfo> listed = new List<NeighbourInfo>();
            foreach (JToken v in list)
            {
                // Sin casa (vecino con solo un buzón): 1 cuarto, sin gatos, sin tarro ni raciones y sin pedir ayuda.
                JObject h = v["house"] as JObject;
                listed.Add(new NeighbourInfo
                {
                    id = (int)v["id"], name = (string)v["name"],
                    cats = (int?)h?["cats"] ?? 0, rooms = (int?)h?["rooms"] ?? 1,
                    jar = (int?)h?["jar"] ?? 0, meals = (int?)h?["meals"] ?? 0,
                    created = (long?)v["created"] ?? 0,
                    seen = (long?)v["seen"] ?? 0,
                    helpRequest = (string)h?["helpRequest"],
                });
            }
            // Durante una visita no se toca la lista, para no mezclarla con la casa visitada (2026-07-15)
            if (game.VisitingFriend == null)
                Local.SetNeighbours(listed, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        /// <summary>Las cartas de una vez, en orden (2026-07-14): cada una se queda en cola hasta que haya ido.</summary>
        IEnumerator SendOutbox()
        {
            while (SignedIn && outbox.Count > 0)
            {
                Letter l = outbox.Peek();
                // Each kind sends only its own fields. Any other kind sends the kind alone.
                object body = l.kind == "regalo" ? (object)new { kind = l.kind, cookies = l.cookies }
                    : l.kind == "ayuda" ? (object)new { kind = l.kind, item = l.item, qty = l.qty }
                    : l.kind == "sabotaje" ? (object)new { kind = l.kind, attack = l.attack }
                    : new { kind = l.kind };
                long code = 0; JObject json = null;
                yield return Call("POST", "/vecinos/" + l.account + "/envio", body, true, (c, j) => { code = c; json = j; });
                if (code == 0) { Offline(code, json); yield break; }
                if (code == 401) { Expired(); yield break; }
                // A letter leaves the queue only after the server gives an answer other than 401,
                // even a failing one.
                outbox.Dequeue();
                // Failed visit notices are dropped without a warning.
                if (code != 201 && l.kind != "visita") game.Hud.Toast("No llegó a " + l.to + ": " + ErrorOf(code, json), "warning");
            }
        }

        /// <summary>El buzón se mira en cada ronda (2026-07-14): las cartas de fuera llegan a la casa de este PC.</summary>
        IEnumerator TakeMail()
        {
            long code = 0; JObject json = null;
            yield return Call("GET", "/buzon", null, true, (c, j) => { code = c; json = j; });
            if (code == 401) { Expired(); yield break; }
            // During a visit the mail is neither applied nor acknowledged. An empty box skips the
            // save and the push.
            if (code != 200 || !(json?["cartas"] is JArray list) || list.Count == 0 || game.VisitingFriend != null) yield break;
            List<string> said = new List<string>();
            List<int> taken = new List<int>();
            foreach (JToken m in list)
            {
                int id = (int)m["id"];
                Local.ReceiveLetter(id, (string)m["kind"], (string)m["fromName"],
                    (int?)m["cookies"] ?? 0, (string)m["item"], (int?)m["qty"] ?? 0, (string)m["attack"], said, (int?)m["listing"] ?? 0);
                taken.Add(id);
            }
            foreach (string s in said) game.Hud.Toast(s, null);
            // The acknowledgement comes last, after the letters are saved on this PC and pushed.
            // Its answer is ignored.
            game.Save();
            // Los regalos llegan al PC y a la cuenta a la vez (2026-07-15): no se espera a la subida periódica.
            yield return Push(true);
            yield return Call("POST", "/buzon/recibido", new { ids = taken }, true, (c, j) => { });
        }

        /// <summary>Entrar en la casa de un vecino (2026-07-14, VecinosFase2.md §3.4): se baja su casa y se juega
        /// la copia.</summary>
        IEnumerator VisitRoutine(FriendState friend)
        {
            Busy = true;
            long code = 0; JObject json = null;
            yield return Call("GET", "/vecinos/" + friend.account + "/casa", null, true, (c, j) => { code = c; json = j; });
            // Busy drops before the toast, and Exclusive clears it again when this routine ends.
            Busy = false;
            if (code != 200) { game.Hud.Toast(code == 404 ? friend.name + " todavía no tiene casa" : ErrorOf(code, json), "warning"); yield break; }
            GameState visit;
            // A house that fails to parse is reported and not entered, and the visit is not
            // recorded.
            try { visit = Rallefen.Core.LocalBackend.Deserialize((string)json["data"]); }
            catch { game.Hud.Toast("La casa de " + friend.name + " no se pudo leer", "warning"); yield break; }
            Local.Visited(friend.id);
            game.VisitHouse(friend.name, visit);
        }

        public void SignIn(string user, string pin, bool registering, System.Action<string> done = null)
        {
            // Accounts.Check returns a reason or null, and it runs before any request. The user
            // name is trimmed but the PIN is not.
            string bad = Accounts.Check(user, pin);
            if (bad != null) { Status = bad; done?.Invoke(bad); return; }
            StartCoroutine(Exclusive(SignInRoutine(user.Trim(), pin, registering, done)));
        }

        /// <summary>Guardar la casa en la cuenta aquí y ahora, sin cerrar partida (2026-07-15).</summary>
        public void SaveNow(System.Action<string> done = null)
        {
            // done gets null while the session survives, otherwise the Status left by the failure.
            if (SignedIn) StartCoroutine(Exclusive(Push(true), () => done?.Invoke(SignedIn ? null : Status)));
        }

        public void SignOut(Action done = null)
        {
            if (SignedIn) StartCoroutine(Exclusive(SignOutRoutine(done)));
            else done?.Invoke();
        }

        /// <summary>Borrado definitivo, confirmando con la clave. Los datos del servidor, no este PC.</summary>
        public void DeleteAccount(string pin, Action<string> done = null)
        {
            if (SignedIn) StartCoroutine(Exclusive(DeleteRoutine(pin, done)));
            else done?.Invoke("Sin sesión");
        }

        // Todo lo que pisa la sesión y la casa va de uno en uno: las visitas a la casa de un amigo también (2026-07-15).
        IEnumerator Exclusive(IEnumerator routine, Action then = null)
        {
            while (Busy) yield return null;
            Busy = true;
            yield return routine;
            Busy = false;
            then?.Invoke();
        }

        IEnumerator SignInRoutine(string user, string pin, bool registering, Action<string> done)
        {
            Busy = true;
            Status = registering ? "Creando la cuenta…" : "Entrando…";
            long code = 0; JObject json = null;
            object body = new { user, pin };
            // auth is false, so no token is sent on sign-in.
            yield return Call("POST", registering ? "/cuentas/registro" : "/cuentas/entrar", body, false, (c, j) => { code = c; json = j; });
            if (code != 200 && code != 201)
            {
                Busy = false;
                Status = ErrorOf(code, json);
                done?.Invoke(Status);
                yield break;
            }
            Token = (string)json["token"];
            // The server's "usuario" field is used when present, otherwise the name typed in.
            User = (string)json["user"]?["usuario"] ?? user;
            Name = (string)json["user"]?["name"] ?? User;
            // Version restarts at 0, so SyncHouse does not compare against the version of a
            // previous account.
            Version = 0;
            Local.OnlineMarket = true;
            Keep();
            // StartFresh runs before SyncHouse, so a new account syncs the fresh house, not the
            // one on this PC.
            if (registering) game.StartFresh(); // cuenta nueva: partida limpia
            yield return SyncHouse();
            if (SignedIn) { yield return RenewNeighbours(); yield return TakeMail(); } // vecinos y cartas, a la entrada
            Busy = false;
            done?.Invoke(SignedIn ? null : Status);
        }

        /// <summary>Mirar si la casa de la cuenta es más nueva y traerla.</summary>
        IEnumerator Resume()
        {
            Busy = true;
            Status = "Conectando con tu cuenta…";
            long code = 0; JObject json = null;
            yield return Call("GET", "/cuentas/yo", null, true, (c, j) => { code = c; json = j; });
            if (code == 401) { Expired(); Busy = false; yield break; }
            // Only a 401 drops the session. Other failures keep the token for later rounds.
            if (code != 200) { Offline(code, json); Busy = false; yield break; }
            Name = (string)json["user"]?["name"] ?? Name;
            Keep();
            yield return SyncHouse();
            if (SignedIn) { yield return RenewNeighbours(); yield return TakeMail(); }
            Busy = false;
        }

        IEnumerator SyncHouse()
        {
            long code = 0; JObject json = null;
            yield return Call("GET", "/partida", null, true, (c, j) => { code = c; json = j; });
            if (code == 401) { Expired(); yield break; }
            if (code != 200 && code != 404) { Offline(code, json); yield break; }
            // A 404 means no house on the server and counts as version 0.
            int serverVersion = code == 200 ? (int)json["version"] : 0;
            switch (Accounts.Choose(serverVersion, Version))
            {
                case Accounts.Pick.UseServer:
                    Load((string)json["data"], (int)json["version"]);
                    break;
                case Accounts.Pick.UploadLocal:
                    yield return Push(true);
                    // The toast needs a version returned by a successful push.
                    if (SignedIn && Version > 0) game.Hud.Toast("Tu casa se guardó en tu cuenta", "house");
                    break;
                default:
                    yield return Push(false); // subir por si llegaron regalos mientras no estaba
                    Status = "Tu casa está al día con tu cuenta";
                    break;
            }
        }

        IEnumerator Push(bool force)
        {
            if (!SignedIn || game.VisitingFriend != null) yield break; // nunca se escribe la casa de otra
            string data = LocalBackend.Serialize(game.State);
            string hash = Hash(data);
            // Unforced pushes skip a house whose serialized hash equals the last one pushed.
            if (!force && hash == lastPushed) yield break;
            long code = 0; JObject json = null;
            // Sends the version this PC last knew. A 409 answer is handled below.
            yield return Call("PUT", "/partida", new { data, version = Version, app = Application.version }, true, (c, j) => { code = c; json = j; });
            if (code == 200)
            {
                Version = (int)json["version"];
                lastPushed = hash;
                offlineTold = false;
                Status = "Casa guardada en tu cuenta (" + DateTime.Now.ToString("HH:mm") + ")";
                Keep();
            }
            else if (code == 409)
            {
                // Otro PC la ha movido mientras tanto: se queda la del servidor (son los datos de la cuenta).
                long c2 = 0; JObject j2 = null;
                yield return Call("GET", "/partida", null, true, (c, j) => { c2 = c; j2 = j; });
                // Local changes made since the last push are replaced by the server copy.
                if (c2 == 200) { Load((string)j2["data"], (int)j2["version"]); game.Hud.Toast("Tu casa cambió en otro PC: cargué la de tu cuenta", "house"); }
            }
            else if (code == 401) { Expired(); }
            else Offline(code, json);
        }

        IEnumerator SignOutRoutine(Action done)
        {
            Busy = true;
            yield return Push(true); // lo último mientras seguía la sesión
            if (SignedIn) yield return SendOutbox(); // las cartas que quedaban no se olvidan al salir
            if (SignedIn) yield return Call("POST", "/cuentas/salir", null, true, (c, j) => { });
            // Forget comes after the last requests, since they need the token.
            Forget();
            outbox.Clear(); // las cartas sin cuenta no existen: se van contigo
            Local.SetNeighbours(null, 0); // los vecinos son de la cuenta: fuera también
            Status = "Saliste de la cuenta: la casa sigue en este PC";
            Busy = false;
            done?.Invoke();
        }

        IEnumerator DeleteRoutine(string pin, Action<string> done)
        {
            Busy = true;
            long code = 0; JObject json = null;
            yield return Call("DELETE", "/cuentas/yo", new { pin }, true, (c, j) => { code = c; json = j; });
            Busy = false;
            if (code == 204) { Forget(); Status = "Cuenta borrada"; done?.Invoke(null); }
            else { Status = ErrorOf(code, json); done?.Invoke(Status); }
        }

        // ----- Detalles -----

        void Load(string data, int version)
        {
            GameState state;
            try { state = Rallefen.Core.LocalBackend.Deserialize(data); }
            catch (Exception e) { Status = "La casa de la cuenta no se pudo leer"; Debug.LogWarning("Rallefen: " + e.Message); return; }
            if (state == null) return;
            game.LoadHouse(state);
            // El mercado pasa a ser el de la cuenta: los anuncios pendientes se reinician con la casa nueva (2026-07-15).
            Local.MarketResetPending();
            Version = version;
            lastPushed = Hash(data); // lo que acaba de bajar no se sube de vuelta
            Status = "Cargué tu casa de la cuenta";
            Keep();
            game.Hud.Toast("Cargué tu casa de la cuenta", "house");
        }

        void Keep()
        {
            // Without persistence nothing is written, just as Init reads nothing.
            if (!GameSettings.Persist) return;
            PlayerPrefs.SetString("gk.online.token", Token ?? "");
            PlayerPrefs.SetString("gk.online.user", User ?? "");
            PlayerPrefs.SetString("gk.online.name", Name ?? "");
            PlayerPrefs.SetInt("gk.online.version", Version);
            PlayerPrefs.Save();
        }

        void Forget()
        {
            Token = null;
            // game is null if Forget runs before Init.
            if (game != null) Local.OnlineMarket = false;
            marketOffers.Clear();
            // Queued listings lose their pending flag before the queues are emptied.
            foreach (Listing l in toList) l.pending = false;
            foreach (Listing l in toWithdraw) l.pending = false;
            toList.Clear();
            toWithdraw.Clear();
            Version = 0; lastPushed = null;
            Keep();
        }

        void Expired()
        {
            Forget();
            outbox.Clear();
            Local.SetNeighbours(null, 0);
            Status = "Tu sesión caducó: vuelve a entrar";
            game.Hud.Toast(Status, "warning");
        }

        void Offline(long code, JObject json)
        {
            Status = ErrorOf(code, json) + ": tu casa se guarda en este PC";
            // The warning shows once per outage. Only a successful push clears offlineTold.
            if (!offlineTold) game.Hud.Toast("Sin conexión con el servidor: tu casa se guarda en este PC", "warning");
            offlineTold = true;
        }

        // Con cuenta, salir a Windows no puede dejar sin guardar lo último (2026-07-14): se guarda y se sale.
        bool WantsToQuit()
        {
            // The second quit request, from Application.Quit below, passes because quitPushed is
            // already set.
            if (!SignedIn || quitPushed || !Allowed) return true;
            quitPushed = true;
            StartCoroutine(QuitAfterPush());
            return false;
        }

        IEnumerator QuitAfterPush()
        {
            game.Save();
            bool done = false;
            // The game quits when the push ends or after 6 real seconds, whichever comes first.
            // The save on this PC happens before either.
            float until = Time.realtimeSinceStartup + 6f;
            // Run is used rather than Exclusive, so this push does not wait for Busy.
            StartCoroutine(Run(Push(true), () => done = true));
            while (!done && Time.realtimeSinceStartup < until) yield return null;
            Application.Quit();
        }

        IEnumerator Call(string method, string route, object body, bool auth, Action<long, JObject> done)
        {
            using (UnityWebRequest req = new UnityWebRequest(server + route, method))
            {
                if (body != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                req.downloadHandler = new DownloadHandlerBuffer();
                // The token goes only on authenticated routes, and only while signed in.
                if (auth && SignedIn) req.SetRequestHeader("Authorization", "Bearer " + Token);
                // The timeout is in seconds.
                req.timeout = 20;
                yield return req.SendWebRequest();
                JObject json = null;
                try
                {
                    string text = req.downloadHandler.text;
                    // An empty or non-JSON body leaves json null, and every caller must allow for
                    // that.
                    if (!string.IsNullOrEmpty(text)) json = JObject.Parse(text);
                }
                catch { }
                // Code 0 stands for no connection. HTTP error statuses keep their real code.
                long code = req.result == UnityWebRequest.Result.ConnectionError ? 0 : req.responseCode;
                done(code, json);
            }
        }

        /// <summary>Corre una rutina y avisa al terminar.</summary>
        IEnumerator Run(IEnumerator routine, Action then)
        {
            yield return routine;
            then?.Invoke();
        }

        static string ErrorOf(long code, JObject json) =>
            code == 0 ? "Sin conexión con el servidor" : (string)json?["error"] ?? ("El servidor respondió " + code);

        static string Hash(string data)
        {
            // Base64 SHA-256 of the UTF-8 text, used only to notice changes.
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }
    }
}
