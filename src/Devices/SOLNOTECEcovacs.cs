/*
 * Links one cloud account to many vacuums. Link signs in through EcovacsCloud, lists the account's
 * robots and wraps each one in an EcovacsVacuum. It then joins the MQTT broker and queues a first
 * full read of every vacuum on the thread pool. After that, MQTT pushes arrive through
 * deviceEvent, a sweep poller rereads every vacuum, and a token timer renews the session a day
 * before it expires. The device tables, timers and refresh throttle are shared across these
 * threads under devicesLock, while linkLock keeps Link and a token refresh from overlapping; a
 * vacuum is passed to onAdd once, and only after that to onUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    // Ecovacs cloud + MQTT. One connection carries many vacuums; each is an EcovacsVacuum device.
    public class SOLNOTECEcovacs : SOLNOTECBaseActions
    {
        /// <summary>
        /// Rereads all vacuums every pollingSeconds; sweepDevices reports each round back to it as
        /// succeeded or failed.
        /// </summary>
        SOLNOTECPolling sweepPoller;
        /// <summary>
        /// Created by Link with a 30 second delay; when it fires it runs announcePending.
        /// </summary>
        SOLNOTECTimer announceTimer;
        /// <summary>
        /// Only one refresh is pending at a time, because every place that schedules one disposes
        /// the previous timer first.
        /// </summary>
        SOLNOTECTimer tokenTimer;
        /// <summary>
        /// Set when MQTT reports not ready, so only a ready that follows a drop triggers a reread
        /// of the vacuums.
        /// </summary>
        bool wasDisconnected;
        /// <summary>
        /// Volatile because Link and tickTokenRefresh read it without holding devicesLock, the lock
        /// under which Dispose sets it.
        /// </summary>
        volatile bool disposed;
        /// <summary>
        /// Receives cloud.save() after Link authenticates and after each successful token refresh,
        /// so the host can pass the blob back to Link as saved.
        /// </summary>
        public Action<string> onToken;
        /// <summary>
        /// Each vacuum's alerts are forwarded here together with the vacuum that raised them.
        /// </summary>
        public Action<EcovacsVacuum, string> onAlert;
        /// <summary>
        /// Link and tickTokenRefresh both take this lock, so two sign-ins or renewals never run at
        /// once on the shared cloud object.
        /// </summary>
        readonly object linkLock = new object();
        /// <summary>
        /// Guards Devices, discovered, initialized, lastNudge, refreshWindow, the timers and the
        /// disposed flag.
        /// </summary>
        readonly object devicesLock = new object();
        readonly EcovacsCloud cloud = new EcovacsCloud();
        readonly EcovacsMqtt mqtt = new EcovacsMqtt();
        /// <summary>
        /// Holds dids that have been created but not yet passed to onAdd. announce removes each
        /// entry once, and while an entry is present, onUpdate is held back for that vacuum.
        /// </summary>
        readonly HashSet<string> discovered = new HashSet<string>();
        /// <summary>
        /// Kept so later token refreshes can fall back to a password sign-in.
        /// </summary>
        string loginPassword = string.Empty;
        /// <summary>
        /// Dids whose full first read has completed, including alerts, wash info, map and rooms.
        /// </summary>
        readonly HashSet<string> initialized = new HashSet<string>();
        /// <summary>
        /// Time of the last token refresh attempt; MinValue lets the first request run at once.
        /// </summary>
        DateTime lastNudge = DateTime.MinValue;
        /// <summary>
        /// Minimum seconds between requested refreshes. It starts at 900, doubles on each throttled
        /// request up to 6 hours, and goes back to 900 after a successful refresh.
        /// </summary>
        int refreshWindow = 900;

        public SOLNOTECEcovacs()
        {
            // Wired once here; Link only reassigns the logging and exception handlers, so MQTT
            // keeps routing into this instance across relinks.
            mqtt.onEvent = deviceEvent;
            mqtt.onReady = mqttReady;
            mqtt.onRefused = mqttRefused;
        }

        /// <summary>
        /// Keyed by robot did; ensureVacuum adds or refreshes entries and nothing here removes
        /// them.
        /// </summary>
        public Dictionary<string, EcovacsVacuum> Devices { get; private set; } = 
            new Dictionary<string, EcovacsVacuum>();
        /// <summary>
        /// Reset at the start of each Link and copied from the cloud's own flag when sign-in fails
        /// there.
        /// </summary>
        public bool wasRefused { get; private set; }

        public bool needsVerification { get { return cloud.needsVerification; } }
        public int mqttPort { get; set; } = 443;
        public string cloudAddress 
        { 
            get { return cloud.cloudAddress; }
            // Null becomes empty, so the cloud object is never given a null address.
            set { cloud.cloudAddress = value ?? string.Empty; }
        }

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("[API] setConsole (shared log + cloud/MQTT + each vacuum for command/reply tracing)");
            cloud.onConsole = console;
            mqtt.onConsole = console;
            // Vacuums created later pick up onConsole in ensureVacuum, so only the existing ones
            // need it here.
            lock (devicesLock)
                foreach (EcovacsVacuum vacuum in Devices.Values) { vacuum.onConsole = console; }
        }

        // Validates email/password only — no vacuum link, no tokens touched.
        public bool? checkLogin(string email, string password, string country)
        {
            onConsole?.Invoke("[API] checkLogin → cloud.checkLogin only (EU login-only host layer) for " + email);
            // Using a separate, disposable cloud object leaves the live session, tokens and saved
            // state untouched.
            EcovacsCloud probe = new EcovacsCloud();
            probe.onConsole = onConsole;
            probe.onException = onException;
            probe.cloudAddress = cloudAddress;
            using (probe) { return probe.checkLogin(email, password, country); }
        }

        // Joins the cloud + MQTT and discovers the vacuums. Call again with a new password to relink.
        public bool Link(string email, string password, string country, string saved = "")
        {
            onConsole?.Invoke("[API] Link → cloud/MQTT only for " + email + ", country " + country);
            lock (linkLock)
            {
                if (disposed) return false;
                try
                {
                    onBegin?.Invoke();
                    wasRefused = false;
                    // Stored for later refreshes, with null treated as empty.
                    loginPassword = password ?? string.Empty;
                    cloud.onConsole = onConsole;
                    cloud.onException = onException;
                    mqtt.onConsole = onConsole;
                    mqtt.onException = onException;
                    // The saved blob is restored first, so an existing token or renewal can spare
                    // a password sign-in.
                    cloud.load(saved, (email ?? string.Empty).Trim(), country);
                    // Evaluation stops at the first success: a loaded token skips the rest,
                    // renewal is tried before the password, and Link gives up only when all three
                    // fail.
                    if (!cloud.hasToken && !cloud.renew() && !cloud.signIn(loginPassword))
                    {
                        wasRefused = cloud.wasRefused;
                        if (wasRefused) onInvalidLogin?.Invoke();
                        onError?.Invoke("Ecovacs login failed: " + cloud.lastError);
                        return false;
                    }
                    // Persists the credentials before the device list is read.
                    refreshToken();
                    List<EcovacsRobotInfo> robots = cloud.readRobots();
                    // A device list refused for auth gets one retry after a renewal or fresh
                    // sign-in; any other null result ends Link.
                    if (robots == null && cloud.authRefused)
                        if (cloud.renew() || cloud.signIn(loginPassword))
                        {
                            refreshToken();
                            robots = cloud.readRobots();
                        }
                    if (robots == null) { onError?.Invoke("Ecovacs device list failed: " + cloud.lastError + " — relink on the web side"); return false; }
                    if (disposed) return false;
                    isLinked = true; isOnline = true;
                    // Robots whose company is "chuangyi" are only logged; all others get a vacuum.
                    foreach (EcovacsRobotInfo robot in robots)
                        if (robot.company == "chuangyi")
                            onError?.Invoke("Ecovacs robot " + robot.name + " is model class " + robot.cls + " — Mova/HOBOT is a model-specific dialect, not supported");
                        else ensureVacuum(robot);

                    // Every robot has already been passed to mqtt.watch by ensureVacuum before the
                    // broker link is made.
                    mqtt.Link(cloud.mqttHost, mqttPort, cloud.session);
                    // Each vacuum, including ones kept from an earlier Link, gets poll with init
                    // set on a pool thread; Link does not wait for these reads.
                    foreach (EcovacsVacuum vacuum in getVacuums()) ThreadPool.QueueUserWorkItem(o => initVacuum(vacuum));

                    lock (devicesLock)
                    {
                        // Dispose sets the flag and disposes the timers under this same lock, so
                        // this check stops a timer from being created after Dispose.
                        if (disposed) return false;
                        announceTimer?.Dispose();
                        announceTimer = new SOLNOTECTimer(announcePending, 30, false, false);
                        sweepPoller?.Dispose();
                        sweepPoller = new SOLNOTECPolling();
                        sweepPoller.onTimedout = sweepDevices;
                        sweepPoller.Start(pollingSeconds);
                    }
                    // Replaces any existing token timer with one based on the new session's
                    // expiry.
                    scheduleTokenRefresh();
                    return true;
                }
                catch (Exception e) { onException?.Invoke("Ecovacs login failed", e); return false; }
            }
        }

        // The opaque state blob carries every cloud credential — Save it where secrets are stored.
        void refreshToken()
        {
            onConsole?.Invoke("[API] exportToken → cloud.save() (local blob only; onToken is delegate for GUI persist)");
            // An exception from saving or from the handler goes to onException instead of failing
            // the caller.
            try { onToken?.Invoke(cloud.save()); }
            catch (Exception e) { onException?.Invoke("exportToken", e); }
        }

        void ensureVacuum(EcovacsRobotInfo robot)
        {
            lock (devicesLock)
            {
                if (disposed) return;
                EcovacsVacuum vacuum;
                // A known did keeps its vacuum object and only has its info replaced, so
                // references the host already holds stay valid.
                if (!Devices.TryGetValue(robot.did, out vacuum))
                {
                    vacuum = new EcovacsVacuum(robot);
                    vacuum.onConsole = onConsole;
                    vacuum.onException = onException;
                    vacuum.onAlert = (v, alert) => onAlert?.Invoke(v, alert);
                    Devices[robot.did] = vacuum;
                    discovered.Add(robot.did);
                }
                else vacuum.setInfo(robot);
                // Reassigned on every call, so commands from the vacuum always go through this
                // instance's sendAction.
                vacuum.send = (action, body) => sendAction(vacuum, action, body);
            }
            // Runs outside the lock, for known robots as well as new ones.
            mqtt.watch(robot);
        }

        // Adds a discovered vacuum to the device list, once.
        void announce(EcovacsVacuum vacuum)
        {
            // Remove succeeds only on the first call for a did, so onAdd fires at most once per
            // vacuum even when poll and announcePending run together.
            lock (devicesLock) { if (disposed || !discovered.Remove(vacuum.info.did)) return; }
            onConsole?.Invoke("Adding to the device list: " + vacuum.Name);
            onAdd?.Invoke(vacuum);
        }

        /// <summary>
        /// True while the vacuum is still waiting for onAdd; callers skip onUpdate in that case.
        /// </summary>
        bool isManaged(EcovacsVacuum vacuum) { lock (devicesLock) { return discovered.Contains(vacuum.info.did); } }

        JToken sendAction(EcovacsVacuum vacuum, string action, JToken body)
        {
            string error;
            JToken reply = cloud.command(vacuum.info, action, body, out error);
            // Only the change to offline is reported; a vacuum that is already offline is not
            // marked again.
            if (reply == null && (error == "timeout" || error == "offline"))
                if (vacuum.isAvailable) { vacuum.setOnline(false); if (!isManaged(vacuum)) onUpdate?.Invoke(vacuum); }
            // Treated as a stale token: a throttled refresh is requested instead of refreshing
            // immediately.
            if (error == "invalid parameter") requestTokenRefresh();
            return reply;
        }

        void sweepDevices()
        {
            onConsole?.Invoke("[API] sweepDevices → second otaDeviceControl barrage per vacuum (keep env ECOVACS_POLLING_SECONDS high — not iot-control)");
            bool any = false;
            // Using |= keeps polling every vacuum, even after one has succeeded.
            foreach (EcovacsVacuum vacuum in getVacuums()) any |= poll(vacuum, false);
            if (any) { sweepPoller?.Succeeded(); return; }
            // With no vacuums, neither outcome is reported to the poller.
            if (getVacuums().Count > 0) sweepPoller?.Failed();
        }

        // After the MQTT link comes back from a drop, every vacuum is read again.
        void mqttReady(bool ready)
        {
            onConsole?.Invoke(string.Format("[API] mqttReady({0})", ready));
            if (!ready) { wasDisconnected = true; return; }
            // The first ready after Link is ignored because Link has already queued the reads.
            if (!wasDisconnected) return;
            wasDisconnected = false;
            foreach (EcovacsVacuum vacuum in getVacuums()) ThreadPool.QueueUserWorkItem(o => initVacuum(vacuum));
        }

        // Poll one vacuum's state. Returns whether any read succeeded.
        bool poll(EcovacsVacuum vacuum, bool init)
        {
            onConsole?.Invoke(string.Format("[API] poll({0}, init={1})", vacuum.Name, init));
            try
            {
                // A vacuum that was never fully read is treated as an init poll, so a sweep
                // retries a first read that failed earlier.
                lock (devicesLock) { init |= !initialized.Contains(vacuum.info.did); }

                bool changed = false;
                JToken status = sendAction(vacuum, "getStats", null);
                // A vacuum that is unreachable on its first read is still added to the device list
                // and left for a later poll.
                if (status == null) { if (init) announce(vacuum); return false; }
                if (!vacuum.isAvailable)
                    vacuum.setOnline(true);
                changed |= vacuum.apply("stats", status);
                changed |= vacuum.apply("getBattery", sendAction(vacuum, "getBattery", null));
                // Model flags choose the clean-state query, and that same name is the key passed
                // to apply; for example, a cleanV2 model without workState asks for
                // getCleanInfo_V2.
                string stateKey = vacuum.model.workState ? "getWorkState" : (vacuum.model.cleanV2 ? "getCleanInfo_V2" : "getCleanInfo");
                changed |= vacuum.apply(stateKey, sendAction(vacuum, stateKey, null));
                changed |= vacuum.apply("getLifeSpan", sendAction(vacuum, "getLifeSpan", null));
                // These reads run until the first successful poll; their results are not counted
                // in changed.
                if (init)
                {
                    vacuum.apply("triggerAlerts", sendAction(vacuum, "getTrigger", null));
                    vacuum.apply("washInfo", sendAction(vacuum, "getWashInfo", null));
                    vacuum.apply("roomInfo", sendAction(vacuum, "getMapInfo",
                        new JArray("ail", "stationLoc", "roomLoc")));
                    discoverRooms(vacuum);
                    lock (devicesLock)
                    {
                        initialized.Add(vacuum.info.did);
                    }
                    announce(vacuum);
                }
                // This parses as (changed | init) && !isManaged. announce has just cleared the
                // pending entry, so unless the object was disposed, an init poll fires onUpdate
                // right after onAdd.
                if (changed | init && !isManaged(vacuum)) onUpdate?.Invoke(vacuum);
                return true;
            }
            catch (Exception e) { onException?.Invoke("[API] poll", e); return false; }
        }

        // Room names from the cloud, for the current map.
        void discoverRooms(EcovacsVacuum vacuum)
        {
            onConsole?.Invoke("Discovering rooms (ROOM_MAP_IDS / ROOM_NAMES) for " + vacuum.Name);
            JToken data = sendAction(vacuum, "getCachedMapInfo", null);
            // The reply may wrap the map list in a "data" field or may be the list itself.
            JArray attr = (data as JObject)?["data"] as JArray ?? data as JArray;
            // The "default" map is preferred, with "primary" as the fallback; if neither exists,
            // applyRooms is not called and the earlier rooms stay.
            JToken map = attr?.FirstOrDefault(x => EcovacsText.str(x["type"]) == "default")
                ?? attr?.FirstOrDefault(x => EcovacsText.str(x["type"]) == "primary");
            if (map == null) return;
            string mid = EcovacsText.str(map["mid"]);
            JObject meta = sendAction(vacuum, "getMapSet", new JObject { { "mid", mid }, { "type", "ar" } }) as JObject;
            JArray subset = meta?["subsetArray"] as JArray;
            // A missing subset array also leaves the earlier rooms in place.
            if (subset == null) return;
            string sid = EcovacsText.str(meta["sid"]);
            List<Tuple<string, string>> rooms = new List<Tuple<string, string>>();
            foreach (JObject area in subset.OfType<JObject>())
            {
                string id = EcovacsText.str(area["mssid"]);
                if (id.Length == 0) continue;
                string name = EcovacsVacuum.roomName(area);
                // A name missing from the map set is fetched per room with getSubSet; if that
                // reply is not an object, the id-based name is used.
                if (name.Length == 0)
                {
                    JObject sub = sendAction(vacuum, "getSubSet", new JObject
                    {
                        { "mid", mid }, { "sid", sid }, { "type", "ar" }, { "mssid", id }
                    }) as JObject;
                    if (sub != null) name = EcovacsVacuum.roomName(sub);
                }
                // A room without a readable name is named by its id.
                rooms.Add(Tuple.Create(id, name.Length > 0 ? name : "Room " + id));
            }
            // Receives every room of this map, in subset order.
            vacuum.applyRooms(rooms);
        }

        // Routes an MQTT push to the right vacuum's model.
        void deviceEvent(string did, string type, JToken data)
        {
            EcovacsVacuum vacuum;
            lock (devicesLock) { Devices.TryGetValue(did, out vacuum); }
            // Pushes for dids that are not in Devices are dropped.
            if (vacuum == null) return;
            // apply reports whether anything changed; unchanged pushes and vacuums still waiting
            // for onAdd produce no onUpdate.
            if (vacuum.apply(type, data))
            {
                if (!isManaged(vacuum))
                    onUpdate?.Invoke(vacuum);
            }
        }

        // A day before expiry, on a timer instead of riding a command's heels.
        void scheduleTokenRefresh()
        {
            // Seconds until one day before expiry; an expiry 3 days away gives 172800.
            long wait = cloud.session.expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 24 * 3600;
            // Clamped to between 60 seconds and 7 days. An expiry less than a day away gives 60,
            // and one 30 days away waits 604800 seconds and is checked again then.
            int seconds = (int)Math.Max(60, Math.Min(wait, 7 * 24 * 3600));
            lock (devicesLock)
            {
                if (disposed) return;
                tokenTimer?.Dispose();
                tokenTimer = new SOLNOTECTimer(tickTokenRefresh, seconds, false, false);
            }
        }

        void requestTokenRefresh()
        {
            onConsole?.Invoke("[API] requestTokenRefresh → ensureToken later (refresh throttle)");
            lock (devicesLock)
            {
                if (disposed) return;
                // On the first call lastNudge is MinValue, so elapsed is huge and the refresh runs
                // at once.
                double elapsed = (DateTime.UtcNow - lastNudge).TotalSeconds;
                // Example: with a window of 900 and the last attempt 300 seconds ago, the timer
                // fires in 601 seconds and the window becomes 1800. This replaces the expiry
                // timer, which the tick schedules again.
                if (elapsed < refreshWindow)
                {
                    tokenTimer?.Dispose();
                    tokenTimer = new SOLNOTECTimer(tickTokenRefresh, (int)(refreshWindow - elapsed) + 1, false, false);
                    refreshWindow = Math.Min(refreshWindow * 2, 6 * 3600);
                    return;
                }
            }
            // Queued outside the lock because tickTokenRefresh takes linkLock and makes network
            // calls.
            ThreadPool.QueueUserWorkItem(queuedTokenRefresh);
        }

        void tickTokenRefresh()
        {
            onConsole?.Invoke("[API] tickTokenRefresh → ensureToken (scheduled)");
            if (disposed) return;
            // Recorded before signing in, so requests made during a slow or failed refresh are
            // throttled too.
            lock (devicesLock) { lastNudge = DateTime.UtcNow; }
            lock (linkLock)
            {
                if (!cloud.renew() && !cloud.signIn(loginPassword))
                {
                    onError?.Invoke("Ecovacs token refresh failed: " + cloud.lastError + " — relink on the web side");
                    if (cloud.wasRefused) onInvalidLogin?.Invoke();
                    // After a failure the refresh retries hourly and skips the expiry-based
                    // schedule below.
                    lock (devicesLock) { if (!disposed) { tokenTimer?.Dispose(); tokenTimer = new SOLNOTECTimer(tickTokenRefresh, 3600, false, false); } }
                    return;
                }
                lock (devicesLock) { refreshWindow = 900; }
                refreshToken();
                // Reconnects MQTT with the renewed session.
                mqtt.Link(cloud.mqttHost, mqttPort, cloud.session);
                // A null robot list is treated as empty. Known robots get fresh info, and new ones
                // also get a queued first read.
                foreach (EcovacsRobotInfo robot in cloud.readRobots() ?? new List<EcovacsRobotInfo>())
                    if (robot.company != "chuangyi") { bool known; lock (devicesLock) { known = Devices.ContainsKey(robot.did); } ensureVacuum(robot); if (!known) { EcovacsVacuum vacuum; lock (devicesLock) { Devices.TryGetValue(robot.did, out vacuum); } if (vacuum != null) ThreadPool.QueueUserWorkItem(o => initVacuum(vacuum)); } }
            }
            scheduleTokenRefresh();
        }

        /// <summary>
        /// Returns a snapshot, so callers can poll without holding the lock.
        /// </summary>
        List<EcovacsVacuum> getVacuums() { lock (devicesLock) return Devices.Values.ToList(); }

        public override void Dispose()
        {
            onConsole?.Invoke("[API] Dispose → timers only — no cloud logout / no iot-control");
            lock (devicesLock)
            {
                disposed = true;
                announceTimer?.Dispose();
                sweepPoller?.Dispose();
                tokenTimer?.Dispose();
            }
            // MQTT and cloud are disposed outside devicesLock. linkLock is not taken, so a Link in
            // progress notices disposed at its next check.
            mqtt.Dispose();
            cloud.Dispose();
            base.Dispose();
        }

        void mqttRefused(string reason)
        {
            // A refused broker connection is treated as an expired MQTT token.
            onError?.Invoke("Ecovacs device unreachable: " + reason + " — refreshing the mqtt token");
            requestTokenRefresh();
        }

        // Vacuums whose first read has not landed yet are added to the device list anyway.
        void announcePending()
        {
            // announce ignores vacuums that were already added, so this only adds the ones still
            // pending.
            foreach (EcovacsVacuum vacuum in getVacuums()) announce(vacuum);
        }

        /// <summary>
        /// Adapts tickTokenRefresh to the thread pool's WaitCallback signature.
        /// </summary>
        void queuedTokenRefresh(object state) { tickTokenRefresh(); }

        /// <summary>
        /// Thread pool entry point for a vacuum's full first read.
        /// </summary>
        void initVacuum(EcovacsVacuum vacuum) { poll(vacuum, true); }
    }
}
