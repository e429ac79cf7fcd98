/*
 * Keeps a device table and a feature table in step with the server and turns its features into
 * building-control entities. Link checks the address, builds two HTTP clients and two work queues,
 * then snapshotPull reads the feature values, their control listing and the events list, rebuilds
 * the entity table and opens the text socket; when the server does not answer, a doubling retry
 * timer tries again. linkRx splits the socket stream into lines, parse keeps only ST,ref,value
 * lines for features some entity uses, and the event queue applies each value, re-reads that
 * feature and updates its entities, while an empty entry forces a full re-read. Commands and event
 * runs wait on their own queue and go out over the other client. linkGate serializes Link with
 * retries, refreshGate serializes table rebuilds, and Devices, Features and announcedDevices are
 * each locked on their own for short reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    //==========================================================================
    public class SOLNOTECHomeSeer : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        /// <summary>
        /// Port 80 is left out of the request URL that server() builds; any other port is written
        /// after the host.
        /// </summary>
        public const int defaultPort = 80;
        /// <summary>
        /// Used when Link is given an ASCII port of zero or less.
        /// </summary>
        public const int defaultAsciiPort = 11000;
        /// <summary>
        /// First delay, in seconds, of the retry timer that Link arms when it is told to wait for
        /// an unreachable server.
        /// </summary>
        public const int retrySeconds = 60;
        /// <summary>
        /// Cap for the doubling retry delay: attempts come after 60, 120 and 240 seconds, then
        /// every 300 seconds.
        /// </summary>
        public const int retryMaximum = 300;
        public const int checkSeconds = 5;

        /// <summary>
        /// Held by Link and retryPull so a relink and a timed retry never run snapshotPull at the
        /// same time.
        /// </summary>
        private readonly object linkGate = new object();
        /// <summary>
        /// Held around refresh so a full pass from Link or retryPull and one from the event queue's
        /// rereadAll never interleave their table updates.
        /// </summary>
        private readonly object refreshGate = new object();
        /// <summary>
        /// Carries an incomplete socket line from one linkRx call to the next; it is locked on
        /// itself and cleared by linkUp, so text left from a dropped connection is not joined to
        /// the next one.
        /// </summary>
        private readonly StringBuilder lineBuilder = new StringBuilder();
        /// <summary>
        /// Ids already announced through onAdd; an id leaves this set only when publish replaces
        /// its device with one of another kind, so the replacement is announced again.
        /// </summary>
        private readonly HashSet<string> announcedDevices = new HashSet<string>();
        private SOLNOTECHttp http = null;                              // JSON (feature-values) channel
        /// <summary>
        /// Second client; the command queue sends through it.
        /// </summary>
        private SOLNOTECHttp commandHttp = null;
        private SOLNOTECTcp tcp = null;                                // ASCII channel
        /// <summary>
        /// Holds "ref,value" lines from parse and empty strings from linkUp and polling; its
        /// handler applyEvent treats an empty entry as a request for a full re-read.
        /// </summary>
        private PCQueue<string> events = null;                      // queued lines from the ASCII socket
        /// <summary>
        /// Holds feature values from command and event runs from runEvent; both kinds go to
        /// sendCommand.
        /// </summary>
        private PCQueue<HomeSeerCommand> commands = null;           // queued commands to HomeSeer
        /// <summary>
        /// One-shot timer armed by retry; it is replaced on each re-arm and disposed by stop.
        /// </summary>
        private SOLNOTECTimer retryTimer = null;
        /// <summary>
        /// One-shot timer armed by rereadAll after a failed full re-read; it calls polling after 60
        /// seconds.
        /// </summary>
        private SOLNOTECTimer checkTimer = null;
        /// <summary>
        /// Delay for the next retry timer; every Link resets it to retrySeconds and each retry call
        /// doubles it.
        /// </summary>
        private int retryDelay = retrySeconds;
        private int port = defaultAsciiPort;
        private int httpPort = defaultPort;
        /// <summary>
        /// Set only by Dispose and never cleared, so after disposal Link returns false and
        /// sendCommand, rereadAll and the socket handlers return early.
        /// </summary>
        private volatile bool stopping = false;
        /// <summary>
        /// Set once snapshotPull has read the server; retryPull stops re-arming once it is true,
        /// and stop clears it.
        /// </summary>
        private volatile bool validated = false;
        /// <summary>
        /// Backs isOnline; true from linkUp until linkDown or stop.
        /// </summary>
        private volatile bool isConnected = false;
        /// <summary>
        /// Limits the ASCII-port warning to one per Link call.
        /// </summary>
        private volatile bool asciiWarned = false;
        /// <summary>invoked when the ASCII socket does not accept the connection.</summary>
        public Action<string> onAsciiNotListening; // (message)

        /// <summary>credentials sent with every request.</summary>
        public string Username { get; private set; } = string.Empty;
        /// <summary>
        /// Kept exactly as given, without trimming, unlike Username; it travels in the query
        /// string, in the basic-auth header and in the ASCII login line.
        /// </summary>
        public string Password { get; private set; } = string.Empty;

        /// <summary>true while the ASCII socket is connected.</summary>
        public override bool isOnline => isConnected;

        /// <summary>device table keyed by HomeSeer device id.</summary>
        public Dictionary<string, IHomeSeerDevice> Devices { get; private set; } = new Dictionary<string, IHomeSeerDevice>();

        /// <summary>feature table keyed by Ref.</summary>
        public Dictionary<string, HomeSeerFeature> Features { get; private set; } = new Dictionary<string, HomeSeerFeature>();

        public override string ToString()
        {
            // One-line status with the address, HTTP and ASCII ports, table sizes, socket state
            // and temperature unit.
            return $"SOLNOTEC.HomeSeer {{ {Address}:{httpPort}/{port}, devices = {Devices.Count}, features = {Features.Count}, up = {isOnline}, unit = {isCentigrade} }}";
        }

        public override void Dispose()
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|Dispose]");
            try
            {
                // stopping is set before stop so handlers already running on the queues or the
                // socket see it and return early instead of using the links being disposed.
                stopping = true;
                stop();
                base.Dispose();
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|Dispose]", ex); }
        }

        /// <summary>forget the link but leave the object reusable.</summary>
        private void stop()
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|stop]");
            // Each link, timer and queue is copied to a local and its field is cleared before
            // anything is disposed, so handlers that read the fields with ?. in the meantime find
            // null and do nothing.
            SOLNOTECTcp link = tcp;
            SOLNOTECTimer retry = retryTimer;
            SOLNOTECTimer check = checkTimer;
            PCQueue<string> line = events;
            PCQueue<HomeSeerCommand> command = commands;
            SOLNOTECHttp server = http;
            SOLNOTECHttp commandClient = commandHttp;
            tcp = null; retryTimer = null; checkTimer = null;
            events = null; commands = null; http = null; commandHttp = null;
            // The device and feature tables are kept, so a later Link can match the rebuilt
            // devices to the existing entries by id.
            validated = false; isConnected = false;
            retry?.Dispose(); check?.Dispose(); link?.Dispose();
            line?.Stop(false); command?.Stop(false); server?.Dispose(); commandClient?.Dispose();
        }

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke($"[SOLNOTECHomeSeer|setConsole] enabled = {(console != null)}");
            // Clients and devices created later take onConsole when they are built; this passes
            // the new sink to the ones that exist now. Each field is read into a local so a
            // concurrent stop cannot null it between the check and the use.
            SOLNOTECTcp link = tcp; if (link != null) { link.onConsole = console; }
            SOLNOTECHttp server = http; if (server != null) { server.onConsole = console; }
            SOLNOTECHttp commandClient = commandHttp; if (commandClient != null) { commandClient.onConsole = console; }
            foreach (IHomeSeerDevice device in snapshot())
            {
                device.Device.onConsole = console;
            }
        }

        //======================================================================
        // HTTP requests against the HomeSeer API
        //======================================================================

        /// <summary>Base parameters of every request: username / password, optionally before a command.</summary>
        private static string parameters(string username, string password, string query)
        {
            // An empty username sends no credentials at all. Example: username "bob", password "a
            // b" and query "request=x" give "username=bob&password=a%20b&request=x".
            string login = string.IsNullOrEmpty(username) ? string.Empty :
                "username=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty) + "&";
            return login + query;
        }

        private string request(string query)
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|request]\n" + query);
            return parameters(Username, Password, query);
        }

        private SOLNOTECHttp server(string host, int port, int timeout, string username, string password)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|server]\nhost = {host}, port = {port}, timeout = {timeout}, username = {username}");
            SOLNOTECHttp result = new SOLNOTECHttp(false, true);
            result.onConsole = onConsole;
            result.onException = onException;
            result.Link(port == defaultPort ? $"http://{host}/request" : $"http://{host}:{port}/request", timeout, "#");
            // Basic authentication is added only when a username is set, so credentials travel
            // both in the header and, through parameters, in the query.
            if (!string.IsNullOrEmpty(username))
            {
                result.AddBasicAuthentication(username, password ?? string.Empty);
            }
            return result;
        }

        /// <summary>parses a JSON answer: null plus the reason when it is not JSON or an error.</summary>
        private static JObject parse(string body, out bool refused, out string reason)
        {
            refused = false;
            reason = null;
            string text = (body ?? string.Empty).Trim();
            // Only text that starts with { is tried as JSON; anything else, or a parse exception,
            // falls through to the error handling below.
            if (text.StartsWith("{"))
            {
                try
                {
                    JObject result = JObject.Parse(text);
                    // A Devices or Events key, or an Error field equal to None, counts as a valid
                    // answer; any other Error text becomes the reason.
                    if (result["Devices"] != null || result["Events"] != null) { return result; }
                    text = HomeSeerFeature.text(result["Error"]);
                    if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) { return result; }
                }
                catch (Exception) {}
            }
            string message = text.ToLowerInvariant();
            // refused is a word match on the lower-cased text; for example "Invalid login" sets
            // it, while text with none of the words leaves it false.
            refused = message.Contains("password") || message.Contains("login") || message.Contains("access") || message.Contains("permission") || message.Contains("invalid");
            // Example: a 300-character HTML page is cut to its first 120 characters, and an empty
            // body becomes "[empty answer]".
            reason = (text == string.Empty) ? "[empty answer]" : (text.Length > 120) ? text.Substring(0, 120) : text;
            return null;
        }

        /// <summary>
        /// Checks address, port and credentials. Returns null when the server does not answer,
        /// true when the login was accepted and false for a rejected credential.
        /// </summary>
        public bool? checkLogin(string host, int port, string username, string password)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|checkLogin]\nhost = {host}, port = {port}, username = {username}");
            try
            {
                host = (host ?? string.Empty).Trim();
                // An empty host is reported as a rejected login, not as no answer.
                if (host == string.Empty) { return false; }
                username = (username ?? string.Empty).Trim();
                // Uses a throwaway client with a 5-second timeout, so the linked state is not
                // touched; a port of zero or less means 80.
                SOLNOTECHttp link = server(host, port <= 0 ? defaultPort : port, checkSeconds, username, password);
                try
                {
                    // A one-entry event-log page serves as the probe; only whether the answer
                    // parses matters.
                    string body = link.getString(parameters(username, password, "request=get_event_log_json&page=1&count=1"), 1);
                    if (!link.Answered) { return null; }
                    // 401 or 403 means a rejected credential; any other failed status counts as no
                    // answer.
                    if ((link.Status == 401) || (link.Status == 403)) { return false; }
                    if (!link.Succeeded) { return null; }
                    bool refused; string reason;
                    if (parse(body, out refused, out reason) != null) { return true; }
                    // A JSON error text that contains a credential word gives false; any other
                    // answer that does not parse gives null.
                    return refused ? (bool?)false : null;
                }
                finally { link?.Dispose(); }
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|checkLogin]", ex); }
            // Exceptions also end as null, the same as an unreachable server.
            return null;
        }

        /// <summary>(re)creates the link to the server and the ASCII socket.</summary>
        public bool Link(string host, int port, string username, string password, int asciiPort = defaultAsciiPort, bool waitForServer = false)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|Link]\nhost = {host}, httpPort = {port}, username = {username}, asciiPort = {asciiPort}, waitForServer = {waitForServer}");
            try
            {
                lock (linkGate)
                {
                    // After Dispose no relink happens.
                    if (stopping) { return false; }
                    // The old socket, queues, clients and timers go first; the devices stay in the
                    // table.
                    stop();
                    Address = (host ?? string.Empty).Trim();
                    httpPort = (port <= 0) ? defaultPort : port;
                    this.port = (asciiPort <= 0) ? defaultAsciiPort : asciiPort;
                    Username = (username ?? string.Empty).Trim();
                    Password = password ?? string.Empty;
                    // Each Link restarts the backoff at 60 seconds and allows one new ASCII
                    // warning.
                    retryDelay = retrySeconds;
                    asciiWarned = false;
                    // An empty host raises onInvalidIP and leaves the object stopped.
                    if (Address == string.Empty) { onInvalidIP?.Invoke(); return false; }
                    // feeds, with a 15-second timeout, serves the feature reads and the event
                    // queue; poll, with 10 seconds, serves the command queue.
                    SOLNOTECHttp feeds = server(Address, httpPort, 15, Username, Password);
                    SOLNOTECHttp poll = server(Address, httpPort, 10, Username, Password);
                    PCQueue<HomeSeerCommand> commandQueue = new PCQueue<HomeSeerCommand>("[SOLNOTECHomeSeerCommand]", ThreadPriority.Normal, 100);
                    PCQueue<string> eventQueue = new PCQueue<string>("[SOLNOTECHomeSeerEvent]", ThreadPriority.Normal, 500);
                    // The handlers capture these client instances rather than the fields, so each
                    // queue keeps its own client even after stop clears the fields.
                    commandQueue.onDequeued = next => sendCommand(next, poll);
                    eventQueue.onDequeued = next => applyEvent(next, feeds);
                    http = feeds;
                    commandHttp = poll;
                    commands = commandQueue;
                    events = eventQueue;
                    // Every known device is marked unavailable until the pass below publishes it
                    // again.
                    foreach (IHomeSeerDevice device in snapshot()) { markUnavailable(device); }
                    Nullable<bool> answer = snapshotPull();
                    // Dispose may have run while snapshotPull was waiting on the server; in that
                    // case the half-built link is torn down.
                    if (stopping) { stop(); return false; }
                    // true means linked; false means a refused login or an error answer; null
                    // means no answer. Without waitForServer, a null is reported as an invalid
                    // address.
                    if (answer == true) { return true; }
                    if (answer == false) { return false; }
                    if (!waitForServer) { onInvalidIP?.Invoke(); return false; }
                    // keep the object and try again later
                    onError?.Invoke($"Cannot reach HomeSeer at {Address}:{httpPort} yet, will retry.");
                    // Returns true although nothing is linked yet; retryPull keeps trying with the
                    // growing delay until snapshotPull answers true or false.
                    retry();
                    return true;
                }
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|Link]", ex); }
            return false;
        }

        /// <summary>reads every device and feature from HomeSeer and (re)creates the matching entities.</summary>
        private Nullable<bool> snapshotPull()
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|snapshotPull] {Address}");
            SOLNOTECHttp link = http;
            // After stop or Dispose there is no client, and false ends any retry chain.
            if (link == null || stopping) { return false; }
            Nullable<bool> refused;
            List<HomeSeerFeature> eventFeatures;
            List<HomeSeerFeature> features = pullFeatures(link, out refused, out eventFeatures);
            if (features == null)
            {
                // null only when the server did not answer
                return refused;
            }
            // validated stops retryPull, and isLinked marks the server as reached.
            validated = true;
            isLinked = true;
            rebuild(features, eventFeatures);
            // The socket opens only after the tables are built, so parse can already match its
            // first lines to devices.
            tcpLink();
            return true;
        }

        /// <summary>JSON feature-values read; null when nothing usable came back, refused stays null only without an answer.</summary>
        private List<HomeSeerFeature> pullFeatures(SOLNOTECHttp link, out Nullable<bool> refused, out List<HomeSeerFeature> eventFeatures)
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|pullFeatures]");
            refused = null;
            eventFeatures = null;
            // First read: every feature with its current value.
            string body = link.getString(request("request=get_feature_values_json"), 1);
            if (!link.Answered)
            {
                return null; // no answer at all -> retry the pass
            }
            // 401 or 403 is reported as a rejected login and returned as false, so Link gives up
            // instead of retrying.
            if ((link.Status == 401) || (link.Status == 403))
            {
                onInvalidLogin?.Invoke();
                refused = false;
                return null;
            }
            if (!link.Succeeded)
            {
                onError?.Invoke($"Cannot read feature values (http {link.Status}).");
                // A status below 500 sets refused to false; a 5xx leaves it null, so snapshotPull
                // treats it like no answer and retries.
                if (link.Status < 500) { refused = false; } // HTTP error answer
                return null;
            }
            bool invalid; string reason;
            JObject root = parse(body, out invalid, out reason);
            if (root == null)
            {
                // An answer containing a credential word is reported as an invalid login and any
                // other as an error; both are final.
                if (invalid) { onInvalidLogin?.Invoke(); } else { onError?.Invoke("Cannot read feature values. (" + reason + ")"); }
                refused = false;
                return null;
            }
            try
            {
                // The answer's isC, version and address fields fill isCentigrade, Model and
                // FirmwareVersion; a missing isC keeps the previous unit.
                JToken temperature = root["isC"];
                if (temperature != null)
                {
                    isCentigrade = (temperature.Type == JTokenType.Boolean) ? (bool)temperature : HomeSeerFeature.text(temperature).ToLowerInvariant() == "true";
                }
                Model = HomeSeerFeature.text(root["version"]);
                FirmwareVersion = HomeSeerFeature.text(root["address"]);
                List<HomeSeerFeature> features = new List<HomeSeerFeature>();
                if (root["Devices"] is JArray array)
                {
                    foreach (JToken token in array)
                    {
                        // Entries for which HomeSeerFeature.parse returns null are skipped.
                        HomeSeerFeature feature = HomeSeerFeature.parse(token as JObject);
                        if (feature != null) { features.Add(feature); }
                    }
                }
                // the controls of each feature come from a second listing
                string listing = link.getString(request("request=get_feature_values"), 1);
                // If the second read fails, usage is null and the else branch below fails the
                // whole pull with refused still null, so it is treated like no answer.
                JObject usage = link.Succeeded ? parse(listing, out invalid, out reason) : null;
                Dictionary<string, List<HomeSeerControl>> usages = new Dictionary<string, List<HomeSeerControl>>();
                if (usage?["Devices"] is JArray list)
                {
                    foreach (JToken token in list)
                    {
                        if (!(token is JObject entry)) { continue; }
                        string feature = HomeSeerFeature.text(entry["FeatureRef"]);
                        List<HomeSeerControl> controls = new List<HomeSeerControl>();
                        if (entry["Controls"] is JArray section)
                        {
                            foreach (JToken control in section)
                            {
                                HomeSeerControl parsed = HomeSeerControl.parse(control as JObject);
                                if (parsed != null) { controls.Add(parsed); }
                            }
                        }
                        // A repeated FeatureRef keeps the controls of its last entry.
                        usages[feature] = controls;
                    }
                }
                else
                {
                    onError?.Invoke("Cannot read feature controls.");
                    return null;
                }
                foreach (HomeSeerFeature feature in features)
                {
                    // Features with no entry in the listing keep the Controls they were parsed
                    // with.
                    if (usages.TryGetValue(feature.Ref, out List<HomeSeerControl> controls)) { feature.Controls = controls; }
                }
                // The events list is read on the same client; a null here does not fail the pull,
                // and refresh then keeps the events it already has.
                eventFeatures = pullEvents(link);
                onConsole?.Invoke($"[SOLNOTECHomeSeer|pullFeatures]\nfeatures = {features.Count}, Using { usages.Count }, events = {eventFeatures?.Count}, isCentigrade = {isCentigrade}");
                return features;
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|pullFeatures]", ex); }
            // An exception also returns null with refused still null.
            return null;
        }

        /// <summary>reads the HomeSeer events list; null when it cannot be read.</summary>
        private List<HomeSeerFeature> pullEvents(SOLNOTECHttp link)
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|pullEvents]");
            try
            {
                // Asks for the events matched by this property filter; HomeSeerFeature.ofEvent
                // turns each entry into a feature and entries it rejects are skipped.
                string body = link.getString(request("request=get_events&type=property&trigger=6&search=Device_Type_Info"), 1);
                // Every failure returns null rather than an empty list, which refresh reads as
                // "keep the current events".
                if (!link.Succeeded) { return null; }
                bool invalid; string reason;
                JObject root = parse(body, out invalid, out reason);
                if (root == null) { return null; }
                List<HomeSeerFeature> result = new List<HomeSeerFeature>();
                if (root["Events"] is JArray list)
                {
                    foreach (JToken token in list)
                    {
                        HomeSeerFeature device = HomeSeerFeature.ofEvent(token as JObject);
                        if (device != null) { result.Add(device); }
                    }
                }
                return result;
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|pullEvents]", ex); }
            return null;
        }

        /// <summary>arms a one-shot retry; the delay doubles up to retryMaximum.</summary>
        private void retry()
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|retry] retryDelay = {retryDelay}");
            // The timer takes the current delay and only then is the delay doubled, so attempts
            // come after 60, 120, 240, 300, 300 … seconds.
            retryTimer?.Dispose();
            retryTimer = new SOLNOTECTimer(retryPull, retryDelay, false, false);
            retryDelay = Math.Min(retryMaximum, retryDelay * 2);
        }

        /// <summary>link is still missing after the last snapshotPull -> read again, re-arm while unanswered.</summary>
        private void retryPull()
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|retryPull]");
            try
            {
                lock (linkGate)
                {
                    // Runs under linkGate; a relink, an earlier success or Dispose in the meantime
                    // ends the chain.
                    if (stopping || validated || http == null) { return; }
                    Nullable<bool> answer = snapshotPull();
                    // Only null re-arms; a refusal (false) ends the retries.
                    if (answer == null) { retry(); }
                }
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|retryPull]", ex); }
        }

        /// <summary>snapshot of the Devices table so callers can iterate without holding the lock.</summary>
        private List<IHomeSeerDevice> snapshot()
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|snapshot]");
            // Copies under the lock so callers can update devices and raise events without holding
            // Devices.
            lock (Devices) { return Devices.Values.ToList(); }
        }

        /// <summary>devices that use a feature.</summary>
        private List<IHomeSeerDevice> snapshot(string featureRef)
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|snapshot]\nfeatureRef = " + featureRef);
            // Devices whose members hold the Ref; an empty list means no entity uses that feature.
            lock (Devices) { return Devices.Values.Where(d => d.Device.members.Contains(featureRef)).ToList(); }
        }

        /// <summary>builds (or rebuilds) the entities a feature set spans.</summary>
        public List<IHomeSeerDevice> create(HomeSeerFeature root, List<HomeSeerFeature> features)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|create]\nroot = {root}, features = {features.Count}");
            List<IHomeSeerDevice> result = new List<IHomeSeerDevice>();
            // Whole-device kinds are tried first and the first match wins: a single thermostat or
            // media player takes every feature, and nothing else is built.
            if (features.Any(f => f.isThermostat))
            {
                result.Add(new HomeSeerThermostat(this, root, features, root.Name));
                return result;
            }
            if (HomeSeerMediaPlayer.isPlayer(features))
            {
                result.Add(new HomeSeerMediaPlayer(this, root, features, root.Name));
                return result;
            }
            // A security panel takes the arming feature plus, as its selector, the first other
            // feature that lacks the codes 24 to 27, ranked by Array.IndexOf of its Access in the
            // two-entry array (ReadWrite 0, Read 1, any other value −1).
            HomeSeerFeature arming = features.FirstOrDefault(HomeSeerSecurity.isArming);
            HomeSeerFeature selector = (arming == null) ? null : features.Where(f => !ReferenceEquals(f, arming) && !f.hasAny(new int[] { HomeSeerUse.MotionActive, HomeSeerUse.MotionInactive, HomeSeerUse.ContactActive, HomeSeerUse.ContactInactive }))
                .OrderBy(f => Array.IndexOf(new[] { HomeSeerDevice.Access.ReadWrite, HomeSeerDevice.Access.Read }, f.Access)).FirstOrDefault();
            if (arming != null) { result.Add(new HomeSeerSecurity(this, root, arming, selector, root.Name)); }
            // Every remaining feature gets a kind from kindOf; a feature mapped to null gets no
            // entity of its own.
            List<Tuple<HomeSeerFeature, string>> kinds = features.Where(w => !ReferenceEquals(w, arming) && !ReferenceEquals(w, selector))
                .Select(w => Tuple.Create(w, kindOf(w, root)))
                .Where(w => w.Item2 != null).ToList();
            // hasReadings is true when any feature, of any kind, yields a reading.
            bool hasReadings = features.Select(HomeSeerReadings.readingOf).Any(r => r != null);
            HomeSeerFeature battery = features.FirstOrDefault(f => f.isBattery);
            // The primary reading is the first sensor-kind feature with a reading, ordered by
            // sensorRank.
            HomeSeerFeature primary = kinds.Where(w => w.Item2 == "sensor").Select(w => w.Item1)
                .Where(w => HomeSeerReadings.readingOf(w) != null)
                .OrderBy(sensorRank).FirstOrDefault();
            foreach (Tuple<HomeSeerFeature, string> selection in kinds)
            {
                // A lone entity without a panel, or the root's own feature, takes the root name;
                // otherwise the feature name is appended, so root "Hall" and feature "Motion" give
                // "Hall::Motion".
                string label = (kinds.Count == 1 && arming == null) || (selection.Item1 == root) ? root.Name : root.Name + "::" + selection.Item1.Name;
                if (selection.Item1 == primary)
                {
                    // The primary feature becomes one HomeSeerReadings entity over all features
                    // instead of a plain sensor.
                    result.Add(new HomeSeerReadings(this, root, features, label, primary));
                    continue;
                }
                // cover and shade differ only in the last constructor flag; switch and valve build
                // the same relay type, with the flag that makes it a valve.
                switch (selection.Item2)
                {
                    case "lock":
                        result.Add(new HomeSeerLock(this, selection.Item1, label));
                        break;
                    case "fan":
                        result.Add(new HomeSeerFan(this, selection.Item1, label));
                        break;
                    case "cover":
                        result.Add(new HomeSeerCover(this, selection.Item1, label, true));
                        break;
                    case "shade":
                        result.Add(new HomeSeerCover(this, selection.Item1, label, false));
                        break;
                    case "dimmer":
                        result.Add(new HomeSeerLight(this, selection.Item1, label));
                        break;
                    case "sensor":
                        result.Add(new HomeSeerSensor(this, selection.Item1, label));
                        break;
                    case "switch":
                        result.Add(new HomeSeerRelay(this, selection.Item1, label, false));
                        break;
                    case "valve":
                        result.Add(new HomeSeerRelay(this, selection.Item1, label, true));
                        break;
                }
            }
            // When readings exist but none came from a sensor feature, an extra readings entity is
            // added; it takes the root name alone only when no other entity was built.
            if (hasReadings && primary == null)
            {
                result.Add(new HomeSeerReadings(this, root, features, kinds.Count == 0 && arming == null ? root.Name : root.Name + "::Sensor", null));
            }
            if (!hasReadings && primary == null)
            {
                // With no readings at all, every plain sensor gets the battery feature; battery is
                // null when no feature has isBattery, and that null is passed on as it is.
                foreach (HomeSeerSensor sensor in result.OfType<HomeSeerSensor>()) { sensor.addBattery(battery); }
            }
            return result;
        }

        /// <summary>rank of a feature's sensor kind, used to choose the primary reading.</summary>
        private static int sensorRank(HomeSeerFeature w)
        {
            object[] sensorKind = HomeSeerSensor.kindOf(w);
            // sensorMulti ranks 0, sensor-binary 1 and sensor-accumulator 2; a null or any other
            // kind gets −1 and so sorts ahead of all three.
            return Array.IndexOf(new[] { "sensorMulti", "sensor-binary", "sensor-accumulator" }, (sensorKind == null) ? string.Empty : (string)sensorKind[0]);
        }

        /// <summary>
        /// Maps a feature to the kind of entity create() builds for it, or null when none.
        /// </summary>
        public static String kindOf(HomeSeerFeature f, HomeSeerFeature root)
        {
            Func<String[], Boolean> named = names => f.named(names);
            // The checks run top-down and the first match decides, so a feature with code 18 or 19
            // is a lock whatever else it has.
            if (f.hasAny(new int[] { HomeSeerUse.DoorLock, HomeSeerUse.DoorUnLock })) { return "lock"; }
            if (f.has(HomeSeerUse.DimFan)) { return "fan"; }
            // a feature with a reading control is left to the readings
            if (f.Controls.Any(HomeSeerControl.isReadingControl)) { return null; }
            String[] valves = { "valve", "cmdNot-secure", "cmdAlarm" };
            Object[] sensorKind = HomeSeerSensor.kindOf(f);
            // valveSibling lets a feature take the valve role when its root carries a valve name,
            // as long as it lacks codes 24 to 27 and has either no sensor kind or only
            // sensorMulti.
            Boolean valveSibling = root?.named(valves) == true && !f.hasAny(new int[] { HomeSeerUse.MotionActive, HomeSeerUse.MotionInactive, HomeSeerUse.ContactActive, HomeSeerUse.ContactInactive }) && ((sensorKind == null) || ((String)sensorKind[0] == "sensorMulti"));
            if (f.named(valves) || valveSibling)
            {
                // A valve candidate without code 1 or 2 and without an inverted door control falls
                // through to the checks below.
                if (f.hasAny(new int[] { HomeSeerUse.On, HomeSeerUse.Off }) || f.Controls.Any(HomeSeerControl.isInvertedDoorControl)) { return "valve"; }
            }
            // Cover and shade both need code 1, 2 or 3 plus one of the names, which are passed to
            // named as they stand.
            Boolean curtain = f.hasAny(new int[] { HomeSeerUse.On, HomeSeerUse.Off, HomeSeerUse.Dim });
            if (curtain && named(new[] { "commandUp", "commandSIGMA<MS>UP", "commandUP" })) { return "cover"; }
            if (curtain && named(new[] { "commandALL<MS>OPEN", "shade", "commandALL<MS>OPENED", "commandCLOSE", "commandClose" })) { return "shade"; }
            // Without a matching name, code 3 alone makes a dimmer.
            if (f.has(HomeSeerUse.Dim)) { return "dimmer" ; }
            if (f.hasAny(new int[] { HomeSeerUse.MotionActive, HomeSeerUse.MotionInactive, HomeSeerUse.ContactActive, HomeSeerUse.ContactInactive })) { return "sensor"; }
            // Code 1 or 2 makes a switch, unless a sensor kind was found for the feature.
            if (f.hasAny(new int[] { HomeSeerUse.On, HomeSeerUse.Off })) { return sensorKind == null ? "switch" : "sensor"; }
            // A feature with no controls but a sensor kind is still a sensor; anything else gets
            // no entity.
            return (f.Controls.Count == 0 && sensorKind != null) ? "sensor" : null;
        }

        //======================================================================
        // applying API answers to the feature table & devices
        //======================================================================

        /// <summary>merges a feature read into the tables under the refresh lock.</summary>
        private void rebuild(List<HomeSeerFeature> features, List<HomeSeerFeature> eventFeatures)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|rebuild]\nfeatures = {features.Count}, events = {eventFeatures?.Count}");
            lock (refreshGate) { refresh(features, eventFeatures); }
        }

        private void refresh(List<HomeSeerFeature> features, List<HomeSeerFeature> eventFeatures)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|refresh]\nfeatures = {features.Count}, events = {eventFeatures?.Count}");
            // merge fresh features into the table and give devices the current feature instances
            Dictionary<string, HomeSeerFeature> indexed = features.GroupBy(feature => feature.Ref).ToDictionary(group => group.Key, group => group.First());
            lock (Features)
            {
                foreach (HomeSeerFeature feature in indexed.Values)
                {
                    // An existing instance is updated in place and kept, so entities built earlier
                    // still point at the same object; only new Refs are added, and features
                    // missing from this read stay in the table.
                    if (Features.TryGetValue(feature.Ref, out HomeSeerFeature current))
                    {
                        current.take(feature);
                        current.Controls = feature.Controls;
                    }
                    else { Features[feature.Ref] = feature; }
                }
            }
            bool announced = false;
            HashSet<string> seen = new HashSet<string>();
            // Each root groups its Associated ids, resolved against this read only; ids absent
            // from the read are dropped, and a root with none resolved stands alone.
            List<HomeSeerFeature> roots = features.Where(f => f.isRoot).ToList();
            HashSet<string> owned = new HashSet<string>();
            foreach (HomeSeerFeature root in roots)
            {
                IEnumerable<HomeSeerFeature> members = root.isRoot ? (IEnumerable<HomeSeerFeature>)root.Associated.Select(id => indexed.TryGetValue(id, out HomeSeerFeature member) ? member : null).Where(f => f != null)
                    : new List<HomeSeerFeature> { root };
                List<HomeSeerFeature> resolved = members.ToList();
                if (resolved.Count == 0) { resolved.Add(root); }
                // Refs placed under a root are recorded so the loop below does not publish them
                // again.
                foreach (HomeSeerFeature m in resolved) { owned.Add(m.Ref); }
                // featureOf swaps each feature of this read for the table instance merged above;
                // announced records whether any device was announced for the first time.
                announced = publish(featureOf(root), resolved.Select(featureOf).ToList(), seen) || announced;
            }
            // Features that belong to no root are published one by one, each as its own root.
            foreach (HomeSeerFeature single in features.Where(f => !owned.Contains(f.Ref)))
            {
                announced = publish(featureOf(single), new List<HomeSeerFeature> { featureOf(single) }, seen) || announced;
            }
            // With an events list, every event becomes a fresh HomeSeerEvent; when the list could
            // not be read, the known events are counted as seen and refreshed instead, so a failed
            // events read does not mark them unavailable.
            if (eventFeatures != null) { foreach (HomeSeerFeature eventFeature in eventFeatures) { announced = publish(new HomeSeerEvent(this, eventFeature), seen) || announced; } }
            else
            {
                foreach (HomeSeerEvent known in snapshot().OfType<HomeSeerEvent>()) { seen.Add(known.DeviceId); known.update(); onUpdate?.Invoke(known.Device); }
            }
            // devices not seen in this pass are marked unavailable
            foreach (IHomeSeerDevice unseen in snapshot().Where(d => !seen.Contains(d.DeviceId))) { markUnavailable(unseen); }
            // onEnd fires once per pass, and only when something was added.
            if (announced) { onEnd?.Invoke(); }
        }

        /// <summary>the current feature instance for a feature of a snapshot.</summary>
        private HomeSeerFeature featureOf(HomeSeerFeature feature)
        {
            // Falls back to the given instance when its Ref is not in the table.
            lock (Features) { return Features.TryGetValue(feature.Ref, out HomeSeerFeature current) ? current : feature; }
        }

        /// <summary>builds the devices of one root, true when a device was new.</summary>
        private bool publish(HomeSeerFeature root, List<HomeSeerFeature> features, HashSet<string> ids)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|publish]\nroot = {root}, features = {features.Count}");
            bool announced = false;
            // create builds new entity objects on every pass; the publish overload below keeps the
            // stored one when an equivalent device already exists.
            foreach (IHomeSeerDevice device in create(root, features))
            {
                announced = publish(device, ids) || announced;
            }
            return announced;
        }

        /// <summary>adds or updates one device, true when it is announced for the first time.</summary>
        private bool publish(IHomeSeerDevice device, HashSet<string> ids)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|publish]\nid = {device.DeviceId}");
            // The id counts as seen even when the device is then replaced.
            ids.Add(device.DeviceId);
            IHomeSeerDevice current;
            lock (Devices) { Devices.TryGetValue(device.DeviceId, out current) ; }
            if (current != null)
            {
                // A change of entity type, or a relay turning into a valve or back, replaces the
                // stored device: the old one is marked unavailable and dropped from both tables,
                // so the new one is announced again.
                if ((current.GetType() != device.GetType()) || (isValveRelay(current) != isValveRelay(device)))
                {
                    onConsole?.Invoke($"[SOLNOTECHomeSeer|publish]\nid = {device.DeviceId}, {current.GetType().Name} -> {device.GetType().Name}");
                    markUnavailable(current);
                    lock (Devices) { Devices.Remove(device.DeviceId); }
                    lock (announcedDevices) { announcedDevices.Remove(device.DeviceId); }
                    current = null;
                }
            }
            if (current != null)
            {
                // Same kind: the stored object stays and re-reads its features, and the fresh
                // object from create is dropped.
                current.update();
                onUpdate?.Invoke(current.Device);
                return false;
            }
            // Only a newly stored device gets the console and exception sinks.
            device.Device.onConsole = onConsole;
            device.Device.onException = onException;
            device.Device.members.AddRange(device.Features.Select(feature => feature.Ref));
            lock (Devices) { Devices[device.DeviceId] = device; }
            bool added;
            // announcedDevices keeps onAdd to one call per id, even if the device is stored again
            // later.
            lock (announcedDevices) { added = announcedDevices.Add(device.DeviceId); }
            if (added)
            {
                onAdd?.Invoke(device.Device);
                return true;
            }
            return false;
        }

        /// <summary>true for a relay that drives a valve.</summary>
        private static bool isValveRelay(IHomeSeerDevice device)
        {
            // Only a valve relay gives true; every other device, a plain relay included, gives
            // false.
            return device is HomeSeerRelay relay && relay.isValve;
        }

        /// <summary>marks a device unavailable and reports it.</summary>
        private void markUnavailable(IHomeSeerDevice device)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|markUnavailable]\nid = {device.DeviceId}, was available = {device.Device.isAvailable}");
            // An already unavailable device raises no update, so repeated calls from Link,
            // linkDown and refresh report it only once.
            if (!device.Device.isAvailable) { return; }
            device.Device.isAvailable = false;
            onUpdate?.Invoke(device.Device);
        }

        //======================================================================
        // commands
        //======================================================================

        /// <summary>queues a value for a feature of a known device.</summary>
        public void command(IHomeSeerDevice device, HomeSeerFeature feature, double value)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|command]\ndevice = {device?.DeviceId}, featureRef = {feature?.Ref}, value = {value}");
            IHomeSeerDevice current = null;
            if (device != null)
            {
                lock (Devices) { Devices.TryGetValue(device.DeviceId, out current) ; }
            }
            // Only the instance currently stored under the id is accepted; an entity object left
            // over from a replaced device is ignored even though its id matches.
            if ((current == null) || !ReferenceEquals(current, device))
            {
                onConsole?.Invoke($"[SOLNOTECHomeSeer|command]\nDevice not found or not available, id = {device?.DeviceId}");
                return;
            }
            PCQueue<HomeSeerCommand> queue = commands;
            // Dropped while unlinked, because stop clears the queue.
            if (queue == null || feature == null) { return; }
            queue.TryEnqueue(new HomeSeerCommand { featureRef = feature.Ref, value = value });
        }

        /// <summary>queues a run request for a HomeSeer Event device.</summary>
        public void runEvent(HomeSeerEvent e)
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|runEvent]\ndevice = " + (e?.DeviceId));
            IHomeSeerDevice current = null;
            if (e != null)
            {
                lock (Devices) { Devices.TryGetValue(e.DeviceId, out current); }
            }
            if ((current == null) || !ReferenceEquals(current, e))
            {
                onConsole?.Invoke($"[SOLNOTECHomeSeer|runEvent]\nEvent device not found or not available, id = {e?.DeviceId}");
                return;
            }
            // Runs are queued with eventId taken from the device's Main feature; sendCommand sees
            // the non-null eventId and sends a run request instead of a value.
            commands?.TryEnqueue(new HomeSeerCommand { eventId = e.Main.EventId });
        }

        private void sendCommand(HomeSeerCommand command, SOLNOTECHttp poll)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|sendCommand]\ncommand = {command}");
            try
            {
                if (stopping) { return; }
                // The event name is URL-escaped and sent with event_group=All; a value command
                // sends the escaped Ref and the value formatted by HomeSeerDevice.number.
                string query = (command.eventId != null) ? "request=event+command&command=run&event_group=All&event_name=" + Uri.EscapeDataString(command.eventId)
                    : "request=command&ref=" + Uri.EscapeDataString(command.featureRef) + "&value=" + HomeSeerDevice.number(command.value);
                string body = poll.getString(request(query), 1);
                // A successful HTTP status still needs a JSON answer without an error text;
                // otherwise the reason from parse is reported, and a credential word in it also
                // raises onInvalidLogin.
                if (poll.Succeeded)
                {
                    bool invalid; string reason;
                    if (parse(body, out invalid, out reason) != null) { return; }
                    if (invalid) { onInvalidLogin?.Invoke(); }
                    onError?.Invoke($"Command '{command}' not accepted by HomeSeer. (" + reason + ")");
                    return;
                }
                if (poll.Status == 401) { onInvalidLogin?.Invoke(); }
                // Without an answer the client's NoAnswerReason is reported instead of a status; a
                // failed command is only reported and never queued again.
                string why = poll.Answered ? $"http {poll.Status}" : poll.NoAnswerReason;
                onError?.Invoke($"Command '{command}' not accepted by HomeSeer. ({why})");
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|sendCommand]", ex); }
        }

        //======================================================================
        // ASCII socket: value change notifications
        //======================================================================

        /// <summary>opens the ASCII socket that reports value changes.</summary>
        private void tcpLink()
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|tcpLink]\nHost = {Address}, port = {port}");
            if (stopping) { return; }
            SOLNOTECTcp link = new SOLNOTECTcp();
            link.onConsole = onConsole;
            link.onException = onException;
            // The socket reconnects by itself, and linkUp handles both the first connection and
            // each reconnect.
            link.onInvalidAddress = invalidAddress;
            link.onRx = linkRx;
            link.onConnected = linkUp;
            link.onReconnected = linkUp;
            link.onDisconnected = linkDown;
            link.traceRx = false;
            link.autoReconnect = true;
            link.enableKeepAlive();
            // tcp is set before connecting so a stop running in the meantime can dispose it; the
            // second stopping check covers a Dispose that started in between.
            tcp = link;
            if (stopping) { link.Dispose(); return; }

            Boolean linked = link.Link(Address, port, true);
            // Only a failed first connect raises the warning, and only once per Link.
            if (!linked) { raiseAsciiFailure(); }
        }

        /// <summary>warns once per Link that the ASCII port does not listen.</summary>
        private void raiseAsciiFailure()
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|raiseAsciiFailure] {asciiWarned}");
            if (asciiWarned) { return; }
            asciiWarned = true;
            string message = string.Format("[SOLNOTECHomeSeer|tcpLink] Host does not listen at ASCII port {0}: enable ASCII interface with port {0}: and enable the 'Send Stay Alive to ASCII port' option in HomeSeer.", port);
            onError?.Invoke(message);
            onAsciiNotListening?.Invoke(message);
        }

        private void linkUp()
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|linkUp]");
            try
            {
                if (stopping) { return; }
                lock (lineBuilder) { lineBuilder.Clear(); }
                // log in on the ASCII interface when credentials are set
                if (Username != string.Empty) { tcp?.Tx("Username=" + Username + "," + Password + "\r\n"); }
                isConnected = true;
                // The empty entry makes applyEvent run a full re-read, so values that changed
                // while the socket was down are picked up after every connect and reconnect.
                events?.TryEnqueue(string.Empty);
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|linkUp]", ex); }
        }

        private void linkDown()
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|linkDown]");
            try
            {
                // isOnline drops even during Dispose; only the marking of devices is skipped then.
                isConnected = false;
                if (stopping) { return; }
                foreach (IHomeSeerDevice device in snapshot()) { markUnavailable(device); }
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|linkDown]", ex); }
        }

        /// <summary>splits the raw byte stream into the carriage-return / line-feed lines.</summary>
        private void linkRx(byte[] bytes)
        {
            if ((bytes == null) || (bytes.Length == 0)) { return; }
            List<string> lines = new List<string>();
            lock (lineBuilder)
            {
                string text = Encoding.UTF8.GetString(bytes);
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    // Example: the chunk "ST,12,5\r\nST,1" yields the line "ST,12,5" and keeps
                    // "ST,1" for the next chunk; the LF of a CR LF pair finds an empty buffer and
                    // adds no empty line. Past 4096 characters the rest of a line is dropped, but
                    // the line still ends at the next CR or LF.
                    if ((c == '\r') || (c == '\n'))
                    {
                        if (lineBuilder.Length > 0) { lines.Add(lineBuilder.ToString()); }
                        lineBuilder.Clear();
                    }
                    else if (lineBuilder.Length < 4096) { lineBuilder.Append(c); } // safety against a flood
                }
            }
            // Lines are parsed after the lock is released, in the order they arrived.
            foreach (string line in lines) { parse(line); }
        }

        private void parse(string line)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|parse]\nline = \"{line}\"");
            try
            {
                if (line.StartsWith("State=Stop", StringComparison.OrdinalIgnoreCase)) { onError?.Invoke("Restart SOLNOTEC HomeSeer please. " + line); return; }
                // A change line is ST,ref,value and extra fields are ignored; for example
                // "ST,1234,100" queues "1234,100" when some device uses feature 1234, while other
                // lines and refs that no device uses are dropped.
                string[] values = line.Split(',');
                if (values.Length < 3 || values[0] != "ST") { return; }
                string featureRef = values[1].Trim();
                if (snapshot(featureRef).Count > 0) { events?.TryEnqueue(featureRef + "," + values[2].Trim()); }
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|parse]", ex); }
        }

        /// <summary>applies one "ref,value" line and re-reads that feature; an empty line re-reads everything.</summary>
        private void applyEvent(string next, SOLNOTECHttp feeds)
        {
            onConsole?.Invoke($"[SOLNOTECHomeSeer|applyEvent]\nevent = \"{next}\"");
            try
            {
                // Empty entries from linkUp and polling start a full re-read instead.
                if (next == string.Empty) { rereadAll(feeds); return; }
                int separator = next.IndexOf(',');
                // Example: "1234,100" gives ref "1234" and value 100; an entry without a comma is
                // a bare ref, and it is only re-read.
                string featureRef = (separator < 0) ? next : next.Substring(0, separator);
                HomeSeerFeature feature;
                lock (Features) { Features.TryGetValue(featureRef, out feature) ; }
                // Refs unknown to the feature table are ignored.
                if (feature == null) { return; }
                // The invariant culture reads "21.5" as 21.5 whatever the system culture; a value
                // that does not parse leaves the stored one unchanged.
                if (separator > 0 && double.TryParse(next.Substring(separator + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double raw))
                {
                    feature.setValue(raw);
                }
                List<IHomeSeerDevice> affected = snapshot(feature.Ref);
                // The feature is re-read filtered to this Ref, so its status text follows the value
                // too; security panels read nothing else.
                if (affected.Count > 0)
                {
                    string body = feeds.getString(request("request=get_feature_values_json&ref_filter=" + Uri.EscapeDataString(featureRef)), 1);
                    bool invalid; string reason;
                    JObject root = feeds.Succeeded ? parse(body, out invalid, out reason) : null;
                    JArray devices = root?["Devices"] as JArray;
                    HomeSeerFeature updated = HomeSeerFeature.parse(devices?.FirstOrDefault() as JObject);
                    // A failed or empty re-read keeps the value already set from the socket line.
                    if (updated != null) { feature.take(updated); }
                }
                // Every device using the feature is updated and reported, even when the re-read
                // failed.
                foreach (IHomeSeerDevice device in affected)
                {
                    device.update(); onUpdate?.Invoke(device.Device);
                }
            }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECHomeSeer|applyEvent]", ex); }
        }

        /// <summary>re-reads all features; on failure tries again after a minute.</summary>
        private void rereadAll(SOLNOTECHttp feeds)
        {
            onConsole?.Invoke("[SOLNOTECHomeSeer|rereadAll]");
            if (stopping) { return; }
            Nullable<bool> refused; List<HomeSeerFeature> eventFeatures;
            // A full read on the event queue's client; on success it rebuilds the tables as a
            // first link does, but it does not reopen the socket.
            List<HomeSeerFeature> features = pullFeatures(feeds, out refused, out eventFeatures);
            if (features == null)
            {
                // On failure a one-shot 60-second timer calls polling, which queues another empty
                // entry, so failed re-reads repeat every minute until one succeeds or the object
                // stops.
                checkTimer?.Dispose();
                checkTimer = new SOLNOTECTimer(polling, 60, false, false);
                return;
            }
            rebuild(features, eventFeatures);
        }

        /// <summary>logs an address fault reported by the socket.</summary>
        private void invalidAddress(Exception ex)
        {
            // Address faults reported by the socket are only logged and change no state.
            onConsole?.Invoke("[SOLNOTECHomeSeer|invalidAddress]\nex = " + (ex?.Message));
        }

        private void polling()
        {
            // Queuing an empty entry rather than reading here keeps every full re-read on the
            // event queue.
            if (!stopping) { events?.TryEnqueue(string.Empty); }
        }
    }
}
