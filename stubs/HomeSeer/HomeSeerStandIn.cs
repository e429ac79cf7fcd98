/*
 * A stand-in for the HomeSeer server, used to run and test the driver; it is not the real server.
 * It answers only the requests the driver sends, from a house file of its own format, and tells
 * every ASCII client each value change as an ST line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>The stand-in server: HTTP requests on one port, ASCII value changes on another.</summary>
public class HomeSeerStandIn
{
    private readonly int httpPort;
    private readonly int asciiPort;
    private readonly string username;
    private readonly string password;
    private readonly JObject house;
    /* Features in house order, and the same objects by ref; value and status live in them. */
    private readonly List<JObject> features;
    private readonly Dictionary<string, JObject> byRef = new Dictionary<string, JObject>();
    private readonly List<JObject> events;
    private readonly List<string> runs = new List<string>();
    private readonly List<JObject> log = new List<JObject>();
    private readonly List<TcpClient> clients = new List<TcpClient>();
    /* Guards everything above that changes, the listeners and the client writes. */
    private readonly object gate = new object();
    private HttpListener http;
    private TcpListener ascii;

    /// <summary>Each line the stand-in prints also goes here.</summary>
    public Action<string> onLine;

    /// <summary>Reads the house file; an empty username means every request passes.</summary>
    public HomeSeerStandIn(int httpPort, int asciiPort, string username, string password, string houseFile)
    {
        this.httpPort = httpPort;
        this.asciiPort = asciiPort;
        this.username = username ?? string.Empty;
        this.password = password ?? string.Empty;
        house = JObject.Parse(File.ReadAllText(houseFile));
        features = (house["features"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        foreach (JObject f in features) { byRef[Text(f["ref"])] = f; }
        events = (house["events"] as JArray ?? new JArray()).OfType<JObject>().ToList();
    }

    /// <summary>Opens both listeners; after Stop it may be called again on the same ports.</summary>
    public void Start()
    {
        lock (gate)
        {
            if (http != null) { return; }
            try
            {
                http = new HttpListener();
                http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
                http.Start();
                ascii = new TcpListener(IPAddress.Loopback, asciiPort);
                ascii.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                ascii.Start();
            }
            catch
            {
                Close();
                throw;
            }
            HttpListener h = http;
            TcpListener a = ascii;
            Task.Run(() => ServeHttp(h));
            Task.Run(() => ServeAscii(a));
        }
        Print($"HomeSeer stand-in: http 127.0.0.1:{httpPort}, ascii 127.0.0.1:{asciiPort}, {features.Count} features, {events.Count} events");
    }

    /// <summary>Closes both listeners and every ASCII client.</summary>
    public void Stop()
    {
        lock (gate)
        {
            if (http == null) { return; }
            Close();
        }
        Print("HomeSeer stand-in stopped");
    }

    private void Close()
    {
        try { http?.Close(); } catch (Exception) { }
        try { ascii?.Stop(); } catch (Exception) { }
        foreach (TcpClient c in clients) { c.Close(); }
        clients.Clear();
        http = null;
        ascii = null;
    }

    /// <summary>Changes a feature as a device would: value, status and an ST line.</summary>
    public void Set(string featureRef, double value)
    {
        Change(featureRef, value, "set");
    }

    /// <summary>Sets a feature's status text alone and sends an ST line with its value.</summary>
    public void SetStatus(string featureRef, string status)
    {
        lock (gate)
        {
            JObject f = Find(featureRef);
            f["status"] = status ?? string.Empty;
            Broadcast($"ST,{featureRef},{Format(Number(f["value"]))}");
        }
        Print($"status {featureRef} {status}");
    }

    public double ValueOf(string featureRef)
    {
        lock (gate) { return Number(Find(featureRef)["value"]); }
    }

    public string StatusOf(string featureRef)
    {
        lock (gate) { return Text(Find(featureRef)["status"]); }
    }

    /// <summary>A copy of the ids of the events run so far, in order.</summary>
    public IList<string> EventRuns
    {
        get { lock (gate) { return runs.ToList().AsReadOnly(); } }
    }

    private void Change(string featureRef, double value, string verb)
    {
        string status;
        lock (gate)
        {
            JObject f = Find(featureRef);
            f["value"] = Json(value);
            f["status"] = status = StatusFor(f, value);
            Broadcast($"ST,{featureRef},{Format(value)}");
        }
        Print($"{verb} {featureRef} {Format(value)} ({status})");
    }

    private JObject Find(string featureRef)
    {
        if (featureRef != null && byRef.TryGetValue(featureRef, out JObject f)) { return f; }
        throw new KeyNotFoundException("Unknown ref " + featureRef);
    }

    /// <summary>The statuses entry, else the label of a single-value control, else value and unit.</summary>
    private static string StatusFor(JObject f, double value)
    {
        string key = Format(value);
        if (f["statuses"] is JObject map && map[key] != null) { return Text(map[key]); }
        foreach (JObject c in (f["controls"] as JArray ?? new JArray()).OfType<JObject>())
        {
            if (c["range"] == null && Text(c["label"]) != string.Empty && Number(c["value"]) == value) { return Text(c["label"]); }
        }
        string unit = Text(f["unit"]);
        return unit == string.Empty ? key : key + " " + unit;
    }

    //======================================================================
    // HTTP
    //======================================================================

    private async Task ServeHttp(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        int code = 200;
        string body;
        try
        {
            Dictionary<string, string> query = Query(context.Request.RawUrl ?? string.Empty);
            if (context.Request.Url.AbsolutePath != "/request") { code = 404; body = "Not found"; }
            else if (!Authorized(context.Request, query))
            {
                code = 401;
                body = "Unauthorized";
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"HomeSeer\"");
            }
            else { body = Answer(query).ToString(Formatting.None); }
        }
        catch (Exception ex) { code = 500; body = ex.Message; }
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = code;
            context.Response.ContentType = code == 200 ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception) { }
    }

    /// <summary>The query of a raw URL, '+' read as a space; a repeated key keeps its last value.</summary>
    private static Dictionary<string, string> Query(string rawUrl)
    {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int start = rawUrl.IndexOf('?');
        if (start < 0) { return result; }
        foreach (string part in rawUrl.Substring(start + 1).Split('&'))
        {
            if (part == string.Empty) { continue; }
            int equals = part.IndexOf('=');
            string key = equals < 0 ? part : part.Substring(0, equals);
            string value = equals < 0 ? string.Empty : part.Substring(equals + 1);
            result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }
        return result;
    }

    /// <summary>Without configured credentials all pass; else the Basic header or the query must match.</summary>
    private bool Authorized(HttpListenerRequest request, Dictionary<string, string> query)
    {
        if (username == string.Empty) { return true; }
        string header = request.Headers["Authorization"] ?? string.Empty;
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                if (pair == username + ":" + password) { return true; }
            }
            catch (FormatException) { }
        }
        return query.TryGetValue("username", out string u) && query.TryGetValue("password", out string p) && u == username && p == password;
    }

    private JObject Answer(Dictionary<string, string> query)
    {
        string request = query.TryGetValue("request", out string r) ? r : string.Empty;
        switch (request.ToLowerInvariant())
        {
            case "get_feature_values_json": return FeatureValues(query.TryGetValue("ref_filter", out string filter) ? filter : null);
            case "get_feature_values": return Controls();
            case "get_events": return Events();
            case "get_event_log_json": return EventLog(query);
            case "command": return Command(query);
            case "event command": return RunEvent(query);
            default: return Error("Unknown request");
        }
    }

    private static JObject Error(string text)
    {
        return new JObject { ["Error"] = text };
    }

    private JObject FeatureValues(string filter)
    {
        JArray devices = new JArray();
        lock (gate)
        {
            foreach (JObject f in features.Where(f => filter == null || Text(f["ref"]) == filter))
            {
                devices.Add(new JObject
                {
                    ["ref"] = Text(f["ref"]),
                    ["name"] = Text(f["name"]),
                    ["location"] = Text(f["location"]),
                    ["location2"] = Text(f["location2"]),
                    ["relationship"] = f["relationship"]?.DeepClone() ?? 0,
                    ["status"] = Text(f["status"]),
                    ["value"] = Json(Number(f["value"])),
                    ["type_string"] = Text(f["type_string"]),
                    ["device_type"] = f["device_type"]?.DeepClone() ?? new JObject { ["api"] = 0, ["type"] = 0, ["subtype"] = 0 },
                    ["associated"] = new JArray((f["associated"] as JArray ?? new JArray()).Select(Text)),
                });
            }
        }
        return new JObject
        {
            ["Devices"] = devices,
            ["isC"] = house["celsius"]?.Type == JTokenType.Boolean && (bool)house["celsius"],
            ["version"] = Text(house["version"]),
            ["address"] = Text(house["address"]),
        };
    }

    private JObject Controls()
    {
        JArray devices = new JArray();
        foreach (JObject f in features)
        {
            devices.Add(new JObject { ["FeatureRef"] = Text(f["ref"]), ["Controls"] = f["controls"]?.DeepClone() ?? new JArray() });
        }
        return new JObject { ["Devices"] = devices };
    }

    private JObject Events()
    {
        return new JObject
        {
            ["Events"] = new JArray(events.Select(e => new JObject { ["id"] = Text(e["id"]), ["group"] = Text(e["group"]), ["Name"] = Text(e["name"]) })),
        };
    }

    /// <summary>The recorded event runs, newest first, cut to page and count when given.</summary>
    private JObject EventLog(Dictionary<string, string> query)
    {
        int page = query.TryGetValue("page", out string p) && int.TryParse(p, out int pg) && pg > 0 ? pg : 1;
        int count = query.TryGetValue("count", out string c) && int.TryParse(c, out int n) && n > 0 ? n : int.MaxValue;
        lock (gate)
        {
            IEnumerable<JObject> entries = log.Skip((int)Math.Min(int.MaxValue, (long)(page - 1) * count)).Take(count);
            return new JObject { ["Error"] = "None", ["Log"] = new JArray(entries.Select(e => e.DeepClone())) };
        }
    }

    private JObject Command(Dictionary<string, string> query)
    {
        string featureRef = query.TryGetValue("ref", out string r) ? r : string.Empty;
        if (!byRef.ContainsKey(featureRef)) { return Error("Unknown ref"); }
        if (!query.TryGetValue("value", out string text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return Error("Invalid value");
        }
        Change(featureRef, value, "command");
        return Error("None");
    }

    /// <summary>Runs the event whose id, else whose name, is the event_name.</summary>
    private JObject RunEvent(Dictionary<string, string> query)
    {
        if (!query.TryGetValue("command", out string command) || !command.Equals("run", StringComparison.OrdinalIgnoreCase)) { return Error("Unknown command"); }
        string name = query.TryGetValue("event_name", out string x) ? x : string.Empty;
        JObject e = events.FirstOrDefault(v => Text(v["id"]) == name) ?? events.FirstOrDefault(v => Text(v["name"]) == name);
        if (e == null) { return Error("Unknown event"); }
        string id = Text(e["id"]);
        lock (gate)
        {
            runs.Add(id);
            log.Insert(0, new JObject
            {
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["id"] = id,
                ["group"] = Text(e["group"]),
                ["name"] = Text(e["name"]),
            });
        }
        Print($"event run: {id} {Text(e["name"])}");
        return Error("None");
    }

    //======================================================================
    // ASCII socket
    //======================================================================

    private async Task ServeAscii(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            client.NoDelay = true;
            client.SendTimeout = 2000;
            lock (gate)
            {
                if (ascii != listener) { client.Close(); return; }
                clients.Add(client);
            }
            _ = Task.Run(() => ReadAscii(client));
        }
    }

    /// <summary>Answers a Username line with ok or error and ignores every other line.</summary>
    private void ReadAscii(TcpClient client)
    {
        try
        {
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (!line.StartsWith("Username=", StringComparison.OrdinalIgnoreCase)) { continue; }
                string[] login = line.Substring("Username=".Length).Split(new[] { ',' }, 2);
                bool ok = username == string.Empty || (login.Length == 2 && login[0] == username && login[1] == password);
                lock (gate) { Send(client, ok ? "ok" : "error"); }
            }
        }
        catch (Exception) { }
        lock (gate)
        {
            clients.Remove(client);
            client.Close();
        }
    }

    /// <summary>Sends a line to every client; the caller holds gate.</summary>
    private void Broadcast(string line)
    {
        foreach (TcpClient client in clients.ToList()) { Send(client, line); }
    }

    /// <summary>Sends one CR LF line, dropping a client that fails; the caller holds gate.</summary>
    private void Send(TcpClient client, string line)
    {
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
        catch (Exception)
        {
            clients.Remove(client);
            client.Close();
        }
    }

    //======================================================================
    // helpers
    //======================================================================

    private void Print(string line)
    {
        Console.WriteLine(line);
        try { onLine?.Invoke(line); } catch (Exception) { }
    }

    /// <summary>The trimmed text of a token, numbers written invariant; empty for none.</summary>
    private static string Text(JToken t)
    {
        if (t == null || t.Type == JTokenType.Null) { return string.Empty; }
        return (t is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : t.ToString()).Trim();
    }

    private static double Number(JToken t)
    {
        return double.TryParse(Text(t), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>Invariant text without trailing zeros, e.g. 21.5 and 255.</summary>
    private static string Format(double v)
    {
        return v.ToString("0.############", CultureInfo.InvariantCulture);
    }

    /// <summary>A whole number as an integer token, so it is written without ".0".</summary>
    private static JToken Json(double v)
    {
        return v == Math.Floor(v) && Math.Abs(v) < 1e15 ? new JValue((long)v) : new JValue(v);
    }
}
