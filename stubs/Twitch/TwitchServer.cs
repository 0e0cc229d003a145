// Stand-in for the Twitch servers: a small working replacement on a free 127.0.0.1 port, state in
// memory. It serves the OAuth device flow (/oauth2), the Helix calls the plug-in makes (/helix) and
// EventSub over WebSocket (/ws), for one streamer account and one registered app client id. The
// public methods are what the streamer and Twitch itself do: approve a code, expire or revoke
// tokens, ask sessions to reconnect; what viewers do: redeem a reward, write in chat; and what the
// example and the tests read: the channel's rewards and redemptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Twitch
{
    public sealed class TwitchServer : IDisposable
    {
        public class Reward { public string Id, Title; public int Cost; public bool Paused; }
        public class Viewer { public string Id, Login, Name; }
        public class Redemption { public string Id, Status; public Reward Reward; public Viewer Viewer; }

        private class DeviceCode { public string UserCode, Scopes; public DateTime Expires; public bool Approved; }
        private class Token { public string Scopes; public DateTime Expires; }
        private class Session { public string Id; public WebSocket Socket; public readonly List<string> Types = new List<string>(); }

        private static readonly JsonSerializerOptions json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object gate = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, DeviceCode> deviceCodes = new Dictionary<string, DeviceCode>();
        private readonly Dictionary<string, Token> accessTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(); // refresh token → scopes
        private readonly List<Reward> rewards = new List<Reward>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Viewer> viewers = new Dictionary<string, Viewer>();
        private readonly List<Viewer> inChat = new List<Viewer>();
        private readonly List<Redemption> redemptions = new List<Redemption>();
        private static readonly string[] emotes = { "Kappa", "PogChamp", "LUL", "BibleThump", "HeyGuys" };

        public readonly string ClientId, UserId, Login, DisplayName;
        public readonly string Url;
        public string AuthUrl => Url + "/oauth2";
        public string ApiUrl => Url + "/helix";
        public string EventSubUrl => "ws" + Url.Substring(4) + "/ws";

        public TwitchServer(string clientId, string userId, string login, string displayName)
        {
            ClientId = clientId;
            UserId = userId;
            Login = login;
            DisplayName = displayName;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            listener.Close();
            lock (gate) foreach (var s in sessions.Values) s.Socket.Abort();
        }

        // ---- What the streamer and Twitch do ----

        // The streamer approves the newest pending code on the verification page.
        public bool Approve()
        {
            lock (gate)
            {
                var code = deviceCodes.Values.LastOrDefault(c => !c.Approved && c.Expires > DateTime.UtcNow);
                if (code == null) return false;
                code.Approved = true;
                return true;
            }
        }

        // Every access token runs out now; refresh tokens still work.
        public void ExpireTokens()
        {
            lock (gate) foreach (var t in accessTokens.Values) t.Expires = DateTime.UtcNow;
        }

        // The streamer disconnects the app: all its tokens die and its subscriptions are revoked.
        public void Revoke()
        {
            lock (gate)
            {
                accessTokens.Clear();
                refreshTokens.Clear();
                foreach (var s in sessions.Values)
                    foreach (string type in s.Types)
                        Send(s, "revocation", type, new { subscription = new { id = NewId(), status = "authorization_revoked", type, version = "1" } });
            }
        }

        // Twitch asks every connected session to move to a new connection.
        public void Reconnect()
        {
            // The old session stays open and keeps its subscriptions, and a socket opened on the
            // reconnect URL becomes a new session with none. Twitch instead carries the
            // subscriptions over to the new connection and then closes the old one.
            lock (gate)
                foreach (var s in sessions.Values)
                    Send(s, "session_reconnect", null, new { session = new { id = s.Id, status = "reconnecting", reconnect_url = EventSubUrl } });
        }

        public List<Reward> Rewards
        {
            get { lock (gate) return rewards.Select(r => new Reward { Id = r.Id, Title = r.Title, Cost = r.Cost, Paused = r.Paused }).ToList(); }
        }

        // A reward as the streamer would make it on the dashboard; null when the title is taken.
        public Reward CreateReward(string title, int cost)
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(title) || cost < 1 || rewards.Any(r => string.Equals(r.Title, title, StringComparison.OrdinalIgnoreCase))) return null;
                var reward = new Reward { Id = Guid.NewGuid().ToString(), Title = title, Cost = cost };
                rewards.Add(reward);
                return reward;
            }
        }

        // ---- What viewers do ----

        // A viewer is made when first named.
        private Viewer ViewerNamed(string login)
        {
            login = login.ToLowerInvariant();
            if (!viewers.TryGetValue(login, out var viewer))
                viewers[login] = viewer = new Viewer { Id = (500001 + viewers.Count).ToString(), Login = login, Name = char.ToUpperInvariant(login[0]) + login.Substring(1) };
            return viewer;
        }

        // What the viewer is told: an unknown or paused reward is refused.
        public string Redeem(string login, string title)
        {
            lock (gate)
            {
                var viewer = ViewerNamed(login);
                var reward = rewards.FirstOrDefault(r => string.Equals(r.Title, title, StringComparison.OrdinalIgnoreCase));
                if (reward == null) return "There is no reward \"" + title + "\" on this channel.";
                if (reward.Paused) return "\"" + reward.Title + "\" is paused right now.";
                var redemption = new Redemption { Id = Guid.NewGuid().ToString(), Status = "UNFULFILLED", Reward = reward, Viewer = viewer };
                redemptions.Add(redemption);
                Notify("channel.channel_points_custom_reward_redemption.add", new
                {
                    id = redemption.Id, broadcaster_user_id = UserId, broadcaster_user_login = Login, broadcaster_user_name = DisplayName,
                    user_id = viewer.Id, user_login = viewer.Login, user_name = viewer.Name, user_input = "", status = "unfulfilled",
                    reward = new { id = reward.Id, title = reward.Title, cost = reward.Cost, prompt = "" }, redeemed_at = DateTime.UtcNow.ToString("o")
                });
                return viewer.Name + " redeemed \"" + reward.Title + "\" for " + reward.Cost + " points.";
            }
        }

        // A chat line: a word "@login" is a mention, a known emote name an emote, the rest text.
        // A viewer who chats is in the chat from then on.
        public void Chat(string login, string text)
        {
            lock (gate)
            {
                var viewer = ViewerNamed(login);
                if (!inChat.Contains(viewer)) inChat.Add(viewer);
                // The fragments' texts join to the whole line; neighbouring text runs are one fragment.
                var fragments = new List<Dictionary<string, string>>();
                void Add(string type, string piece)
                {
                    var last = fragments.LastOrDefault();
                    if (type == "text" && last != null && last["type"] == "text") last["text"] += piece;
                    else fragments.Add(new Dictionary<string, string> { ["type"] = type, ["text"] = piece });
                }
                string[] words = text.Split(' ');
                for (int i = 0; i < words.Length; i++)
                {
                    if (i > 0) Add("text", " ");
                    // Fragments here carry only a type and a text, and emotes are recognised by
                    // name from the fixed list. Twitch's fragments also hold emote, mention and
                    // cheermote details, such as the emote id and the mentioned user's id.
                    Add(words[i].Length > 1 && words[i][0] == '@' ? "mention" : emotes.Contains(words[i]) ? "emote" : "text", words[i]);
                }
                Notify("channel.chat.message", new
                {
                    broadcaster_user_id = UserId, broadcaster_user_login = Login, broadcaster_user_name = DisplayName,
                    chatter_user_id = viewer.Id, chatter_user_login = viewer.Login, chatter_user_name = viewer.Name, message_id = NewId(),
                    message = new { text, fragments }, message_type = "text"
                });
            }
        }

        public List<Redemption> Redemptions
        {
            get { lock (gate) return redemptions.Select(r => new Redemption { Id = r.Id, Status = r.Status, Reward = r.Reward, Viewer = r.Viewer }).ToList(); }
        }

        private void Notify(string type, object ev)
        {
            foreach (var s in sessions.Values)
                if (s.Types.Contains(type))
                    Send(s, "notification", type, new { subscription = new { id = NewId(), status = "enabled", type, version = "1" }, @event = ev });
        }

        // ---- HTTP ----

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            if (path == "/ws" && request.IsWebSocketRequest) { await ServeSocket(context); return; }
            int status;
            object answer;
            try
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                lock (gate)
                {
                    if (path.StartsWith("/oauth2/")) (status, answer) = OAuth(request, path.Substring(8), body);
                    else if (path.StartsWith("/helix/")) (status, answer) = Helix(request, path.Substring(7), body);
                    else if (path == "/activate") (status, answer) = (200, "Twitch stand-in: the streamer approves code " + request.QueryString["device-code"] + " here.");
                    else (status, answer) = Error(404, "Not Found");
                }
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
                (status, answer) = Error(400, "Malformed request");
            }
            var response = context.Response;
            response.StatusCode = status;
            if (answer != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer as string ?? JsonSerializer.Serialize(answer, json));
                response.ContentType = answer is string ? "text/plain; charset=utf-8" : "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private static (int, object) Error(int status, string message) => (status, new { error = ((HttpStatusCode)status).ToString(), status, message });

        private (int, object) OAuth(HttpListenerRequest request, string call, string body)
        {
            var form = System.Web.HttpUtility.ParseQueryString(body);
            if (call == "device" && request.HttpMethod == "POST")
            {
                if (form["client_id"] != ClientId) return (400, new { status = 400, message = "invalid client" });
                string userCode = new string(Enumerable.Range(0, 8).Select(_ => (char)('A' + Random.Shared.Next(26))).ToArray());
                string deviceCode = NewId();
                deviceCodes[deviceCode] = new DeviceCode { UserCode = userCode, Scopes = form["scopes"] ?? "", Expires = DateTime.UtcNow.AddSeconds(1800) };
                // Twitch's device endpoint tells the client to wait 5 seconds between token polls;
                // this stub allows 1. Its verification page only shows the code, and approval
                // comes from Approve instead.
                return (200, new { device_code = deviceCode, expires_in = 1800, interval = 1, user_code = userCode, verification_uri = Url + "/activate?device-code=" + userCode });
            }
            if (call == "token" && request.HttpMethod == "POST")
            {
                if (form["client_id"] != ClientId) return (400, new { status = 400, message = "invalid client" });
                if (form["grant_type"] == "urn:ietf:params:oauth:grant-type:device_code")
                {
                    if (!deviceCodes.TryGetValue(form["device_code"] ?? "", out var code) || code.Expires <= DateTime.UtcNow)
                        return (400, new { status = 400, message = "invalid device code" });
                    if (!code.Approved) return (400, new { status = 400, message = "authorization_pending" });
                    deviceCodes.Remove(form["device_code"]);
                    return (200, IssueTokens(code.Scopes));
                }
                if (form["grant_type"] == "refresh_token")
                {
                    string old = form["refresh_token"] ?? "";
                    if (!refreshTokens.TryGetValue(old, out string scopes)) return (400, new { status = 400, message = "Invalid refresh token" });
                    refreshTokens.Remove(old);
                    return (200, IssueTokens(scopes));
                }
                return (400, new { status = 400, message = "unsupported grant type" });
            }
            if (call == "validate" && request.HttpMethod == "GET")
            {
                string header = request.Headers["Authorization"] ?? "";
                var token = header.StartsWith("OAuth ") ? Live(header.Substring(6)) : null;
                if (token == null) return (401, new { status = 401, message = "invalid access token" });
                return (200, new { client_id = ClientId, login = Login, scopes = Split(token.Scopes), user_id = UserId, expires_in = (int)(token.Expires - DateTime.UtcNow).TotalSeconds });
            }
            return Error(404, "Not Found");
        }

        private object IssueTokens(string scopes)
        {
            string access = NewId(), refresh = NewId();
            accessTokens[access] = new Token { Scopes = scopes, Expires = DateTime.UtcNow.AddHours(4) };
            refreshTokens[refresh] = scopes;
            return new { access_token = access, expires_in = 14400, refresh_token = refresh, scope = Split(scopes), token_type = "bearer" };
        }

        private Token Live(string access) => accessTokens.TryGetValue(access, out var t) && t.Expires > DateTime.UtcNow ? t : null;

        private static string[] Split(string scopes) => scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        private static string NewId() => Guid.NewGuid().ToString("N");

        private (int, object) Helix(HttpListenerRequest request, string call, string body)
        {
            string header = request.Headers["Authorization"] ?? "";
            // Only the token and the client id are checked here. No Helix call in this stub looks
            // at the token's scopes, whereas Twitch answers 401 when a required scope is missing.
            if (!header.StartsWith("Bearer ") || Live(header.Substring(7)) == null) return Error(401, "Invalid OAuth token");
            if (request.Headers["Client-Id"] != ClientId) return Error(401, "Client ID and OAuth token do not match");
            var query = request.QueryString;
            string method = request.HttpMethod;

            if (call == "users" && method == "GET")
                return (200, new { data = new[] { new { id = UserId, login = Login, display_name = DisplayName, type = "", broadcaster_type = "affiliate" } } });

            if (call == "channel_points/custom_rewards")
            {
                if (query["broadcaster_id"] != UserId) return Error(403, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
                // The id and only_manageable_rewards query filters are ignored, so every reward on
                // the channel comes back.
                if (method == "GET") return (200, new { data = rewards.Select(Describe).ToArray() });
                if (method == "POST")
                {
                    var root = JsonDocument.Parse(body).RootElement;
                    var created = CreateReward(root.GetProperty("title").GetString(), root.GetProperty("cost").GetInt32());
                    return created == null ? Error(400, "CREATE_CUSTOM_REWARD_DUPLICATE_REWARD") : (200, new { data = new[] { Describe(created) } });
                }
                // Any reward can be changed or deleted here, and PATCH reads only is_paused.
                // Twitch lets only the app whose client id created a reward update or delete it,
                // answers 403 otherwise, and accepts the other reward fields too.
                var reward = rewards.FirstOrDefault(r => r.Id == query["id"]);
                if (reward == null) return Error(404, "Not Found");
                if (method == "PATCH")
                {
                    if (JsonDocument.Parse(body).RootElement.TryGetProperty("is_paused", out var paused)) reward.Paused = paused.GetBoolean();
                    return (200, new { data = new[] { Describe(reward) } });
                }
                if (method == "DELETE") { rewards.Remove(reward); return (204, null); }
            }

            if (call == "channel_points/custom_rewards/redemptions" && method == "PATCH")
            {
                if (query["broadcaster_id"] != UserId) return Error(403, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
                var redemption = redemptions.FirstOrDefault(r => r.Id == query["id"] && r.Reward.Id == query["reward_id"]);
                if (redemption == null) return Error(404, "Not Found");
                string status = JsonDocument.Parse(body).RootElement.GetProperty("status").GetString();
                if (redemption.Status != "UNFULFILLED" || (status != "FULFILLED" && status != "CANCELED")) return Error(400, "Bad Request");
                redemption.Status = status;
                return (200, new { data = new[] { new { id = redemption.Id, user_id = redemption.Viewer.Id, user_name = redemption.Viewer.Name, status } } });
            }

            if (call == "chat/chatters" && method == "GET")
            {
                if (query["broadcaster_id"] != UserId || query["moderator_id"] != UserId) return Error(403, "The ID in moderator_id must match the user ID in the access token.");
                var everyone = new[] { new Viewer { Id = UserId, Login = Login, Name = DisplayName } }.Concat(inChat);
                return (200, new { data = everyone.Select(v => new { user_id = v.Id, user_login = v.Login, user_name = v.Name }).ToArray(), pagination = new { }, total = inChat.Count + 1 });
            }

            if (call == "eventsub/subscriptions" && method == "POST")
            {
                var root = JsonDocument.Parse(body).RootElement;
                string type = root.GetProperty("type").GetString();
                var condition = root.GetProperty("condition");
                string sessionId = root.GetProperty("transport").GetProperty("session_id").GetString();
                if (!sessions.TryGetValue(sessionId, out var session)) return Error(400, "websocket transport session does not exist or has already disconnected");
                if (condition.GetProperty("broadcaster_user_id").GetString() != UserId) return Error(403, "subscription missing proper authorization");
                // A repeated subscription to the same type is added again and answered 202,
                // whereas Twitch refuses a duplicate with 409 Conflict. Only broadcaster_user_id
                // is checked in the condition.
                session.Types.Add(type);
                var subscription = new { id = NewId(), status = "enabled", type, version = root.GetProperty("version").GetString(), condition,
                                         transport = new { method = "websocket", session_id = sessionId }, created_at = DateTime.UtcNow.ToString("o"), cost = 0 };
                return (202, new { data = new[] { subscription }, total = 1, total_cost = 0, max_total_cost = 10 });
            }
            return Error(404, "Not Found");
        }

        private object Describe(Reward r) => new { id = r.Id, broadcaster_id = UserId, broadcaster_login = Login, title = r.Title, cost = r.Cost, is_enabled = true, is_paused = r.Paused };

        // ---- EventSub over WebSocket ----

        private async Task ServeSocket(HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var session = new Session { Id = NewId(), Socket = socket };
            lock (gate)
            {
                sessions[session.Id] = session;
                // No session_keepalive messages are ever sent, and a session left without
                // subscriptions is never closed. Twitch sends keepalives when a session is idle
                // and closes one that has no subscription about 10 seconds after the welcome.
                Send(session, "session_welcome", null, new { session = new { id = session.Id, status = "connected", connected_at = DateTime.UtcNow.ToString("o"), keepalive_timeout_seconds = 10, reconnect_url = (string)null } });
            }
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                    if ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType == WebSocketMessageType.Close) break;
            }
            catch (Exception) { }
            lock (gate) sessions.Remove(session.Id);
            socket.Dispose();
        }

        // Called under the lock, so messages to one session go out one at a time.
        private static void Send(Session session, string messageType, string subscriptionType, object payload)
        {
            var metadata = new Dictionary<string, string>
            {
                ["message_id"] = NewId(), ["message_type"] = messageType, ["message_timestamp"] = DateTime.UtcNow.ToString("o")
            };
            if (subscriptionType != null) { metadata["subscription_type"] = subscriptionType; metadata["subscription_version"] = "1"; }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { metadata, payload }, json));
            try { session.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
            catch (Exception) { }
        }
    }
}
