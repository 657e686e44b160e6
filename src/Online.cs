/*
 * Signs this PC's requests to an account server with an ECDSA P-256 key held in Windows CNG, and
 * keeps a small JSON state file, online.json, beside it. Run maps an operation name to a handler.
 * Each handler reads the state, opens the key named there, calls Send, and on success writes
 * changes back through Update, which lets one writer in at a time. Connecting or adding a PC first
 * stores a fresh key's name as "pending" and moves it to "key" only when the server answers 201.
 * Share zips or passes files through, opens a share with a signed request, streams the bytes with
 * progress and keeps the returned link for the shares list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using QRCoder;

namespace lorneNix;

internal static class Online
{
    /// <summary>
    /// Only an unset variable falls back to the default; any value that is set becomes the base
    /// address of both clients.
    /// </summary>
    internal static readonly string Server = Environment.GetEnvironmentVariable("LORNENIX_SERVER") ?? "https://accounts.example";

    /// <summary>
    /// 104857600 bytes is 100 MiB (100 × 1024 × 1024). It caps a single unpacked file and is passed
    /// to WriteZip as the limit for a packed share.
    /// </summary>
    private const long MaxShare = 104857600L;

    /// <summary>
    /// Message prepends these bytes, trailing NUL included, to every line it signs, so the server
    /// must build the same prefix for a signature to verify.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("ctxkey-desktop-v1\0");

    // The chip's provider first, the software one where there is no chip.
    private static readonly CngProvider[] Providers = new[]
    {
        new CngProvider("Microsoft Platform Crypto Provider"),
        CngProvider.MicrosoftSoftwareKeyStorageProvider,
    };

    /// <summary>
    /// Short-timeout client for the signed API calls; Send is its only user, and it is shared
    /// across calls.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Server),
        Timeout = TimeSpan.FromSeconds(30),
    };

    // Let no two requests share a timestamp. Two in the same millisecond sign identical messages.
    // The replayed reply below catches the same thing from another process.
    private static long _lastTs;
    /// <summary>
    /// Send holds this around both choosing the timestamp and sending, so _lastTs only grows within
    /// this process.
    /// </summary>
    private static readonly object OneAtATime = new();

    // Uploads get their own client, with a long timeout.
    private static readonly HttpClient Uploads = new()
    {
        BaseAddress = new Uri(Server),
        Timeout = TimeSpan.FromMinutes(30),
    };

    // One writer at a time to the state file.
    private static readonly object FileLock = new();

    /// <summary>
    /// Dispatches op to its handler with trimmed string arguments; stateDir holds online.json. Only
    /// HttpRequestException and TaskCanceledException, which HttpClient raises on a timeout, become
    /// "offline". Others, such as InvalidOperationException for an unknown op or an unconnected PC,
    /// reach the caller. Share is not dispatched here because it takes a progress callback.
    /// </summary>
    public static JsonNode Run(string op, JsonObject args, string stateDir)
    {
        var file = Path.Combine(stateDir, "online.json");

        try
        {
            return op switch
            {
                "online-state" => State(file),
                "online-account" => Account(file),
                "online-connect" => Connect(file, Text(args, "username")),
                "online-add-pc" => AddPc(file, Text(args, "username"), Text(args, "code"), Text(args, "remove")),
                "online-remove-pc" => RemovePc(file, Text(args, "keyId")),
                "online-new-code" => NewCode(file),
                "online-save-code" => SaveCode(Text(args, "folder"), Text(args, "username"), Text(args, "code")),
                "online-shares" => Shares(file),
                "online-share-remove" => ShareRemove(file, Text(args, "id")),
                _ => throw new InvalidOperationException("Unknown operation: " + op),
            };
        }
        // Offline reads the same as the server being down.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new JsonObject { ["error"] = "offline" };
        }
    }

    // --- What this PC knows without asking ---

    private static JsonNode State(string file)
    {
        var state = Read(file);
        // Answered from disk alone: connected means the named key still opens in a provider, not
        // that the server still accepts it. uid is blanked without a key, while username is kept.
        using var key = Open((string?)state["key"]);
        return new JsonObject
        {
            ["connected"] = key is not null,
            ["username"] = (string?)state["username"] ?? "",
            ["uid"] = key is null ? "" : (string?)state["uid"] ?? "",
        };
    }

    /// <summary>
    /// The account's PCs from the server, each flagged when it has appeared since the last look.
    /// <c>known</c> holds the key_ids already shown; the first ever look records them all and flags none.
    /// </summary>
    private static JsonNode Account(string file)
    {
        var state = Read(file);
        using var key = Open((string?)state["key"]);
        if (key is null)
            return new JsonObject { ["connected"] = false, ["username"] = (string?)state["username"] ?? "" };

        // A GET carries no body, so its signature covers the hash of zero bytes.
        var (status, body) = Send("GET", "/api/desktop/account", null, key);

        // This PC's key was removed on another PC, or the account was. Either way this key gets no more.
        if (status == 401 && (string?)body["error"] == "unknown_key")
        {
            // Deleting removes the key from its provider. Leave then clears key, known and links,
            // but username, uid and any pending name stay in the file.
            key.Delete();
            Leave(file);
            return new JsonObject
            {
                ["connected"] = false,
                ["removed"] = true,
                ["username"] = (string?)state["username"] ?? "",
            };
        }
        // Any other failure leaves the state file as it was.
        if (status != 200) return Failed(status, body);

        var pcs = body["pcs"]?.AsArray() ?? [];
        // known is null only when the state has never held a list, so the first look flags
        // nothing. An empty list that is present flags every PC. For example, known {a} with
        // server PCs a and b adds only b's pc_name.
        var known = state["known"] is { } list
            ? list.AsArray().Select(n => (string?)n).ToHashSet()
            : null;
        var added = new JsonArray();
        if (known is not null)
            foreach (var pc in pcs)
                if (!known.Contains((string?)pc!["key_id"])) added.Add((string?)pc["pc_name"]);

        // known is replaced, not merged: a PC that disappears and later comes back under the same
        // key_id is flagged again.
        Update(file, t =>
        {
            t["known"] = new JsonArray([.. pcs.Select(pc => JsonValue.Create((string?)pc!["key_id"])!)]);
            t["username"] = (string?)body["username"];
            t["uid"] = (string?)body["uid"];
        });

        // The server's own object goes back to the caller, with connected and added set on it.
        body["connected"] = true;
        body["added"] = added;
        return body;
    }

    private static JsonNode Connect(string file, string username)
    {
        var state = Read(file);
        // Reuses a pending key from an earlier failed attempt, so retries register the same public
        // key; the request is signed with that very key.
        using var key = Pending(file, state);
        var (status, body) = Send("POST", "/api/desktop/connect", new JsonObject
        {
            ["username"] = username,
            ["public_key"] = B64u(Spki(key)),
            ["pc_name"] = Environment.MachineName,
        }, key);

        if (status == 201) return Joined(file, body);
        // A taken username leaves the key pending, so a following AddPc with a recovery code
        // registers that same key.
        if (status == 409 && (string?)body["error"] == "username_exists") return new JsonObject { ["exists"] = true };
        return Failed(status, body);
    }

    private static JsonNode AddPc(string file, string username, string code, string removePc)
    {
        var state = Read(file);
        using var key = Pending(file, state);
        var ask = new JsonObject
        {
            ["username"] = username,
            ["recovery_code"] = code,
            ["public_key"] = B64u(Spki(key)),
            ["pc_name"] = Environment.MachineName,
        };
        // The remove field is left out entirely when removePc is empty.
        if (removePc.Length > 0) ask["remove"] = removePc;

        var (status, body) = Send("POST", "/api/desktop/add-pc", ask, key);

        // The server's PC list is deep-cloned because a JsonNode can have only one parent; a full
        // account is not saved as joined.
        if (status == 409 && (string?)body["error"] == "full")
            return new JsonObject { ["full"] = true, ["pcs"] = body["pcs"]?.DeepClone() };
        if (status == 201) return Joined(file, body);
        return Failed(status, body);
    }

    // The private key never leaves its provider: this PC's state keeps only its name.
    private static CngKey Pending(string file, JsonObject state)
    {
        // A pending name whose key no longer opens in any provider is replaced by a new key, and
        // the old name is overwritten.
        var existing = Open((string?)state["pending"]);
        if (existing is not null) return existing;

        var key = Make();
        // The name is saved before any request goes out, so the next attempt opens this same key
        // rather than making another.
        Update(file, t => t["pending"] = key.KeyName);
        return key;
    }

    /// <summary>Connect and Add-PC share how that's saved: the pending key is now the key, its name kept.</summary>
    private static JsonNode Joined(string file, JsonObject body)
    {
        // Runs on a fresh read of the file. The old key is dropped before "key" is overwritten;
        // otherwise its name would be lost while the key stayed in its provider. known starts with
        // only this PC's key_id, so the next Account call flags every other PC as added.
        Update(file, t =>
        {
            Drop((string?)t["key"]);
            t["key"] = (string?)t["pending"];
            t.Remove("pending");
            t["username"] = (string?)body["username"];
            t["uid"] = (string?)body["uid"];
            t["known"] = new JsonArray(JsonValue.Create((string?)body["key_id"])!);
        });

        // The recovery code is passed to the caller only and is never written to the state file.
        return new JsonObject
        {
            ["joined"] = true,
            ["username"] = (string?)body["username"],
            ["uid"] = (string?)body["uid"],
            ["recovery_code"] = (string?)body["recovery_code"],
        };
    }

    private static JsonNode RemovePc(string file, string keyId)
    {
        using var key = Open((string?)Read(file)["key"])
            ?? throw new InvalidOperationException("This PC is not connected.");

        // Worked out before the request: KeyId hashes this key's SPKI the same way the X-Ctx-Key
        // header does, so a match means this PC is signing itself out.
        var self = KeyId(Spki(key)) == keyId;
        var (status, body) = Send("POST", "/api/desktop/remove-pc", new JsonObject { ["key_id"] = keyId }, key);
        if (status != 200) return Failed(status, body);

        // This PC signed it out: the key and what was kept of the account go from here too.
        if (self)
        {
            key.Delete();
            Leave(file);
        }

        return new JsonObject { ["removed"] = true, ["self"] = self };
    }

    /// <summary>A new recovery code from the server.</summary>
    private static JsonNode NewCode(string file)
    {
        using var key = Open((string?)Read(file)["key"])
            ?? throw new InvalidOperationException("This PC is not connected.");
        // An empty JsonObject serialises as {}, so that is the body hashed into the signature.
        var (status, body) = Send("POST", "/api/desktop/recovery-code", new JsonObject(), key);
        return status == 200
            ? new JsonObject { ["recovery_code"] = (string?)body["recovery_code"] }
            : Failed(status, body);
    }

    /// <summary>The code in a .txt named after the username, never overwriting one that's there already.</summary>
    private static JsonNode SaveCode(string folder, string username, string code)
    {
        var path = Path.Combine(folder, username + " recovery code.txt");
        // Tries "name recovery code.txt", then "(2)", "(3)" and so on until a name is free; folder
        // and username go into the path as given.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{username} recovery code ({n}).txt");

        File.WriteAllText(path, $"Recovery code for {username} on accounts.example: {code}\r\n");
        return new JsonObject { ["path"] = path };
    }

    // --- Sharing ---

    /// <summary>
    /// The files in one upload: with packing turned off, a single file under the relay's limit goes up as itself;
    /// anything else is one zip.
    /// </summary>
    public static JsonNode Share(JsonObject args, string stateDir, Action<int> percent)
    {
        var name = Text(args, "name");
        // Null and empty entries are dropped; the rest keep their order.
        var paths = (args["paths"]?.AsArray() ?? []).Select(p => (string?)p ?? "").Where(p => p.Length > 0).ToList();

        using var key = Open((string?)Read(Path.Combine(stateDir, "online.json"))["key"]);
        if (key is null)
            return new JsonObject { ["error"] = "not_connected" };

        // pack must be exactly false. A missing or null pack, several paths, or a single path that
        // is a folder all go through the zip branch. A lone file over MaxShare is refused before
        // any request.
        if ((bool?)args["pack"] == false && paths.Count == 1 && File.Exists(paths[0]))
        {
            if (new FileInfo(paths[0]).Length > MaxShare)
                return new JsonObject { ["error"] = "too_big" };
            try { return SendFile(stateDir, key, paths[0], name, args, percent); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            { return new JsonObject { ["error"] = "offline" }; }
        }

        // The program's own zip, with the password as Zip AES or, when that's off, the old ZipCrypto.
        // A share is one file up to the relay's limit.
        var dir = Path.Combine(Path.GetTempPath(), "lorneNix-share");
        Directory.CreateDirectory(dir);
        // Zips in the shared temp folder older than an hour are deleted; one that cannot be
        // deleted, for example because it is in use, is left where it is.
        foreach (var old in Directory.EnumerateFiles(dir, "*.zip").Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1)))
            try { File.Delete(old); } catch (Exception) { }
        // A GUID name keeps shares running at the same time from writing the same zip.
        var zip = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // WriteZip returns null on success, ZipTooBig when the content passes MaxShare, and
            // otherwise a message that goes back as detail. AES is on only when the aes value is
            // true.
            var made = MainWindow.WriteZip(zip, paths, MaxShare, (string?)args["password"], args["aes"] as JsonValue is { } aes && aes.GetValue<bool>(), default, null);
            if (made is not null)
                return made == MainWindow.ZipTooBig
                    ? new JsonObject { ["error"] = "too_big" }
                    : new JsonObject { ["error"] = "zip_failed", ["detail"] = made };
            return SendFile(stateDir, key, zip, name, args, percent);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new JsonObject { ["error"] = "offline" };
        }
        finally
        {
            // The temp zip is removed whether the upload succeeded, failed or threw.
            try { File.Delete(zip); } catch (Exception) { }
        }
    }

    private static JsonNode SendFile(string stateDir, CngKey key, string file, string name, JsonObject args, Action<int> percent)
    {
        var locked = !string.IsNullOrEmpty((string?)args["password"]);
        // Two steps. The signed begin call registers size, name, limits and flags and returns a
        // token. The upload then sends raw bytes on the long-timeout client with only that token
        // header, and no signature. downloads defaults to 100 and days to 7; zipcrypto is true
        // only when a password is set and aes is not true.
        var (status, body) = Send("POST", "/api/desktop/share/begin", new JsonObject
        {
            ["size"] = new FileInfo(file).Length,
            ["name"] = name,
            ["downloads"] = (args["downloads"] as JsonValue)?.GetValue<int>() ?? 100,
            ["days"] = (args["days"] as JsonValue)?.GetValue<int>() ?? 7,
            ["message"] = Text(args, "message"),
            ["locked"] = locked,
            ["zipcrypto"] = locked && (bool?)args["aes"] != true,
        }, key);
        if (status != 201) return Failed(status, body);

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/desktop/share/upload") { Content = new Upload(file, percent) };
        request.Headers.Add("X-Share-Token", (string?)body["token"]);
        using var reply = Uploads.SendAsync(request).GetAwaiter().GetResult();
        using var stream = new StreamReader(reply.Content.ReadAsStream());

        JsonObject done;
        // A reply that is not a JSON object becomes an empty one, so Failed falls back to "http_"
        // plus the status.
        try { done = JsonNode.Parse(stream.ReadToEnd()) as JsonObject ?? new JsonObject(); }
        catch (Exception) { done = new JsonObject(); }

        if (reply.StatusCode != HttpStatusCode.Created)
            return Failed((int)reply.StatusCode, done);

        // The link is kept here, so the shares list can show it again.
        Update(Path.Combine(stateDir, "online.json"), t => KeptLinks(t)[Id(done["id"])] = new JsonObject
        {
            ["link"] = (string?)done["link"],
            ["expires"] = (long?)done["expires_ts"],
        });

        // The QR code is added only when qr is the JSON value true.
        if (args["qr"] as JsonValue is { } qr && qr.GetValue<bool>())
            done["qr"] = Qr((string?)done["link"] ?? "");

        return done;
    }

    /// <summary>
    /// The link as an SVG: rounded modules and rounded eyes in dark blue on a white rounded square.
    /// </summary>
    private static string Qr(string link)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        // The matrix is square, and the eye positions put a 4-module border around the code. For
        // example, n = 29 places the eyes at (4,4), (18,4) and (4,18), since 18 = 29 − 4 − 7.
        var grid = data.ModuleMatrix;
        int n = grid.Count;

        // The three eyes: 7x7 modules each, inside the quiet zone.
        var eyes = new[] { (4, 4), (n - 11, 4), (4, n - 11) };
        bool InEye(int x, int y) => eyes.Any(g => x >= g.Item1 && x < g.Item1 + 7 && y >= g.Item2 && y < g.Item2 + 7);

        // Each module is 10 units in the viewBox and is drawn at 4 px, so 29 modules give a
        // 290-unit view shown at 116 px.
        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {n * 10} {n * 10}\" width=\"{n * 4}\" height=\"{n * 4}\">" +
            $"<rect width=\"{n * 10}\" height=\"{n * 10}\" rx=\"24\" fill=\"#fff\"/><g fill=\"#00004E\">");
        // Dark modules become 8×8 rounded squares inset 1 unit from their cell. Cells inside an
        // eye are skipped because the eyes are drawn whole below.
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (grid[y][x] && !InEye(x, y))
                    svg.Append($"<rect x=\"{x * 10 + 1}\" y=\"{y * 10 + 1}\" width=\"8\" height=\"8\" rx=\"3\"/>");
        // A 60-unit square with a 10-unit stroke, offset 5, covers units 0 to 70, which is all 7
        // modules, with a one-module ring. The 30-unit centre sits at units 20 to 50, which is the
        // middle 3×3 modules.
        foreach (var (x, y) in eyes)
            svg.Append($"<rect x=\"{x * 10 + 5}\" y=\"{y * 10 + 5}\" width=\"60\" height=\"60\" rx=\"16\" fill=\"none\" stroke=\"#00004E\" stroke-width=\"10\"/>" +
                $"<rect x=\"{x * 10 + 20}\" y=\"{y * 10 + 20}\" width=\"30\" height=\"30\" rx=\"9\"/>");
        return svg.Append("</g></svg>").ToString();
    }

    private static JsonNode Shares(string file)
    {
        using var key = Open((string?)Read(file)["key"])
            ?? throw new InvalidOperationException("This PC is not connected.");

        var (status, body) = Send("GET", "/api/desktop/share/list", null, key);
        if (status != 200) return Failed(status, body);

        // Puts each kept link onto the server's list and, in the same write, forgets links whose
        // ids the server no longer lists. KeptLinks has already dropped the expired ones.
        Update(file, t =>
        {
            var links = KeptLinks(t);
            var listed = new HashSet<string>();
            foreach (var n in body["shares"]?.AsArray() ?? [])
            {
                var id = Id(n!["id"]);
                listed.Add(id);
                // Indexing a missing key yields null, so shares without a kept link pass through
                // unchanged.
                if (links[id] is JsonObject kept)
                    n!["link"] = (string?)kept["link"];       // the link as this PC kept it
            }
            foreach (var gone in links.Select(p => p.Key).Where(id => !listed.Contains(id)).ToList())
                links.Remove(gone);
        });

        return body;
    }

    private static JsonNode ShareRemove(string file, string id)
    {
        using var key = Open((string?)Read(file)["key"])
            ?? throw new InvalidOperationException("This PC is not connected.");

        // The id is sent as a number. A non-numeric id throws FormatException here, before any
        // request.
        var (status, body) = Send("POST", "/api/desktop/share/remove", new JsonObject { ["id"] = long.Parse(id, CultureInfo.InvariantCulture) }, key);
        if (status != 200) return Failed(status, body);

        // Removes the kept link by the same string that was passed in.
        Update(file, t => KeptLinks(t).Remove(id));
        return new JsonObject { ["removed"] = true };
    }

    /// <summary>
    /// The kept links, minus any whose own expiry has passed: a short share ages out on its own.
    /// </summary>
    private static JsonObject KeptLinks(JsonObject s)
    {
        // Creates and attaches "links" when it is absent. Every caller runs inside Update, so both
        // this addition and the pruning are written back.
        var links = s["links"] as JsonObject;
        if (links is null) { links = new JsonObject(); s["links"] = links; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A link with no expires reads as 0 and is removed on the next call.
        foreach (var id in links.Where(p => ((long?)p.Value?["expires"] ?? 0) < now).Select(p => p.Key).ToList())
            links.Remove(id);
        return links;
    }

    /// <summary>
    /// The id as its digits: the key the kept links go by.
    /// </summary>
    private static string Id(JsonNode? id)
        => ((long?)id ?? 0).ToString(CultureInfo.InvariantCulture);

    // --- The transport ---

    private static (int Status, JsonObject Body) Send(string method, string path, JsonObject? ask, CngKey key)
    {
        // The body bytes are made once, so a retry signs and sends exactly the same bytes.
        var body = ask is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(ask.ToJsonString());
        var id = KeyId(Spki(key));

        lock (OneAtATime)
        {
            for (var attempt = 0; ; attempt++)
            {
                var now = DateTimeOffset.UtcNow;
                // ts is the later of the clock and one past the last ts. Two calls in millisecond
                // 1000 go out as 1000 and 1001, and a clock that steps back still yields rising
                // values.
                var ts = _lastTs = Math.Max(now.ToUnixTimeMilliseconds(), _lastTs + 1);

                using var request = new HttpRequestMessage(new HttpMethod(method), path);
                if (ask is not null)
                {
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                request.Headers.Add("X-Ctx-Key", id);
                request.Headers.Add("X-Ctx-Ts", ts.ToString(CultureInfo.InvariantCulture));
                // The signature covers method, path, ts and the body's hash, so changing any of
                // them in transit makes it fail.
                request.Headers.Add("X-Ctx-Sig", B64u(Sign(key, Message(method, path, ts, body))));

                using var reply = Http.Send(request);
                using var stream = new StreamReader(reply.Content.ReadAsStream());

                JsonObject parsed;
                try { parsed = JsonNode.Parse(stream.ReadToEnd()) as JsonObject ?? new JsonObject(); }
                catch (Exception) { parsed = new JsonObject(); }   // a reply that isn't JSON

                // The timestamp was taken already: once more, with a fresh one.
                if (attempt == 0 && reply.StatusCode == HttpStatusCode.Unauthorized && (string?)parsed["error"] == "replayed")
                    continue;

                // A second "replayed" reply, or any other status, goes back to the caller as it
                // is.
                return ((int)reply.StatusCode, parsed);
            }
        }
    }

    private static byte[] Message(string method, string path, long ts, byte[] body)
    {
        // For a POST at ts 1000 the signed text is "POST", the path, "1000" and the lowercase hex
        // SHA-256 of the body, joined by newlines with no trailing newline.
        var line = $"{method}\n{path}\n{ts.ToString(CultureInfo.InvariantCulture)}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}";
        return Domain.Concat(Encoding.UTF8.GetBytes(line)).ToArray();
    }

    /// <summary>The server's error, or the HTTP status when it gave none, with the account's status beside it.</summary>
    private static JsonObject Failed(int status, JsonObject body)
        => new() { ["error"] = (string?)body["error"] ?? $"http_{status}", ["account"] = (string?)body["status"] };

    // --- Keys ---

    private static CngKey? Open(string? name)
    {
        // A null or empty name is treated as no key.
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var provider in Providers)
        {
            try
            {
                // Tries the chip's provider first. A provider that is missing or refuses throws
                // CryptographicException, and the next one is tried; a name found in neither gives
                // null.
                if (CngKey.Exists(name, provider))
                    return CngKey.Open(name, provider);
            }
            catch (CryptographicException) { }
        }
        return null;
    }

    private static CngKey Make()
    {
        // The GUID makes each key name unique within the provider.
        var name = "lorneNix.Online." + Guid.NewGuid().ToString("N");
        foreach (var provider in Providers)
        {
            try
            {
                // With export policy None the private key cannot be exported, but its public part
                // still can, which Spki relies on.
                return CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
                {
                    Provider = provider,
                    ExportPolicy = CngExportPolicies.None,   // kept where it is generated, never exported
                });
            }
            catch (CryptographicException) { }
        }
        throw new InvalidOperationException("This PC cannot make a key.");
    }

    private static void Drop(string? name)
    {
        using var key = Open(name);
        // A null name or a key already gone does nothing.
        key?.Delete();
    }

    private static byte[] Spki(CngKey key)
    {
        using var ecdsa = new ECDsaCng(key);
        // DER SubjectPublicKeyInfo: sent as public_key when joining and hashed into the key id.
        return ecdsa.ExportSubjectPublicKeyInfo();
    }

    private static byte[] Sign(CngKey key, byte[] message)
    {
        using var ecdsa = new ECDsaCng(key);
        return ecdsa.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters; used for both the X-Ctx-Key header and the self
    /// check in RemovePc.
    /// </summary>
    private static string KeyId(byte[] spki) => Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();

    /// <summary>
    /// URL-safe Base64 with the padding stripped.
    /// </summary>
    private static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // --- The state ---

    private static JsonObject Read(string file)
    {
        // A missing file, bad JSON or JSON that is not an object all read as an empty state, the
        // same as a PC that has never connected.
        if (!File.Exists(file)) return new JsonObject();
        var json = File.ReadAllText(file);
        try { return JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private static void Write(string file, JsonObject state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes to a .tmp file, flushes it to disk, then moves it over the original, so a reader
        // sees either the old file or the new one whole.
        var tmp = file + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(state.ToJsonString()));
            stream.Flush(true);
        }
        File.Move(tmp, file, true);
    }

    /// <summary>Reads the state file, changes it and writes it back, one writer at a time.</summary>
    private static void Update(string file, Action<JsonObject> change)
    {
        // Read and write sit under one lock so two updates in this process cannot lose each
        // other's changes; the lock does not reach other processes.
        lock (FileLock)
        {
            var state = Read(file);
            change(state);
            Write(file, state);
        }
    }

    /// <summary>
    /// Forgets this PC's key, the known PCs and the kept links.
    /// </summary>
    private static void Leave(string file)
        => Update(file, t => { t.Remove("key"); t.Remove("known"); t.Remove("links"); });

    /// <summary>
    /// A missing or null argument becomes an empty string; values are trimmed.
    /// </summary>
    private static string Text(JsonObject args, string name) => ((string?)args[name] ?? "").Trim();

    // --- The upload ---

    /// <summary>
    /// The upload reports how far it has got: the page's bar is that fraction of the file's size.
    /// </summary>
    private sealed class Upload : HttpContent
    {
        private readonly string _path;
        private readonly Action<int> _percent;
        public Upload(string path, Action<int> percent)
        {
            _path = path;
            _percent = percent;
            // The upload sends raw bytes, not JSON.
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            using var file = File.OpenRead(_path);
            // 64 KiB chunks. A 1 MiB file takes 16 writes, reporting 6, 12, 18 and so on up to
            // 100.
            var buffer = new byte[64 * 1024];
            long sent = 0;
            int last = -1;
            int n;
            while ((n = await file.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, n));
                sent += n;
                // Math.Max guards the division. An empty file never enters the loop, so it reports
                // no percent at all.
                var percent = (int)(sent * 100 / Math.Max(1, file.Length));
                // The callback fires only when the whole percent changes, so there are at most 101
                // calls per upload.
                if (percent != last)
                {
                    last = percent;
                    _percent(percent);
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // A known length lets HttpClient send a Content-Length header instead of chunked
            // encoding.
            length = new FileInfo(_path).Length;
            return true;
        }
    }
}
