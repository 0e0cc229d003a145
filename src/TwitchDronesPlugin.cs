/*
 * Turns Twitch channel-point redemptions into allied drones in the game, names drones after
 * viewers in chat, and shows those viewers' chat lines above them. Init binds the config,
 * registers the rewards and menu, loads saved tokens and then starts the Twitch side if the
 * integration is enabled and tokens exist. Two background loops share one cancellation token:
 * RunAsync checks or refreshes the token, keeps an EventSub WebSocket open and subscribes to
 * redemptions and chat, while ChattersLoop refreshes the viewer list every minute. Background
 * threads never touch game objects; they hand raw notifications, chat lines and actions to the
 * main thread through concurrent queues that Update drains every frame. Update spawns drones once
 * the player has a body, closes each redemption as fulfilled or canceled, and once a second
 * renames drones and syncs the rewards' pause state. OnGUI then draws the viewer names and recent
 * chat above each drone.
 */
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using System;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;

namespace TwitchDrones
{
    /// <summary>
    /// All of the plugin's state lives in this one component, split between fields touched only on
    /// the Unity main thread and fields shared with the background tasks. Risk of Options is a hard
    /// dependency because SetupMenu calls ModSettingsManager unconditionally.
    /// </summary>
    [BepInPlugin("com.user.twitchdrones", "TwitchDrones", "1.0.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    public class TwitchDronesPlugin : BaseUnityPlugin
    {
        // Client ID по умолчанию. Его можно заменить в конфиге (config\com.user.twitchdrones.cfg)
        // или прямо в этой строке, если распространяешь мод сам (тип клиента в Twitch — Public).
        private const string DefaultClientId = "YOUR_TWITCH_CLIENT_ID";
        // Встроенные исключения (всегда, без учёта регистра) и запасные исключения для FindMasterPrefab.
        private const string BuiltInExclude = "Backup,Operator,Оператор,DOC,Док,CROSSHAIRS,Мушка,CHIRP,Пташка";
        /// <summary>
        /// Sent with the device-code request, and HasAllScopes requires every space-separated entry
        /// to appear in a validate or refresh response; a token lacking any of them is treated as
        /// unusable, which forces a new authorization.
        /// </summary>
        private const string Scopes = "channel:read:redemptions channel:manage:redemptions user:read:chat moderator:read:chatters";
        /// <summary>
        /// The config values below are copied into fields once, in Init; edits in the config file
        /// take effect only after a restart, as the StartAuth message also tells the user.
        /// </summary>
        private string clientId;
        private string authUrl;     // адрес сервера авторизации Twitch
        private string apiUrl;      // адрес Twitch API (Helix)
        private string eventSubUrl; // адрес Twitch EventSub (WebSocket)
        /// <summary>
        /// Raw comma-separated extra words from the config; IsExcluded trims each piece and skips
        /// empty ones, so doubled commas or trailing spaces do no harm.
        /// </summary>
        private string randomExclude;
        /// <summary>
        /// Numeric channel id of the token owner, looked up lazily by GetBroadcasterId. It is null
        /// until then and is reset to null after a new authorization so the next Subscribe looks it
        /// up again; ChattersLoop does nothing while it is null.
        /// </summary>
        private string broadcasterId;
        /// <summary>
        /// Set by EnsureRewards after the channel's reward list was read, so a session_welcome
        /// after a reconnect does not repeat the work; StartTwitch clears it.
        /// </summary>
        private bool rewardsEnsured;
        private bool poolLogged;
        /// <summary>
        /// Prevents a second device-code flow from starting; set on the main thread by StartAuth
        /// and cleared in AuthAsync's finally block whatever the outcome.
        /// </summary>
        private bool authRunning;

        private ConfigEntry<bool> enabledEntry;  // флажок: включить интеграцию
        private ConfigEntry<bool> removeOnExitEntry;  // удалять награды с канала при выходе из игры
        private ConfigEntry<int> nameSizeEntry;  // размер шрифта подписи над дроном
        private ConfigEntry<int> nameDistanceEntry; // до какой дистанции показывать подпись
        private bool cameraWarned;  // предупреждали, что не нашли камеру
        private bool chattersWarned;// предупреждали, что не дали получить список зрителей
        private float scanTimer;    // таймер сканирования команды игрока
        /// <summary>
        /// Set only at the end of Init; Update, OnGUI and OnApplicationQuit return early before it,
        /// because the config entries they read are still null until then.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Selects the text that T returns. Update refreshes it every second so log and dialog text
        /// follow a language change, while config descriptions and menu labels keep the language
        /// detected in Init.
        /// </summary>
        private bool isRussian;
        /// <summary>
        /// Filled by LoadAuth and read through AuthFilePath by SaveAuth.
        /// </summary>
        private string authFilePath;
        private ConfigEntry<bool> pauseOutsideRunEntry;
        private bool pauseBusy;      // сейчас идёт запрос паузы наград
        private bool pauseFailed;    // последний запрос не удался, повторим позже
        /// <summary>
        /// Unscaled time before which UpdatePause sends no new pause request; it is set 10 seconds
        /// ahead after a failed attempt.
        /// </summary>
        private float pauseRetryAt;
        private string chatterExclude; // имена зрителей, которые не получают имена дронов (боты и т.п.)

        private ConfigEntry<bool> showMessagesEntry;
        private ConfigEntry<bool> ignoreCommandsEntry;
        private ConfigEntry<int> messageSecondsEntry;
        private ConfigEntry<int> messageLengthEntry;
        private ConfigEntry<int> messageSizeEntry;
        /// <summary>
        /// GUI styles and the background texture are created lazily inside OnGUI, because GUI.skin
        /// can only be used there, and the styles are rebuilt whenever the configured font size
        /// changes.
        /// </summary>
        private GUIStyle messageStyle;
        private Texture2D bgTex;       // полупрозрачная подложка сообщения
        private GUIStyle nameStyle;
        private GUIStyle shadowStyle;
        /// <summary>
        /// Cancels both loops started by StartTwitch. Null means the integration is stopped, which
        /// UpdatePause checks before sending any pause request.
        /// </summary>
        private CancellationTokenSource twitchCts;

        private void Awake()
        {
            // Setup waits until the game finishes loading, so Language.currentLanguageName already
            // reflects the chosen language when DetectRussian runs.
            RoR2Application.onLoad += Init; // ждём полной загрузки игры
        }

        private void Init()
        {
            // Unsubscribing first makes Init run only once, even if onLoad is raised again.
            RoR2Application.onLoad -= Init;
            isRussian = DetectRussian();

            // Plain values such as the URLs and ClientId are copied out of their entries here,
            // whereas the ConfigEntry fields bound below are read live each time they are used, so
            // menu toggles act immediately.
            clientId = Config.Bind("Twitch", "ClientId", DefaultClientId,
                T("Client ID приложения с dev.twitch.tv",
                  "Client ID of your app from dev.twitch.tv")).Value.Trim();
            authUrl = Config.Bind("Twitch", "AuthUrl", "https://id.twitch.tv/oauth2",
                T("Адрес сервера авторизации Twitch", "Address of the Twitch authorization server")).Value.Trim();
            apiUrl = Config.Bind("Twitch", "ApiUrl", "https://api.twitch.tv/helix",
                T("Адрес Twitch API (Helix)", "Address of the Twitch API (Helix)")).Value.Trim();
            eventSubUrl = Config.Bind("Twitch", "EventSubUrl", "wss://eventsub.wss.twitch.tv/ws",
                T("Адрес Twitch EventSub (WebSocket)", "Address of Twitch EventSub (WebSocket)")).Value.Trim();
            // Keys do not depend on the language, so a choice holds when the game language changes;
            // the menu shows the names in the game's language (SetupMenu).
            enabledEntry = Config.Bind("Twitch", "Enable Twitch integration", false,
                T("Включено: мод создаёт награды на канале и слушает покупки. Выключено: награды удаляются с канала.",
                  "On: the mod creates rewards on your channel and listens for redemptions. Off: rewards are removed from the channel."));
            removeOnExitEntry = Config.Bind("Twitch", "Remove rewards on game exit", true,
                T("Чтобы зрители не тратили баллы, пока игра закрыта. При следующем запуске награды создадутся заново.",
                  "So viewers do not spend points while the game is closed. Rewards are created again on the next launch."));
            pauseOutsideRunEntry = Config.Bind("Twitch", "Pause rewards outside a run", true,
                T("Когда ты в меню или лобби, награды на канале стоят на паузе, чтобы зрители не тратили баллы зря.",
                  "While you are in the menu or lobby, rewards on the channel are paused so viewers do not waste points."));

            nameSizeEntry = Config.Bind("NameTag", "Size", 20,
                T("Размер шрифта подписи над дроном", "Font size of the name above the drone"));
            nameDistanceEntry = Config.Bind("NameTag", "MaxDistance", 100,
                T("Дальше этого расстояния (в метрах) подпись не показывается",
                  "Names farther than this distance (in meters) are hidden"));

            showMessagesEntry = Config.Bind("Messages", "Show chat messages", true,
                T("Сообщения владельца дрона из чата Twitch показываются над его дроном.",
                  "Messages from the drone owner in Twitch chat are shown above their drone."));
            ignoreCommandsEntry = Config.Bind("Messages", "IgnoreCommands", true,
                T("Не показывать сообщения, которые начинаются с ! (команды ботов)",
                  "Hide messages that start with ! (bot commands)"));
            messageSecondsEntry = Config.Bind("Messages", "Seconds", 8,
                T("Сколько секунд сообщение висит над дроном",
                  "How many seconds a message stays above the drone"));
            messageLengthEntry = Config.Bind("Messages", "MaxLength", 120,
                T("Максимальная длина сообщения (длинные обрезаются)",
                  "Maximum message length (longer ones are cut)"));
            messageSizeEntry = Config.Bind("Messages", "Size", 16,
                T("Размер шрифта сообщения", "Message font size"));

            // Each call binds a RewardN config section; setting a reward's title to empty in the
            // config drops it in AddReward, so it is never created on the channel.
            AddReward(1, T("Дрон-стрелок", "Gunner Drone"), 100, "Drone1Master");
            AddReward(2, T("Дрон-медик", "Healing Drone"), 150, "Drone2Master");
            // Любая ожидаемая покупка: дефолтное название, дефолтная стоимость вроде как дорогой дрон, дефолтный мастер - рандомный дрон
            AddReward(3, T("Случайный дрон", "Random Drone"), 250, "random");

            randomExclude = Config.Bind("Drone", "RandomExcludeContains", "",
                T("Через запятую: ДОПОЛНИТЕЛЬНЫЕ слова. Если такое слово есть в названии дрона " +
                  "(внутреннем или игровом), он не попадает в случайный выбор. Operator, DOC, " +
                  "CROSSHAIRS, CHIRP и дроны Back-up исключены всегда.",
                  "Comma-separated EXTRA words. If a drone's name (internal or in-game) contains " +
                  "one of them, it is never picked as a random drone. Operator, DOC, CROSSHAIRS, " +
                  "CHIRP and Back-up drones are always excluded.")).Value;

            // Lower-cased here because FetchChatters compares the pieces against lower-cased
            // logins.
            chatterExclude = Config.Bind("Twitch", "ChatterExclude",
                                      "nightbot,streamelements,streamlabs,moobot,fossabot,wizebot",
                T("Через запятую: логины зрителей, которые не получают имена дронов (боты)",
                  "Comma-separated viewer logins that never get a drone name (bots)")).Value.ToLowerInvariant();

            // Per-run drone state is reset at the start of every run through this hook.
            Run.onRunStartGlobal += OnRunStart;
            // Adds TLS 1.2 to the protocols HttpWebRequest may use for the Twitch calls, keeping
            // any that were already allowed.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Tokens must be loaded before ApplyEnabled, which uses them to decide whether to
            // start Twitch at all.
            LoadAuth();
            SetupMenu();

            // Later toggles in the menu call ApplyEnabled(false), which shows dialogs and deletes
            // rewards when the box is cleared; the startup call only logs and never deletes.
            enabledEntry.SettingChanged += OnEnabledChanged;
            ApplyEnabled(true);

            Logger.LogInfo(T("TwitchDrones загружен", "TwitchDrones loaded"));
            initialized = true;
        }

        private void SetupMenu()
        {
            ModSettingsManager.AddOption(new CheckBoxOption(enabledEntry,
                new CheckBoxConfig { name = T("Включить интеграцию с Twitch", "Enable Twitch integration") }));
            ModSettingsManager.AddOption(new CheckBoxOption(removeOnExitEntry,
                new CheckBoxConfig { name = T("Удалять награды при выходе из игры", "Remove rewards on game exit") }));
            ModSettingsManager.AddOption(new CheckBoxOption(pauseOutsideRunEntry,
                new CheckBoxConfig { name = T("Ставить награды на паузу вне забега", "Pause rewards outside a run") }));
            ModSettingsManager.AddOption(new CheckBoxOption(showMessagesEntry,
                new CheckBoxConfig { name = T("Показывать сообщения чатеров", "Show chat messages") }));

            // StartAuth only validates and launches AuthAsync on the thread pool, so the menu
            // click returns immediately while the browser flow runs.
            ModSettingsManager.AddOption(new GenericButtonOption(
                T("Авторизация", "Authorization"), "Twitch",
                T("Откроет страницу Twitch в браузере. Нажми там «Авторизовать», и мод получит доступ к наградам канала.",
                  "Opens the Twitch page in your browser. Click Authorize there and the mod gets access to your channel rewards."),
                T("Авторизоваться в Twitch", "Authorize with Twitch"), StartAuth));

            ModSettingsManager.AddOption(new GenericButtonOption(
                T("Список случайных дронов", "Random drone list"), "Drone",
                T("Показывает, какие дроны могут выпасть по награде «Случайный дрон».",
                  "Shows which drones can be given by the Random Drone reward."),
                T("Показать список", "Show list"), ShowPool));
        }

        private void AddReward(int number, string defaultName, int defaultCost, string defaultMaster)
        {
            // Binds Name, Cost and Master under section RewardN with the given defaults; names are
            // trimmed, and only rewards with a non-empty title join the rewards list used by
            // FindReward, EnsureRewards and DeleteRewards.
            var section = "Reward" + number;
            var r = new DroneReward
            {
                Name = Config.Bind(section, "Name", defaultName,
                    T("Название награды на Twitch (пусто = награда выключена)",
                      "Reward title on Twitch (empty = reward disabled)")).Value.Trim(),
                Cost = Config.Bind(section, "Cost", defaultCost,
                    T("Стоимость в баллах канала", "Cost in channel points")).Value,
                Master = Config.Bind(section, "Master", defaultMaster,
                    T("Тип дрона: Drone1Master (стрелок), Drone2Master (лечащий), " +
                      "MissileDroneMaster, FlameDroneMaster, EmergencyDroneMaster, " +
                      "EquipmentDroneMaster, MegaDroneMaster, либо random (случайный)",
                      "Drone type: Drone1Master (gunner), Drone2Master (healing), " +
                      "MissileDroneMaster, FlameDroneMaster, EmergencyDroneMaster, " +
                      "EquipmentDroneMaster, MegaDroneMaster, or random")).Value.Trim()
            };
            if (r.Name != "") rewards.Add(r);
        }

        private void OnEnabledChanged(object sender, EventArgs e)
        {
            // Passing false makes ApplyEnabled report a missing authorization in a dialog and
            // delete the channel rewards when the box is cleared.
            ApplyEnabled(false);
        }

        // Запускает или останавливает интеграцию в зависимости от флажка.
        private void ApplyEnabled(bool startup)
        {
            if (enabledEntry.Value)
            {
                // Either token is enough to try, since EnsureToken can refresh an expired access
                // token. With neither, nothing starts until AuthAsync succeeds, and AuthAsync then
                // starts Twitch itself.
                if (accessToken == "" && refreshToken == "")
                {
                    if (startup)
                        Logger.LogInfo(T("Интеграция включена, но нет авторизации: нажми кнопку авторизации в настройках мода.",
                                         "Integration is enabled but not authorized: press the authorize button in the mod settings."));
                    else
                        Notify(T("Сначала нажми кнопку «Авторизоваться в Twitch» в настройках мода.",
                                 "First press the Authorize with Twitch button in the mod settings."));
                }
                else StartTwitch();
            }
            else
            {
                StopTwitch();
                // Deletion runs off the main thread because it makes several blocking HTTP calls.
                // At startup a disabled box only means nothing is started, and the channel is left
                // as it is.
                if (!startup) Task.Run(() => DeleteRewards(true));
            }
        }

        private void OnDestroy()
        {
            // Unhooks the game events and cancels the background loops; rewards are not deleted
            // here, only in OnApplicationQuit.
            RoR2Application.onLoad -= Init;
            Run.onRunStartGlobal -= OnRunStart;
            StopTwitch();
        }

        // Игра закрывается: WebSocket закрывать нельзя (поток application quit абортится),
        // поэтому сразу удаляем награды через Helix, пока сеть ещё жива.
        private void OnApplicationQuit()
        {
            // All three must hold: with the integration off, nothing was created on the channel in
            // this session, and before Init the entries are still null.
            if (initialized && removeOnExitEntry.Value && enabledEntry.Value)
            {
                StopTwitch();
                // Called synchronously so the DELETE requests finish before the process ends;
                // DeleteRewards catches its own errors, so a failure here only logs.
                DeleteRewards(false);
            }
        }

        // Новый забег: список дронов очищается, старые покупки в него не попадут.
        private void OnRunStart(Run run)
        {
            // Each viewer may own one drone per run. Clearing usersWithDrone lets viewers redeem
            // again, and clearing seenMasters lets ScanTeamDrones examine the new run's allies
            // from scratch.
            droneList.Clear();
            usersWithDrone.Clear();
            seenMasters.Clear();
            lastMessages.Clear();
            // Показывает в логе, какие дроны вообще участвуют в случайном выборе.
            try
            {
                var excluded = new List<string>();
                var names = new List<string>();
                // BuildPool(true) filters by the new run's enabled expansions, so the logged pool
                // matches what PickRandomDrone can return during this run.
                foreach (var prefab in BuildPool(true, excluded)) names.Add(DescribeDrone(prefab));
                Logger.LogInfo(T("Пул случайных дронов (", "Random drone pool (") + names.Count + "): " + string.Join("; ", names.ToArray()));
                Logger.LogInfo(T("Исключены из случайных (", "Excluded from random (") + excluded.Count + "): " + string.Join("; ", excluded.ToArray()));
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось составить список дронов: ", "Failed to build the drone list: ") + e.Message);
            }
            Logger.LogInfo(T("Новый забег: список дронов очищен", "New run: drone list cleared"));
        }

        private void StartTwitch()
        {
            // Stopping first cancels any earlier loops, so toggling the integration or authorizing
            // again never leaves two EventSub connections running.
            StopTwitch();
            rewardsEnsured = false;
            // -1 matches neither wanted state (0 or 1), so UpdatePause sends a pause request as
            // soon as reward ids are known.
            pauseState = -1; // пауза будет выставлена по игровому состоянию
            twitchCts = new CancellationTokenSource();
            var token = twitchCts.Token;
            // Both loops run on thread-pool threads, share the same token so one StopTwitch ends
            // both, and reach the main thread only through the queues.
            Task.Run(() => RunAsync(token));
            Task.Run(() => ChattersLoop(token));
            Logger.LogInfo(T("Подключаюсь к Twitch...", "Connecting to Twitch..."));
        }

        private void StopTwitch()
        {
            if (twitchCts != null)
            {
                twitchCts.Cancel();
                twitchCts = null;
            }
            // Without reward ids UpdatePause stays idle until EnsureRewards fills them again. The
            // chatter list is cleared under its lock because FetchChatters may be replacing it on
            // another thread.
            rewardIds.Clear();
            lock (chatterLock) chatters.Clear();
        }

        // Определяет язык игры, так как по стандарту моды с BepInEx не поддерживают автоматическую локализацию
        private bool DetectRussian()
        {
            try
            {
                string lang = RoR2.Language.currentLanguageName;
                // Any language name beginning with ru, in any case, counts as Russian; if the
                // language system throws, English is used.
                return lang != null && lang.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string T(string russian, string english)
        {
            // Every user-facing string passes through here, so the text chosen depends on
            // isRussian at the moment of the call.
            return isRussian ? russian : english;
        }

        // Сообщение и в лог, и игроку через окно игры.
        private void Notify(string text)
        {
            Logger.LogInfo(text);
            // Callable from background tasks: the log line is written at once, while the dialog is
            // queued for Update so the UI is created on the main thread.
            mainThread.Enqueue(() => ShowMessage(text));
        }

        // Показывает окно с сообщением (если можно в этот момент).
        private void ShowMessage(string text)
        {
            try
            {
                // В этой версии игры окно делается через Create() + токены, не через конструктор.
                var dialog = SimpleDialogBox.Create(null);
                // The header and message are passed as tokens with no parameters; if creating the
                // dialog fails, the reason is logged with a readable prefix instead of reaching
                // Update's generic error log.
                dialog.headerToken = new SimpleDialogBox.TokenParamsPair("TwitchDrones");
                dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair(text);
                dialog.AddCancelButton("OK");
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось показать окно: ", "Failed to show the dialog: ") + e.Message);
            }
        }

        private DroneReward FindReward(string title)
        {
            // Linear, case-insensitive title lookup over the configured rewards; null means the
            // channel reward is not one of this mod's, which both redemption handling and
            // DeleteRewards rely on.
            foreach (var r in rewards)
                if (string.Equals(r.Name, title, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        private void Update()
        {
            if (!initialized) return;

            // Work queued by background tasks runs here, on the main thread; an exception in one
            // action is logged and the remaining actions still run.
            while (mainThread.TryDequeue(out var work))
            {
                try { work(); }
                catch (Exception e) { Logger.LogError(e.ToString()); }
            }
            while (notifications.TryDequeue(out var json))
            {
                // Redemption JSON is parsed here rather than on the socket thread; messages
                // without payload, event or reward are skipped.
                var msg = JsonUtility.FromJson<RedemptionMessage>(json);
                if (msg == null || msg.payload == null || msg.payload.@event == null || msg.payload.@event.reward == null) continue;
                var ev = msg.payload.@event;
                var reward = FindReward(ev.reward.title);
                Logger.LogInfo(T("Награда '", "Reward '") + ev.reward.title + T("' от ", "' from ") + ev.user_name + " (id " + ev.user_id + ")" + (reward != null ? T(" [НАША НАГРАДА]", " [OUR REWARD]") : ""));
                // Redemptions of other channel rewards are only logged; their status is never
                // changed.
                if (reward == null) continue;
                // Queued rather than spawned at once, because a drone needs the player's body; the
                // redemption and reward ids are kept so SpawnDrone can close the redemption on
                // Twitch.
                pending.Add(new PendingSpawn
                {
                    UserId = ev.user_id,
                    UserName = ev.user_name,
                    Master = reward.Master,
                    RedemptionId = ev.id,
                    RewardId = ev.reward.id
                });
            }
            while (chatLines.TryDequeue(out var c))
            {
                // Lines are still dequeued while messages are off, so the queue never grows; only
                // viewers who own a drone this run keep a line.
                if (!showMessagesEntry.Value) continue;
                if (!HasDroneFor(c.UserId)) continue;
                // Stamped on arrival in unscaled time, so the display timer in DrawMessage keeps
                // running while the game is paused or slowed.
                c.Time = Time.unscaledTime;
                // Only the latest line per viewer is kept: a new message replaces the old one and
                // restarts its timer.
                lastMessages[c.UserId] = c;
            }

            // Runs once per second of real time. Example: at 60 frames per second the timer drops
            // by about 0.0167 per frame and fires roughly every 60 frames, after which it is reset
            // to 1.
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 1f;
                isRussian = DetectRussian(); // можно сменить язык уже после загрузки
                ScanTeamDrones();
                UpdatePause();
            }

            // Pending spawns wait, across frames and stages, until the first player has a body;
            // then all of them are processed in arrival order and the list is emptied.
            if (pending.Count > 0 && GetOwnerBody() != null)
            {
                foreach (var p in pending) SpawnDrone(p);
                pending.Clear();
            }
        }

        private CharacterBody GetOwnerBody()
        {
            // The first local player controller is treated as the drone owner; the result is null
            // outside a run, before any player exists, or while that player has no body.
            if (Run.instance == null || PlayerCharacterMasterController.instances.Count == 0) return null;
            var master = PlayerCharacterMasterController.instances[0].master;
            return master != null ? master.GetBody() : null;
        }

        // Камера игрока для перевода мировых позиций в экранные.
        private Camera GetCamera()
        {
            // Camera.main finds the camera tagged MainCamera; when none exists OnGUI warns once
            // and draws nothing.
            return Camera.main;
        }

        // Есть ли у владельца сообщения его дрон
        private bool HasDroneFor(string userId)
        {
            // Linear scan of droneList, which holds both drones spawned for redemptions and team
            // drones renamed after viewers, so chat from either kind of owner is shown.
            foreach (var d in droneList) if (d.UserId == userId) return true;
            return false;
        }

        // Сообщение прямоугольником над подписью дрона: белый текст, полупрозрачный чёрный
        // фон, переносится по словам, высота по тексту, таймер угасания.
        private void DrawMessage(ChatLine chat, Rect nameRect)
        {
            float age = Time.unscaledTime - chat.Time;
            float lifetime = messageSecondsEntry.Value;
            // Expired lines are simply not drawn; they stay in lastMessages until replaced or
            // until the next run clears them.
            if (age > lifetime) return;
            string text = chat.Text;
            // A configured length below 10 is treated as 10. Example: MaxLength 120 and a
            // 150-character message draws the first 120 characters plus an ellipsis.
            int maxLength = Mathf.Max(10, messageLengthEntry.Value);
            if (text.Length > maxLength) text = text.Substring(0, maxLength) + "…";

            // Плавное угасание в последнюю секунду.
            float alpha = Mathf.Clamp01(lifetime - age);
            var content = new GUIContent(text);
            // Width is the one-line text width plus 20 px of padding, capped at 320; longer text
            // wraps inside that width and the height grows to fit. Example: text 400 px wide gets
            // a 320 px box, wraps at 308 px, and the box is the wrapped height plus 8.
            float width = Mathf.Min(messageStyle.CalcSize(content).x + 20f, 320f);
            float height = messageStyle.CalcHeight(content, width - 12f) + 8f;
            // The box is centered on the name and sits 4 px above it, growing upwards as lines are
            // added.
            var bg = new Rect(nameRect.center.x - width / 2f, nameRect.y - 4f - height, width, height);

            // GUI.color tints everything drawn after it, so it is restored to keep the fade from
            // leaking into later labels.
            var savedColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(bg, bgTex);
            GUI.Label(new Rect(bg.x + 6f, bg.y + 4f, width - 12f, height - 8f), content, messageStyle);
            GUI.color = savedColor;
        }

        // Рисует имя зрителя над его дроном и последнее сообщение этого зрителя.
        private void OnGUI()
        {
            if (!initialized || droneList.Count == 0) return;
            if (Event.current.type != EventType.Repaint) return;  // один проход за кадр, не два

            Camera cam = GetCamera();
            if (cam == null)
            {
                if (!cameraWarned)
                {
                    cameraWarned = true;
                    Logger.LogWarning(T("Не найдена основная камера, подписи над дронами не показываются",
                                        "Main camera not found, names above drones are not shown"));
                }
                return;
            }

            // Rebuilt only when missing or when the configured size changed; shadowStyle copies
            // nameStyle so both share font, size and alignment and differ only in colour.
            if (nameStyle == null || nameStyle.fontSize != nameSizeEntry.Value)
            {
                nameStyle = new GUIStyle(GUI.skin.label);
                nameStyle.alignment = TextAnchor.MiddleCenter;
                nameStyle.fontStyle = FontStyle.Bold;
                nameStyle.fontSize = nameSizeEntry.Value;
                nameStyle.wordWrap = false;
                nameStyle.normal.textColor = new Color(1f, 0.95f, 0.6f);
                shadowStyle = new GUIStyle(nameStyle);
                shadowStyle.normal.textColor = Color.black;
            }
            if (messageStyle == null || messageStyle.fontSize != messageSizeEntry.Value)
            {
                messageStyle = new GUIStyle(GUI.skin.label);
                messageStyle.alignment = TextAnchor.MiddleCenter;
                messageStyle.fontSize = messageSizeEntry.Value;
                messageStyle.wordWrap = true;
                messageStyle.normal.textColor = Color.white;
            }
            if (bgTex == null)
            {
                // A single pixel stretched by DrawTexture gives the translucent black box; it is
                // created once and reused every frame.
                bgTex = new Texture2D(1, 1);
                bgTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.65f));
                bgTex.Apply();
            }

            foreach (var d in droneList)
            {
                if (d.Master == null) continue;
                CharacterBody body = d.Master.GetBody();
                if (body == null) continue;

                // WorldToScreenPoint returns pixels measured from the bottom-left of the screen,
                // with z as the depth in front of the camera.
                Vector3 worldPos = body.transform.position + Vector3.up * 1.8f; // чуть выше центра дрона
                Vector3 screenPos = cam.WorldToScreenPoint(worldPos);
                // A depth at or below zero means the point is behind the camera; a depth beyond
                // MaxDistance hides the tag. Example: with MaxDistance 100, a drone 120 units
                // ahead is not labelled.
                if (screenPos.z <= 0f || screenPos.z > nameDistanceEntry.Value) continue;
                // GUI coordinates start at the top, so the screen y is flipped. Example: on a 1080
                // px screen, screen y 800 becomes GUI y 280.
                float guiY = Screen.height - screenPos.y;
                var nameRect = new Rect(screenPos.x - 150f, guiY - 15f, 300f, 30f);
                // The black copy, shifted 1.5 px right and down and drawn first, acts as a drop
                // shadow under the coloured name.
                GUI.Label(new Rect(nameRect.x + 1.5f, nameRect.y + 1.5f, nameRect.width, nameRect.height), d.UserName, shadowStyle);
                GUI.Label(nameRect, d.UserName, nameStyle);

                ChatLine chat;
                if (showMessagesEntry.Value && d.UserId != null && lastMessages.TryGetValue(d.UserId, out chat))
                    DrawMessage(chat, nameRect);
            }
        }

        private void SpawnDrone(PendingSpawn p)
        {
            // One drone per viewer per run: a repeat redemption is canceled, which returns the
            // viewer's points.
            if (usersWithDrone.Contains(p.UserId))
            {
                Logger.LogInfo(T("У ", "Viewer ") + p.UserName + T(" уже есть дрон в этом забеге, баллы возвращены", " already has a drone in this run, points refunded"));
                SetRedemptionStatus(p.RedemptionId, p.RewardId, "CANCELED");
                return;
            }

            CharacterBody owner = GetOwnerBody();
            if (owner == null) return;
            GameObject prefab;
            // Master value random draws from the filtered pool; any other value is looked up by
            // master name in MasterCatalog.
            if (string.Equals(p.Master, "random", StringComparison.OrdinalIgnoreCase))
                prefab = PickRandomDrone();
            else // название мастера для поиска в каталоге
                prefab = MasterCatalog.FindMasterPrefab(p.Master);
            if (prefab == null)
            {
                Logger.LogError(T("Не найден тип дрона '", "Drone type not found: '") + p.Master + T("', проверь настройку Master в конфиге", "', check the Master setting in the config"));
                SetRedemptionStatus(p.RedemptionId, p.RewardId, "CANCELED");
                return;
            }

            // The drone appears 2 units above the player with the player's body as summoner;
            // ignoreTeamMemberLimit lets it spawn even when the team's member limit is reached.
            var summon = new MasterSummon();
            summon.masterPrefab = prefab;
            summon.position = owner.transform.position + Vector3.up * 2f;
            summon.rotation = Quaternion.identity;
            summon.summonerBodyObject = owner.gameObject;
            summon.ignoreTeamMemberLimit = true;
            CharacterMaster master = summon.Perform();
            if (master == null)
            {
                Logger.LogError(T("Не удалось создать дрона для ", "Failed to create a drone for ") + p.UserName);
                SetRedemptionStatus(p.RedemptionId, p.RewardId, "CANCELED");
                return;
            }

            // Recorded only after a successful spawn, so a failed spawn does not use up the
            // viewer's one drone for the run.
            usersWithDrone.Add(p.UserId);
            var entry = new DroneEntry { Master = master, UserName = p.UserName, UserId = p.UserId};
            droneList.Add(entry);
            // Marking the master as seen stops ScanTeamDrones from giving this drone a second,
            // random viewer name.
            seenMasters.Add(master);
            CharacterBody body = master.GetBody();
            // The token is set to the plain viewer name; ScanTeamDrones puts it back every second
            // whenever the body's token differs.
            if (body != null) body.baseNameToken = p.UserName;
            Logger.LogInfo(T("Дрон ", "Drone ") + prefab.name + T(" для ", " for ") + p.UserName + T(" создан", " created"));
            SetRedemptionStatus(p.RedemptionId, p.RewardId, "FULFILLED");
        }

        // Исключён ли из случайного выбора дрон с этим мастером (совпадение с одним из слов).
        private bool IsExcluded(CharacterMaster m)
        {
            // Исключения сравниваются не только с названием мастера, но и с
            // названием и именем тела
            var names = new List<string>();
            names.Add(m.gameObject.name);
            if (m.bodyPrefab != null)
            {
                names.Add(m.bodyPrefab.name);
                var body = m.bodyPrefab.GetComponent<CharacterBody>();
                if (body != null)
                {
                    names.Add(body.baseNameToken);                 // напр. "DRONEBACKUP_BODY_NAME"
                    names.Add(RoR2.Language.GetString(body.baseNameToken)); // напр. "Back-up Drone"
                }
            }
            // Example: with RandomExcludeContains set to Flame, FlameDroneMaster matches through
            // its master name and is left out; the built-in word Backup also matches a body token
            // such as DRONEBACKUP_BODY_NAME.
            foreach (var piece in (BuiltInExclude + "," + randomExclude).Split(','))
            {
                string word = piece.Trim();
                if (word == "") continue;
                foreach (var name in names)
                    if (!string.IsNullOrEmpty(name) &&
                        name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // Список мастеров дронов из MasterCatalog (если checkExpansion, отбрасывает
        // дронов из выключенных DLC). В excluded складывает отсеянных (если передан).
        private List<GameObject> BuildPool(bool checkExpansion, List<string> excluded)
        {
            var list = new List<GameObject>();
            foreach (CharacterMaster m in MasterCatalog.allAiMasters)
            {
                string name = m.gameObject.name;
                // Candidates are AI masters whose object name contains Drone and that have a body
                // prefab.
                if (name.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (m.bodyPrefab == null) continue;
                // Excluded drones are recorded before the expansion check, so the excluded list
                // also names drones that a disabled expansion would remove.
                if (IsExcluded(m)) { if (excluded != null) excluded.Add(DescribeDrone(m.gameObject)); continue; }
                if (checkExpansion && Run.instance != null)
                {
                    var req = m.bodyPrefab.GetComponent<ExpansionRequirementComponent>();
                    // In a run, drones whose body needs an expansion not enabled in that run are
                    // dropped; outside a run this check is skipped even when checkExpansion is
                    // true.
                    if (req != null && req.requiredExpansion != null && !Run.instance.IsExpansionEnabled(req.requiredExpansion)) continue;
                }
                list.Add(m.gameObject);
            }
            return list;
        }

        private string DescribeDrone(GameObject masterPrefab)
        {
            // The result is the master prefab name, followed by the localized body name in
            // brackets when the master has a body with a CharacterBody component.
            string label = masterPrefab.name;
            var m = masterPrefab.GetComponent<CharacterMaster>();
            if (m != null && m.bodyPrefab != null)
            {
                var body = m.bodyPrefab.GetComponent<CharacterBody>();
                if (body != null) label = label + " (" + RoR2.Language.GetString(body.baseNameToken) + ")";
            }
            return label;
        }

        // Показывает игроку, какие дроны могут выпасть случайно и какие исключены.
        private void ShowPool()
        {
            // Expansion filtering applies only inside a run; outside one, the head text tells the
            // player the list was not checked against enabled expansions.
            bool checkExpansion = Run.instance != null;
            var excluded = new List<string>();
            var kept = new List<string>();
            foreach (var p in BuildPool(checkExpansion, excluded))
                kept.Add(DescribeDrone(p));
            string head = checkExpansion
                ? T("Дроны, которые могут выпасть (с учётом включённых DLC), всего ", "Drones that can be given (with enabled DLC taken into account), total ") + kept.Count + ": "
                : T("Дроны, которые могут выпасть, всего ", "Drones that can be given, total ") + kept.Count + T(" (DLC не проверялось, зайди в забег для точного списка): ", " (DLC not checked, join a run for the exact list): ");
            Notify(head + string.Join("; ", kept.ToArray()) + T(". Исключены (", ". Excluded (") + excluded.Count + "): " + string.Join("; ", excluded.ToArray()));
        }

        private GameObject PickRandomDrone()
        {
            // The pool is rebuilt on every pick, so it follows the current run's expansions and
            // the current exclusion words.
            var pool = BuildPool(true, null);
            if (pool.Count == 0) return null;
            // The integer overload of Random.Range excludes its upper bound, so every index from 0
            // to Count-1 is equally likely. A null result from an empty pool makes SpawnDrone
            // cancel and refund the redemption.
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        // Случайный зритель, у которого ещё нет дрона в этом забеге. Предпочитаем имена,
        // которых ещё нет у дронов; если таких нет — любой свободный.
        private ChatterInfo PickChatter()
        {
            List<ChatterInfo> list;
            // The list is copied under the lock so the background fetch can replace it while a
            // viewer is picked from the copy.
            lock (chatterLock) list = new List<ChatterInfo>(chatters);
            if (list.Count == 0) return null;
            // Viewers who already own a drone this run are left out; null means every known viewer
            // has one.
            var free = list.FindAll(c => !usersWithDrone.Contains(c.Id));
            if (free.Count == 0) return null;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in droneList) used.Add(d.UserName);
            // Display names already shown on any drone are avoided, compared case-insensitively,
            // falling back to any free viewer. Example: with two free viewers, one sharing a name
            // with an existing drone, the other one is chosen.
            var unusedNames = free.FindAll(c => !used.Contains(c.Name));
            var pick = unusedNames.Count > 0 ? unusedNames : free;
            return pick[UnityEngine.Random.Range(0, pick.Count)];
        }

        // Сканирование: дроны и их мастера игрока.
        private void ScanTeamDrones()
        {
            // восстанавливаем имена у наших дронов (то их, что создавали мы)
            foreach (var entry in droneList)
            {
                if (entry.Master == null) continue;
                CharacterBody body = entry.Master.GetBody();
                if (body != null && body.baseNameToken != entry.UserName)
                    body.baseNameToken = entry.UserName; // переопределяем имя по нашему имени
            }

            // Naming other allied drones needs a run; the restore loop above also runs outside
            // one.
            if (Run.instance == null) return;
            // Команда игрока TeamIndex.Player
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = tc.body;
                if (body == null) continue;
                CharacterMaster master = body.master;
                if (master == null) continue;
                // Player-controlled masters are not added to seenMasters, so they are looked at
                // again in every scan and always skipped.
                if (master.playerCharacterMasterController != null) continue; // это сам игрок

                // seenMasters holds every master already decided on, drone or not, so each ally is
                // handled at most once per run.
                if (seenMasters.Contains(master)) continue; // уже обработан

                // Дрон ли это вообще, исключая Backup
                string masterName = master.gameObject.name;
                // A narrower test than IsExcluded: here only masters containing Backup are
                // skipped, so other drones ruled out of the random pool can still receive viewer
                // names.
                bool isDrone = masterName.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0
                               && masterName.IndexOf("Backup", StringComparison.OrdinalIgnoreCase) < 0;
                if (!isDrone) { seenMasters.Add(master); continue; }

                var chatter = PickChatter();
                // Returning before adding the master leaves it unseen, so a later scan names it
                // once a free viewer is known.
                if (chatter == null) return; // список зрителей ещё не получен, подождём

                seenMasters.Add(master);
                usersWithDrone.Add(chatter.Id);
                droneList.Add(new DroneEntry { Master = master, UserName = chatter.Name, UserId = chatter.Id });
                // The drone shows the viewer's display name and is recorded with the viewer's id,
                // so chat from that viewer appears above it.
                body.baseNameToken = chatter.Name;
                Logger.LogInfo(T("Дрон ", "Drone ") + masterName + T(" получил имя зрителя ", " was named after viewer ") + chatter.Name);
            }

        }

        // Периодически получает полный список зрителей канала.
        private async Task ChattersLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Does nothing until Subscribe has set broadcasterId. The warning is logged
                    // only once for the plugin's lifetime, because chattersWarned is never set
                    // back to false.
                    if (broadcasterId != null) FetchChatters();
                }
                catch (Exception e)
                {
                    if (!chattersWarned)
                    {
                        chattersWarned = true;
                        Logger.LogWarning(T("Не удалось получить список зрителей: ", "Failed to get the viewer list: ") + e.Message);
                    }
                }
                // Cancellation ends the wait immediately, so StopTwitch does not leave this loop
                // sleeping for up to a minute.
                try { await Task.Delay(60000, ct); } // раз в минуту
                catch (OperationCanceledException) { break; }
            }
        }

        private void FetchChatters()
        {
            // One page of up to 1000 chatters is requested, with the broadcaster acting as
            // moderator of its own channel, which the moderator:read:chatters scope allows.
            string resp = HttpRequest("GET", apiUrl + "/chat/chatters?broadcaster_id=" + broadcasterId + "&moderator_id=" + broadcasterId + "&first=1000", null);
            // The exclusion set is rebuilt on every fetch from the lower-cased ChatterExclude
            // setting.
            var excluded = new HashSet<string>();
            foreach (var piece in chatterExclude.Split(','))
            {
                string login = piece.Trim();
                if (login != "") excluded.Add(login);
            }
            var list = new List<ChatterInfo>();
            // Matches user_id, user_login and user_name only when they appear in that order; the
            // display name may contain escaped characters, which Regex.Unescape turns back into
            // text.
            foreach (Match m in Regex.Matches(resp, "\"user_id\"\\s*:\\s*\"(\\d+)\"\\s*,\\s*\"user_login\"\\s*:\\s*\"([^\"]*)\"\\s*,\\s*\"user_name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                string id = m.Groups[1].Value;
                string login = m.Groups[2].Value.ToLowerInvariant();
                string name = Regex.Unescape(m.Groups[3].Value);
                // Skips the broadcaster, excluded logins and entries with an empty display name.
                if (id == broadcasterId || excluded.Contains(login) || name == "") continue;
                list.Add(new ChatterInfo { Id = id, Name = name });
            }
            // The whole list is swapped under chatterLock; PickChatter copies it under the same
            // lock.
            lock (chatterLock)
            {
                chatters.Clear();
                chatters.AddRange(list);
            }
        }

        // Авторизация
        private string AuthFilePath
        {
            get
            {
                // Null until LoadAuth runs in Init.
                return authFilePath;
            }
        }

        // Токены хранятся вне папки конфигов, чтобы не пропасть при её очистке.
        private void LoadAuth()
        {
            authFilePath = Path.Combine(Application.persistentDataPath, "TwitchDrones.auth");
            // Раньше файл лежал в папке конфигов — переносим его оттуда
            string old = Path.Combine(Paths.ConfigPath, "TwitchDrones.auth");
            try
            {
                // An existing file in the persistent data folder wins; the copy in the config
                // folder is deleted either way.
                if (!File.Exists(authFilePath) && File.Exists(old)) File.Copy(old, authFilePath);
                if (File.Exists(old)) File.Delete(old);
                if (!File.Exists(authFilePath)) return;
                string[] lines = File.ReadAllLines(authFilePath);
                // The access token is on the first line and the refresh token on the second;
                // missing lines give empty strings, and without a file both keep their empty
                // defaults.
                accessToken = lines.Length > 0 ? lines[0].Trim() : "";
                refreshToken = lines.Length > 1 ? lines[1].Trim() : "";
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось прочитать файл авторизации: ", "Failed to read the auth file: ") + e.Message);
            }
        }

        private void SaveAuth()
        {
            try
            {
                // Writes both tokens in the line order LoadAuth expects; after a rejected refresh
                // both are empty, so the next launch treats the integration as unauthorized.
                File.WriteAllLines(AuthFilePath, new string[] { accessToken, refreshToken });
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось сохранить файл авторизации: ", "Failed to save the auth file: ") + e.Message);
            }
        }

        // Кнопка «Авторизоваться в Twitch» в настройках мода: запускает обмен кода на токен доступа.
        private void StartAuth()
        {
            // Only an empty ClientId is caught here; other wrong values are reported by AuthAsync
            // from Twitch's reply.
            if (clientId == "")
            {
                Notify(T("Не задан ClientId. Впиши его в файл конфига com.user.twitchdrones.cfg и перезапусти игру.",
                         "ClientId is not set. Put it into the com.user.twitchdrones.cfg config file and restart the game."));
                return;
            }
            if (authRunning)
            {
                Notify(T("Авторизация уже идёт, заверши её в браузере.",
                         "Authorization is already in progress, finish it in your browser."));
                return;
            }
            // Set before the task starts, so a second click is refused even before AuthAsync has
            // begun.
            authRunning = true;
            Task.Run(() => AuthAsync());
        }

        // Сначала получает код устройства, открывает страницу Twitch и ждёт авторизацию.
        private async Task AuthAsync()
        {
            try
            {
                int status;
                string resp = PostForm(authUrl + "/device",
                    "client_id=" + Uri.EscapeDataString(clientId) + "&scopes=" + Uri.EscapeDataString(Scopes), out status);
                if (status != 200)
                {
                    Notify(T("Twitch не принял запрос авторизации. Проверь ClientId, а в настройках приложения на dev.twitch.tv тип клиента должен быть Public. Ответ: ",
                             "Twitch rejected the authorization request. Check the ClientId, and make sure the app client type on dev.twitch.tv is Public. Response: ") + resp);
                    return;
                }

                // Missing string fields become empty strings; the polling interval and the
                // lifetime of the device code default to 5 and 600 seconds.
                string deviceCode = JsonString(resp, "device_code");
                string userCode = JsonString(resp, "user_code");
                string verifyUri = JsonString(resp, "verification_uri");
                int interval = JsonInt(resp, "interval", 5);
                int expires = JsonInt(resp, "expires_in", 600);

                // Opening the browser is queued for the main thread, and the user code is also
                // shown in case the page does not open.
                mainThread.Enqueue(() => Application.OpenURL(verifyUri));
                Notify(T("Открылась страница Twitch. Нажми там «Авторизовать». Если страница не открылась, зайди на twitch.tv/activate и введи код ",
                         "The Twitch page has opened. Click Authorize there. If the page did not open, go to twitch.tv/activate and enter the code ") + userCode);

                // Polling stops when the device code expires. Example: interval 5 and expires_in
                // 600 allow at most about 120 polls.
                DateTime deadline = DateTime.UtcNow.AddSeconds(expires);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(interval * 1000);
                    string tokenResp = PostForm(authUrl + "/token",
                        "client_id=" + Uri.EscapeDataString(clientId) +
                        "&scopes=" + Uri.EscapeDataString(Scopes) +
                        "&device_code=" + Uri.EscapeDataString(deviceCode) +
                        "&grant_type=" + Uri.EscapeDataString("urn:ietf:params:oauth:grant-type:device_code"), out status);
                    if (status == 200)
                    {
                        // Tokens are replaced under authLock so a concurrent EnsureToken never
                        // sees a half-updated pair; broadcasterId is cleared because the new token
                        // may belong to another channel.
                        lock (authLock)
                        {
                            accessToken = JsonString(tokenResp, "access_token");
                            refreshToken = JsonString(tokenResp, "refresh_token");
                            broadcasterId = null;
                            SaveAuth();
                        }
                        Notify(T("Twitch подключён. Теперь можно включить интеграцию в настройках мода.",
                                 "Twitch connected. You can now enable the integration in the mod settings."));
                        // Queued so StartTwitch runs on the main thread; if the integration is on,
                        // the loops restart with the new token.
                        mainThread.Enqueue(() => { if (enabledEntry.Value) StartTwitch(); });
                        return;
                    }
                    string err = JsonString(tokenResp, "message");
                    // authorization_pending means the user has not clicked yet; slow_down adds 5
                    // seconds to every later wait; any other message ends the flow with an error.
                    if (err == "authorization_pending") continue;
                    if (err == "slow_down") { interval += 5; continue; }
                    Notify(T("Авторизация не удалась: ", "Authorization failed: ") + err);
                    return;
                }
                Notify(T("Время на авторизацию вышло, нажми кнопку ещё раз.",
                         "Authorization time ran out, press the button again."));
            }
            catch (Exception e)
            {
                Notify(T("Ошибка авторизации: ", "Authorization error: ") + e.Message);
            }
            finally
            {
                // Cleared on every exit path, including exceptions, so the button can start a new
                // flow.
                authRunning = false;
            }
        }

        // Проверяет текущий токен доступа и при необходимости обновляет его через refresh-токен.
        private bool EnsureToken()
        {
            lock (authLock)
            {
                // The stored token is validated first and refreshed only if it is missing or
                // rejected; false means neither worked. Network errors from either step propagate
                // to RunAsync, which retries after 15 seconds without discarding the tokens.
                if (accessToken != "" && ValidateToken()) return true;
                if (refreshToken != "" && RefreshAccessToken()) return true;
                return false;
            }
        }

        // Проверяет токен через эндпоинт validate и убеждается, что он выдан для нашего Client ID.
        private bool ValidateToken()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(authUrl + "/validate");
                req.Timeout = 10000;
                req.Headers.Add("Authorization", "OAuth " + accessToken);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    // The token counts as valid only if the response mentions this ClientId and
                    // every scope; a token from another app or with fewer scopes returns false and
                    // leads to a refresh.
                    return body.Contains(clientId) && HasAllScopes(body);
                }
            }
            catch (WebException we)
            {
                if (we.Response != null) return false; // ошибка Twitch: токен отозван или порченый
                throw; // сети нет, это временное
            }
        }

        private bool RefreshAccessToken()
        {
            int status;
            string resp = PostForm(authUrl + "/token",
                "client_id=" + Uri.EscapeDataString(clientId) +
                "&grant_type=refresh_token" +
                "&refresh_token=" + Uri.EscapeDataString(refreshToken), out status);
            if (status != 200)
            {
                // 400 or 401 means the refresh token itself was rejected, so both tokens are wiped
                // and the user must authorize again; other statuses keep them for a later attempt.
                if (status == 400 || status == 401) { accessToken = ""; refreshToken = ""; SaveAuth(); }
                return false;
            }
            // A refreshed token with fewer scopes than Scopes is discarded as well, forcing a new
            // authorization.
            if (!HasAllScopes(resp)) { accessToken = ""; refreshToken = ""; SaveAuth(); return false; }
            accessToken = JsonString(resp, "access_token");
            refreshToken = JsonString(resp, "refresh_token");
            SaveAuth();
            return true;
        }

        // Главный цикл: переподключается к Twitch при обрыве связи.
        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Without a usable token the loop ends for good; after the user authorizes,
                    // AuthAsync starts a fresh pair of loops.
                    if (!EnsureToken())
                    {
                        Notify(T("Twitch: нужна авторизация (или обновление прав после обновления мода). Открой настройки мода и нажми «Авторизоваться в Twitch».",
                                 "Twitch: authorization is needed (or the permissions were updated with the mod). Open the mod settings and press Authorize with Twitch."));
                        break;
                    }
                    // ListenAsync returns when the socket closes or a reconnect is needed; the
                    // loop then waits 15 seconds and connects again after a new token check.
                    await ListenAsync(ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    Logger.LogError(T("Ошибка Twitch: ", "Twitch error: ") + e.Message);
                }
                try { await Task.Delay(15000, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        // Слушает сообщения Twitch EventSub через WebSocket.
        private async Task ListenAsync(CancellationToken ct)
        {
            using (var ws = new ClientWebSocket())
            {
                await ws.ConnectAsync(new Uri(eventSubUrl), ct);
                Logger.LogInfo(T("Соединение с Twitch EventSub установлено", "Connected to Twitch EventSub"));
                // Frames are read in 8 KB pieces and appended until EndOfMessage, so a message
                // longer than the buffer arrives whole.
                var buffer = new byte[8192];
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                            // A close frame ends this connection; RunAsync then waits and
                            // reconnects.
                            if (result.MessageType == WebSocketMessageType.Close) return;
                            ms.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        string text = Encoding.UTF8.GetString(ms.ToArray());
                        // Messages are handled on this background thread; HandleMessage may call
                        // Subscribe, whose blocking HTTP requests finish before the next receive.
                        if (HandleMessage(text)) return; // старый сокет закроем сами
                    }
                }
            }
        }

        // Обрабатывает входящие сообщения. true значит, нужно переподключаться: либо Twitch этого попросил
        // (session_reconnect), либо отозвал подписку (revocation), и её нужно создать заново.
        private bool HandleMessage(string text)
        {
            // Only the first message_type in the text is used; types not listed below fall through
            // to false and keep the socket open.
            var typeMatch = Regex.Match(text, "\"message_type\"\\s*:\\s*\"([^\"]+)\"");
            if (!typeMatch.Success) return false;
            switch (typeMatch.Groups[1].Value)
            {
                case "session_welcome":
                    // The welcome carries the session id that both subscriptions must name as
                    // their WebSocket transport, so each new session after a reconnect gets its
                    // own subscriptions.
                    var idMatch = Regex.Match(text, "\"session\"\\s*:\\s*\\{\\s*\"id\"\\s*:\\s*\"([^\"]+)\"");
                    if (idMatch.Success) Subscribe(idMatch.Groups[1].Value);
                    return false;
                case "notification":
                    HandleNotification(text);
                    return false;
                case "session_reconnect":
                    Logger.LogInfo(T("Twitch просит переподключиться", "Twitch asks to reconnect"));
                    return true;
                case "revocation":
                    Logger.LogWarning(T("Twitch отозвал подписку, переподключаюсь", "Twitch revoked the subscription, reconnecting"));
                    return true;
            }
            return false;
        }

        // Распределяет уведомления по типам: сообщения чата разбираются сразу, покупки наград идут в очередь.
        private void HandleNotification(string text)
        {
            var typeMatch = Regex.Match(text, "\"subscription_type\"\\s*:\\s*\"([^\"]+)\"");
            string subType = typeMatch.Success ? typeMatch.Groups[1].Value : "";
            // Anything other than a chat message, including text with no readable subscription
            // type, is queued as a redemption for Update to parse.
            if (subType == "channel.chat.message") { HandleChatMessage(text); return; }
            notifications.Enqueue(text);
        }

        // Разбирает сообщение чата и кладёт его в очередь для показа над дроном.
        private void HandleChatMessage(string text)
        {
            var userMatch = Regex.Match(text, "\"chatter_user_id\"\\s*:\\s*\"(\\d+)\"");
            if (!userMatch.Success) return;

            // Текст собирается из кусочков chatter_message: text, mention; emote и cheermote отбрасываются.
            var sb = new StringBuilder();
            // fragments is set by any known fragment, even an emote, so a message made only of
            // emotes ends up empty and is dropped rather than falling back to the plain text.
            bool fragments = false;
            foreach (Match m in Regex.Matches(text,
                "\"type\"\\s*:\\s*\"(text|mention|emote|cheermote)\"\\s*,\\s*\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                fragments = true;
                string type = m.Groups[1].Value;
                if (type == "emote" || type == "cheermote") continue;
                sb.Append(Regex.Unescape(m.Groups[2].Value));
            }
            if (!fragments)
            {
                // Fallback used only when no fragments matched: the message's own text field.
                var plain = Regex.Match(text, "\"message\"\\s*:\\s*\\{\\s*\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (plain.Success) sb.Append(Regex.Unescape(plain.Groups[1].Value));
            }
            // Whitespace runs collapse to one space. Example: two spaces, hi, a newline, then
            // there becomes hi there.
            string msg = Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
            if (msg == "") return;
            if (ignoreCommandsEntry.Value && msg.StartsWith("!")) return;

            chatLines.Enqueue(new ChatLine { UserId = userMatch.Groups[1].Value, Text = msg });
        }

        // Создаёт подписки на покупки наград и на сообщения чата.
        private void Subscribe(string sessionId)
        {
            // Called on every welcome; the channel id lookup and EnsureRewards only do work the
            // first time.
            if (broadcasterId == null) broadcasterId = GetBroadcasterId();
            EnsureRewards();
            string body = "{\"type\":\"channel.channel_points_custom_reward_redemption.add\",\"version\":\"1\"," +
                          "\"condition\":{\"broadcaster_user_id\":\"" + broadcasterId + "\"}," +
                          "\"transport\":{\"method\":\"websocket\",\"session_id\":\"" + sessionId + "\"}}";
            // This request has no catch, so a failure propagates through ListenAsync to RunAsync,
            // which logs it and reconnects; the chat subscription below only logs its failure.
            HttpRequest("POST", apiUrl + "/eventsub/subscriptions", body);
            Logger.LogInfo(T("Подписка на награды оформлена, жду покупки...", "Subscribed to redemptions, waiting for purchases..."));
            try
            {
                // Chat is read as the broadcaster on its own channel, which the user:read:chat
                // scope allows.
                string chatBody = "{\"type\":\"channel.chat.message\",\"version\":\"1\"," +
                              "\"condition\":{\"broadcaster_user_id\":\"" + broadcasterId + "\",\"user_id\":\"" + broadcasterId + "\"}," +
                              "\"transport\":{\"method\":\"websocket\",\"session_id\":\"" + sessionId + "\"}}";
                HttpRequest("POST", apiUrl + "/eventsub/subscriptions", chatBody);
                Logger.LogInfo(T("Подписка на сообщения чата оформлена", "Subscribed to chat messages"));
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось подписаться на сообщения чата: ", "Failed to subscribe to chat messages: ") + e.Message);
            }
        }

        // Разбирает ответ Twitch GET /custom_rewards в словарь: название награды (в нижнем регистре) - id награды.
        private static Dictionary<string, string> ParseRewardList(string json)
        {
            var map = new Dictionary<string, string>();
            // Each 36-character id is paired lazily with the first title after it; when two
            // rewards share a lower-cased title, the later id overwrites the earlier one.
            foreach (Match m in Regex.Matches(json,
                "\"id\"\\s*:\\s*\"([0-9a-fA-F\\-]{36})\"[\\s\\S]*?\"title\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                map[Regex.Unescape(m.Groups[2].Value).ToLowerInvariant()] = m.Groups[1].Value;
            }
            return map;
        }

        // Создаёт награды на канале (если их ещё нет), запоминает их id (нужны для паузы).
        private void EnsureRewards()
        {
            if (rewardsEnsured) return;
            string list; // список наград канала
            try
            {
                list = HttpRequest("GET", apiUrl + "/channel_points/custom_rewards?broadcaster_id=" + broadcasterId, null);
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось получить список наград: ", "Failed to get the reward list: ") + e.Message);
                // rewardsEnsured stays false after this failure, so the next welcome after a
                // reconnect tries again.
                return;
            }
            var existing = ParseRewardList(list);

            foreach (var r in rewards)
            {
                try
                {
                    string id;
                    // Rewards already on the channel are matched by lower-cased title, so one
                    // created in an earlier session is reused and its id kept for pausing.
                    if (existing.TryGetValue(r.Name.ToLowerInvariant(), out id))
                    {
                        rewardIds[r.Name] = id;
                        Logger.LogInfo(T("Награда '", "Reward '") + r.Name + T("' уже есть на канале", "' already exists on the channel"));
                        continue;
                    }
                    // New rewards are created with only a title and a cost; JsonEscape handles
                    // quotes and backslashes in the title.
                    string body = "{\"title\":\"" + JsonEscape(r.Name) + "\",\"cost\":" + r.Cost + "}";
                    string resp = HttpRequest("POST", apiUrl + "/channel_points/custom_rewards?broadcaster_id=" + broadcasterId, body);
                    var idMatch = Regex.Match(resp, "\"id\"\\s*:\\s*\"([0-9a-fA-F\\-]{36})\"");
                    if (idMatch.Success) rewardIds[r.Name] = idMatch.Groups[1].Value;
                    Logger.LogInfo(T("Награда '", "Reward '") + r.Name + T("' создана на твоём канале", "' created on your channel"));
                }
                catch (Exception e)
                {
                    Logger.LogWarning(T("Не удалось создать награду '", "Failed to create reward '") + r.Name + "': " + e.Message);
                }
            }
            // Set even when some rewards failed to be created; those are only tried again after
            // StartTwitch clears the flag.
            rewardsEnsured = true;
        }

        // Раз в секунду сверяем, нужны ли паузы, и запускаем перевод только при изменении,
        // пробуем еще раз, если прошлый раз не получилось (например, Twitch был недоступен)
        private void UpdatePause()
        {
            // A failure becomes a 10 second pause in retries: the flag is consumed here and
            // pauseRetryAt blocks new attempts until then.
            if (pauseFailed)
            {
                pauseFailed = false;
                pauseRetryAt = Time.unscaledTime + 10f;
            }
            if (twitchCts == null || pauseBusy || rewardIds.Count == 0 || Time.unscaledTime < pauseRetryAt) return;
            // Example: with the setting on, the main menu gives 1 (paused) and a run gives 0; with
            // the setting off the result is always 0, so rewards are unpaused.
            int want = pauseOutsideRunEntry.Value && Run.instance == null ? 1 : 0; // 1 на паузе, 0 активна
            // Requests go out only when the wanted state differs from the last confirmed one; -1
            // after StartTwitch forces the first request.
            if (pauseState == want) return;
            // At most one pause task runs at a time; the flag is cleared in finally whether the
            // requests succeed or fail.
            pauseBusy = true;
            // want is captured for this task, so a state change while it runs is picked up by a
            // later once-a-second check.
            Task.Run(() =>
            {
                try
                {
                    SetRewardsPaused(want == 1);
                    // This is recorded only when every PATCH succeeded. A failed one throws, and
                    // the change is tried again 10 s later.
                    pauseState = want;
                }
                catch (Exception e)
                {
                    Logger.LogWarning(T("Не удалось изменить паузу наград: ", "Failed to change the reward pause: ") + e.Message);
                    pauseFailed = true;
                }
                finally
                {
                    pauseBusy = false;
                }
            });
        }

        // Меняет состояние всех наших наград (is_paused), пока награда на паузе Twitch её не дает купить
        // и убирает с экрана зрителя. Обёрнуто через Task.Run снаружи, так как идёт несколько запросов к Twitch.
        private void SetRewardsPaused(bool paused)
        {
            // Errors are caught per reward, so one failing PATCH does not stop the rest; the last
            // one is then thrown to the caller, which tries again.
            Exception failed = null;
            // One PATCH per stored reward id, read from the concurrent dictionary filled by
            // EnsureRewards.
            foreach (string id in rewardIds.Values)
            {
                try
                {
                    HttpRequest("PATCH", apiUrl + "/channel_points/custom_rewards?broadcaster_id=" + broadcasterId + "&id=" + id,
                        "{\"is_paused\":" + (paused ? "true" : "false") + "}");
                }
                catch (Exception e)
                {
                    Logger.LogWarning(T("Не удалось поставить паузу награде: ", "Failed to pause a reward: ") + e.Message);
                    failed = e;
                }
            }
            if (failed != null) throw failed;
            Logger.LogInfo(paused ? T("Награды на паузе (ты не в забеге)", "Rewards paused (you are not in a run)") : T("Награды снова активны", "Rewards active again"));
        }


        // Закрывает покупку на Twitch. FULFILLED ставим, когда дрон создали,
        // CANCELED - когда не смогли, тогда баллы возвращаются зрителю.
        private void SetRedemptionStatus(string redemptionId, string rewardId, string status)
        {
            // Nothing is sent unless both ids are present.
            if (string.IsNullOrEmpty(redemptionId) || string.IsNullOrEmpty(rewardId)) return;
            // Runs in the background so Update does not block on HTTP; errors are only logged.
            Task.Run(() =>
            {
                try
                {
                    HttpRequest("PATCH",
                        apiUrl + "/channel_points/custom_rewards/redemptions?id=" + redemptionId +
                        "&broadcaster_id=" + broadcasterId + "&reward_id=" + rewardId,
                        "{\"status\":\"" + status + "\"}");
                }
                catch (Exception e)
                {
                    Logger.LogWarning(T("Не удалось закрыть покупку (", "Failed to close the redemption (") + status + "): " + e.Message);
                }
            });
        }

        // Удаляет с канала награды этого мода, запрашивает список наград канала и удаляет только наши (среди них есть по имени).
        private void DeleteRewards(bool showMessage)
        {
            try
            {
                // Checks the token itself because it also runs on quit or after the loops were
                // stopped; without a usable token it returns quietly.
                if (!EnsureToken()) return;
                if (broadcasterId == null) broadcasterId = GetBroadcasterId();
                string list = HttpRequest("GET", apiUrl + "/channel_points/custom_rewards?broadcaster_id=" + broadcasterId, null);
                int removed = 0;
                foreach (Match m in Regex.Matches(list, "\"id\"\\s*:\\s*\"([0-9a-fA-F\\-]{36})\"[\\s\\S]*?\"title\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                {
                    string id = m.Groups[1].Value;
                    string title = Regex.Unescape(m.Groups[2].Value);
                    if (FindReward(title) == null) continue; // не наша награда, не трогаем
                    try
                    {
                        HttpRequest("DELETE", apiUrl + "/channel_points/custom_rewards?broadcaster_id=" + broadcasterId + "&id=" + id, null);
                        // Counted only on success; a failed delete is logged and the loop moves on
                        // to the next reward.
                        removed++;
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning(T("Не удалось удалить награду '", "Failed to delete reward '") + title + "': " + e.Message);
                    }
                }
                if (showMessage) Notify(T("Интеграция выключена, наград удалено с канала: ", "Integration disabled, rewards removed from the channel: ") + removed);
                else Logger.LogInfo(T("Выход из игры, наград удалено с канала: ", "Game exit, rewards removed from the channel: ") + removed);
            }
            catch (Exception e)
            {
                Logger.LogWarning(T("Не удалось удалить награды: ", "Failed to delete rewards: ") + e.Message);
            }
        }

        // Есть ли в ответе все нужные права (scopes).
        private static bool HasAllScopes(string json)
        {
            // A plain substring test on the raw JSON, so any occurrence of each scope string
            // counts.
            foreach (string scope in Scopes.Split(' '))
                if (!json.Contains(scope)) return false;
            return true;
        }

        private static string JsonEscape(string text)
        {
            // Only backslashes and double quotes are escaped; backslashes come first so the ones
            // added before quotes are not doubled.
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // Достаём строку по ключу (с экранированными кавычками внутри строки).
        private static string JsonString(string json, string key)
        {
            // Returns the first string value for the key anywhere in the JSON, unescaped, or an
            // empty string when absent.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }

        // Число по ключу, если его нет — значение по умолчанию.
        private static int JsonInt(string json, string key, int fallback)
        {
            // Only non-negative digit runs match; a number too large for int fails TryParse and
            // also yields fallback. Example: interval followed by 5 gives 5, and a missing key
            // gives fallback.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\\d+)");
            int v;
            return (m.Success && int.TryParse(m.Groups[1].Value, out v)) ? v : fallback;
        }

        // id канала владельца токена (на аккаунте)
        private string GetBroadcasterId()
        {
            string resp = HttpRequest("GET", apiUrl + "/users", null);
            // Takes the first numeric id in the response; without query parameters the users
            // endpoint describes the token's own user.
            Match m = Regex.Match(resp, "\"id\"\\s*:\\s*\"(\\d+)\"");
            if (!m.Success) throw new Exception(T("Не удалось узнать id канала: ", "Failed to get the channel id: ") + resp);
            return m.Groups[1].Value;
        }

        private string HttpRequest(string method, string url, string body)
        {
            // Synchronous call with the Bearer token, the Client-Id header and a 10 second
            // timeout; a non-null body is sent as UTF-8 JSON.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 10000;
            req.Headers.Add("Authorization", "Bearer " + accessToken);
            req.Headers.Add("Client-Id", clientId);
            if (body != null)
            {
                req.ContentType = "application/json";
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException we)
            {
                string text = we.Message;
                // Without a response, such as on a network failure, the exception's own message is
                // used; otherwise Twitch's error body is read and rethrown as a plain Exception so
                // callers log the server's text.
                if (we.Response != null)
                    using (var reader = new StreamReader(we.Response.GetResponseStream()))
                        text = reader.ReadToEnd();
                throw new Exception("Twitch API: " + text);
            }
        }

        // POST без авторизации для потоков авторизации. Достаёт код состояния
        private string PostForm(string url, string form, out int status)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 15000;
            req.ContentType = "application/x-www-form-urlencoded";
            byte[] data = Encoding.UTF8.GetBytes(form);
            req.ContentLength = data.Length;
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    status = (int)resp.StatusCode;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException we)
            {
                var httpResp = we.Response as HttpWebResponse;
                // HTTP error responses return their body and status like a success, so callers
                // branch on status; only failures with no response at all throw.
                if (httpResp == null) throw; // сети нет, это временное
                status = (int)httpResp.StatusCode;
                using (var reader = new StreamReader(httpResp.GetResponseStream()))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Both tokens start empty and empty means absent throughout; LoadAuth, AuthAsync and
        /// RefreshAccessToken replace them.
        /// </summary>
        private string accessToken = "";
        private string refreshToken = "";
        /// <summary>
        /// Serializes token checks and replacement between the authorization flow and the Twitch
        /// loop.
        /// </summary>
        private readonly object authLock = new object();
        /// <summary>
        /// Rewards built from the config in Init and only read afterwards, including by background
        /// tasks.
        /// </summary>
        private readonly List<DroneReward> rewards = new List<DroneReward>();
        /// <summary>
        /// Raw redemption notification JSON from the socket thread, parsed in Update.
        /// </summary>
        private readonly ConcurrentQueue<string> notifications = new ConcurrentQueue<string>();
        /// <summary>
        /// Actions from background tasks that must run on the Unity main thread; Update drains it
        /// every frame.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();
        /// <summary>
        /// Redemptions waiting for the player's body; used only on the main thread.
        /// </summary>
        private readonly List<PendingSpawn> pending = new List<PendingSpawn>();
        /// <summary>
        /// Drones carrying a viewer's name in this run, both spawned and renamed ones; read by
        /// OnGUI, PickChatter and HasDroneFor, and cleared at run start.
        /// </summary>
        private readonly List<DroneEntry> droneList = new List<DroneEntry>();
        /// <summary>
        /// Viewer ids that already own a drone in this run.
        /// </summary>
        private readonly HashSet<string> usersWithDrone = new HashSet<string>();
        /// <summary>
        /// Reward title to Twitch reward id; filled on the socket thread by EnsureRewards and read
        /// by UpdatePause on the main thread and by the pause task.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> rewardIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Last pause state confirmed by Twitch: 1 paused, 0 active, -1 unknown.
        /// </summary>
        private int pauseState = -1;
        private readonly object chatterLock = new object();
        /// <summary>
        /// Latest viewer list from FetchChatters, replaced as a whole under chatterLock.
        /// </summary>
        private readonly List<ChatterInfo> chatters = new List<ChatterInfo>();
        /// <summary>
        /// Parsed chat lines from the socket thread, moved into lastMessages by Update.
        /// </summary>
        private readonly ConcurrentQueue<ChatLine> chatLines = new ConcurrentQueue<ChatLine>();
        /// <summary>
        /// Last chat line per viewer id, used only on the main thread.
        /// </summary>
        private readonly Dictionary<string, ChatLine> lastMessages = new Dictionary<string, ChatLine>();
        /// <summary>
        /// Allied masters already handled this run by ScanTeamDrones or SpawnDrone.
        /// </summary>
        private readonly HashSet<CharacterMaster> seenMasters = new HashSet<CharacterMaster>();
    }
}
