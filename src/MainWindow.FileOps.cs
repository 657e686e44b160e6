using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
    /// <summary>Put an image on the clipboard, as PNG and as a bitmap.</summary>
    static JsonNode ClipImage(string data)
    {
        var png = Convert.FromBase64String(data);
        // Decoding the image first means bad data throws before the clipboard is touched.
        using var image = System.Drawing.Image.FromStream(new MemoryStream(png));
        var both = new DataObject();
        both.SetData("PNG", new MemoryStream(png)); // what other programs paste
        both.SetImage(new System.Drawing.Bitmap(image)); // what Windows itself reads back
        // Copy is true, so the data stays after this program exits. Five tries, 120 ms apart, ride
        // out another program holding the clipboard.
        Clipboard.SetDataObject(both, true, 5, 120);
        // The count given back is of the decoded PNG bytes, not the base64 text.
        return new JsonObject { ["bytes"] = png.Length };
    }

    /// <summary>The text in the clipboard.</summary>
    static JsonNode ClipText()
    {
        // When the clipboard holds no text, an empty string comes back, never null.
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        return new JsonObject { ["text"] = text };
    }

    /// <summary>A name as typed, trimmed, or refused where Windows would not take it.</summary>
    static string CleanName(string name, string what)
    {
        // Spaces at either end are dropped, so " notes " is saved as "notes".
        var clean = name.Trim();
        if (clean.Length == 0)
            throw new ArgumentException("The " + what + " needs a name.");
        // "." and ".." contain no invalid characters, but they name the folder itself and its
        // parent, so they are refused by name.
        if (clean is "." or ".." || clean.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"A {what} cannot be called {clean}.");
        return clean;
    }

    /// <summary>Make a folder inside the folder given, named by you.</summary>
    static JsonNode MakeFolder(string path, string name)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("No such folder: " + path);
        var clean = CleanName(name, "folder");
        var madeAt = Path.Combine(path, clean);
        if (Directory.Exists(madeAt) || File.Exists(madeAt))
            throw new IOException(clean + " is already here.");
        Directory.CreateDirectory(madeAt);
        return new JsonObject { ["path"] = madeAt, ["name"] = clean };
    }

    /// <summary>Each tool's name and where it sits, plus its own folder.</summary>
    static JsonNode Tools()
    {
        // The sorted list is the one passed to ParsedTools, so index i means the same tool in
        // both.
        var paths = Directory.GetFiles(ToolsFolderMade(), "*.ps1").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // What a tool says about itself and takes, so it can be started
        // without the script's help text.
        var parsed = ParsedTools(paths);
        var tools = new JsonArray();
        for (var i = 0; i < paths.Count; i++)
            tools.Add(new JsonObject
            {
                ["name"] = Path.GetFileNameWithoutExtension(paths[i]),
                ["path"] = paths[i],
                ["params"] = parsed[i]?["params"]?.DeepClone() ?? new JsonArray(),
                // What the script says about itself, so the picker can say it.
                ["about"] = (string?)parsed[i]?["about"] ?? ""
            });
        return new JsonObject { ["folder"] = ToolsFolder, ["tools"] = tools };
    }

    /// <summary>What the tools in the folder say and take, read by PowerShell itself. Cached until a tool changes.</summary>
    static JsonArray ParsedTools(List<string> paths)
    {
        // One string of every tool path with its last-write ticks, for example
        // "a.ps1*100|b.ps1*200". Adding, removing or saving any tool changes it, and that is what
        // ends the cache.
        var stamp = string.Join("|", paths.Select(p => p + "*" + File.GetLastWriteTimeUtc(p).Ticks));
        lock (ToolsLock)
        {
            // The check and the refill both sit inside the lock, so two callers never start
            // PowerShell for the same stamp at once.
            if (stamp == _toolsStamp) return _toolsParsed!;
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = new System.Text.UTF8Encoding(false) // no preamble to strip
            };
            // The paths travel in the environment, never between the
            // script's quotes: a folder name with a quote would otherwise
            // end the script's own and say what the tools do instead.
            foreach (var a in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", ParseTools }) startInfo.ArgumentList.Add(a);
            startInfo.Environment["CE_TOOLS"] = string.Join("|", paths);
            using var p = Process.Start(startInfo)!;
            var text = p.StandardOutput.ReadToEnd(); // before WaitForExit, so a full pipe cannot stall it
            p.WaitForExit();
            // With no tools the output is never parsed, so an empty folder still gives an empty
            // list. Otherwise the output must be a JSON array with one element per path, in the
            // same order, because Tools reads parsed[i] beside paths[i].
            _toolsParsed = paths.Count == 0 ? new JsonArray() : (JsonArray)JsonNode.Parse(text)!;
            _toolsStamp = stamp;
            return _toolsParsed;
        }
    }

    /// <summary>Save as: a copy to the new name, which opens instead.</summary>
    static JsonNode NewFile(string path, string name, byte[]? copy, string text, bool bom, string sep)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("No such folder: " + path);
        var clean = CleanName(name, "file");
        var madeAt = Path.Combine(path, clean);
        if (Directory.Exists(madeAt) || File.Exists(madeAt))
            throw new IOException(clean + " is already here.");
        var f = Formats.ByName(clean); // an empty file of the right kind, to fill or at least exist
        // The copied bytes win. Otherwise the format's blank is used, and failing both, an empty
        // file.
        var bytes = copy ?? f.Blank?.Invoke(clean) ?? Array.Empty<byte>();
        File.WriteAllBytes(madeAt, bytes);
        // Text is written only into a fresh file. A blank that starts with the UTF-8 mark keeps
        // the mark when the text is written.
        if (copy == null && text.Length > 0)
            f.Write(madeAt, new JsonObject { ["text"] = text, ["bom"] = bom || bytes.AsSpan().StartsWith(System.Text.Encoding.UTF8.Preamble), ["sep"] = sep });
        return new JsonObject { ["path"] = madeAt, ["name"] = clean, ["size"] = new FileInfo(madeAt).Length };
    }

    /// <summary>Text for a file: in UTF-8 the same (with a mark first if a file that had one wants it).</summary>
    internal static byte[] Utf8(string text, bool bom)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(text);
        // The UTF-8 preamble is the three bytes EF BB BF placed before the body.
        return bom ? System.Text.Encoding.UTF8.GetPreamble().Concat(body).ToArray() : body;
    }

    /// <summary>Another name for what a file holds, where it is the same kind.</summary>
    static byte[] CopyOf(string from, string name)
    {
        // Kinds come from the format and extension, so "a.txt" saved as "b.csv" is refused when
        // their kinds differ.
        if (KindOf(from) != KindOf(name)) // Save as keeps the kind; a new kind is a new file
            throw new IOException(Path.GetFileName(name) + " is not a name for " + KindOf(from) + ": Save as keeps the kind of file.");
        return ReadShared(from);
    }

    /// <summary>The bytes in a file, for one that another program still has open and writing.</summary>
    internal static byte[] ReadShared(string path)
    {
        // Sharing read, write and delete lets the file be opened while another program holds it.
        // The length is fixed at open, and ReadExactly throws if the file shrinks before it is
        // read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    static string KindOf(string name) => Formats.ByName(name).Kind(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>Rename one file or folder in its own folder; a name in use is refused.</summary>
    static JsonNode Rename(string path, string name)
    {
        bool isDir = Directory.Exists(path);
        if (!isDir && !File.Exists(path))
            throw new FileNotFoundException("No such thing: " + path);
        var clean = CleanName(name, isDir ? "folder" : "file");
        var renamed = Path.Combine(ParentOf(path), clean);
        // A case-only rename, "a.txt" to "A.txt", matches its own path and is not refused as a
        // clash.
        if (!string.Equals(renamed, path, StringComparison.OrdinalIgnoreCase) && (Directory.Exists(renamed) || File.Exists(renamed)))
            throw new IOException(clean + " is already here.");
        if (isDir) Directory.Move(path, renamed); else File.Move(path, renamed);
        return new JsonObject { ["path"] = renamed, ["name"] = clean };
    }

    /// <summary>Send many paths to the Recycle Bin, so a file that is open somewhere is still there to get back.</summary>
    JsonNode Delete(JsonArray? paths)
    {
        // Blank entries are dropped. Every remaining path is checked before anything is recycled,
        // so one missing path refuses the whole batch.
        var all = (paths ?? new JsonArray()).Select(p => (string?)p).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!).ToList();
        if (all.Count == 0) throw new ArgumentException("Nothing to delete.");
        var missing = all.FirstOrDefault(p => !File.Exists(p) && !Directory.Exists(p));
        if (missing != null) throw new FileNotFoundException("No such thing: " + missing);
        // The window handle is read here, on the calling thread, before the job's own thread
        // starts. The recycling runs later on that thread.
        nint owner = Handle;
        return RunJob("delete", "", () => Recycle(owner, all));
    }

    /// <summary>Which of the paths are still there: lit up straight away when a second folder opens over it, rather than a loading sign and a guess.</summary>
    static JsonNode Exists(JsonArray? paths)
    {
        // Only the paths still present come back, in the order given. Blank entries are dropped.
        return new JsonArray((paths ?? new JsonArray()).Select(p => (string?)p)
                             .Where(p => !string.IsNullOrWhiteSpace(p) && (File.Exists(p) || Directory.Exists(p)))
                             .Select(p => (JsonNode?)JsonValue.Create(p))
                             .ToArray());
    }

    /// <summary>Copy or move paths to a folder, done where the shell does it so an already-there is Keep both instead.</summary>
    JsonNode Transfer(JsonObject args)
    {
        var op = Require(args, "op");
        var to = Require(args, "to");
        var paths = (args["paths"]?.AsArray() ?? new JsonArray()).Select(p => (string?)p).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!).ToList();
        if (op is not ("copy" or "move")) throw new ArgumentException("Unknown transfer: " + op);
        if (!Directory.Exists(to)) throw new DirectoryNotFoundException("No such folder: " + to);
        if (paths.Count == 0) throw new ArgumentException("Nothing to transfer.");
        bool fresh = (bool?)args["fresh"] ?? false;
        nint owner = Handle;
        // `to` rides the job's events: the folder the job is writing into is
        // the test of whether it is worth re-listing.
        return RunJob(op, to, () => ShellTransfer(owner, op == "move", paths, to, fresh));
    }

    /// <summary>
    /// Jobs that take no token and report no progress: the token and the progress callback are
    /// ignored, and the job is not registered as stoppable.
    /// </summary>
    JsonNode RunJob(string op, string to, Func<string?> work) => RunJob(op, to, (_, _) => work(), false);

    JsonNode RunJob(string op, string to, Func<CancellationToken, Action<double>, string?> work, bool stoppable = true)
    {
        // Ids run "j1", "j2", and so on. Interlocked keeps them unique when jobs start from
        // several threads.
        var id = "j" + Interlocked.Increment(ref _jobSeq);
        var stop = new CancellationTokenSource();
        // Only stoppable jobs are registered under their id. The finally block removes the id
        // either way, and removing an id that was never added does nothing.
        if (stoppable) lock (_jobStops) _jobStops[id] = stop;
        // The share the work has done, put to the window as the job runs -
        // asked for no more than four times a second, so it cannot flood it.
        var lastPush = DateTime.MinValue;
        var worker = new Thread(() =>
        {
            string status;
            string detail = "";
            try
            {
                string? result = work(stop.Token, share =>
                {
                    var now = DateTime.UtcNow;
                    // At most one progress push every 250 ms, which is four a second. A share that
                    // falls inside the gap is dropped. The final state always reaches the window
                    // through PushJob.
                    if ((now - lastPush).TotalMilliseconds < 250) return;
                    lastPush = now;
                    // The share is clamped because files can grow between the sizing pass and the
                    // writing. For example, 30,000 of 120,000 bytes is 0.25 and is shown as 25.
                    PushJobProgress(id, (int)Math.Round(Math.Clamp(share, 0, 1) * 100));
                });
                // The work returns null for done, "stopped" for stopped, and any other string as
                // the failure text.
                status = result == null ? "done" : result == "stopped" ? "stopped" : "failed";
                if (status == "failed") detail = result!;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { status = "stopped"; }
            catch (Exception ex) { status = "failed"; detail = ex.Message; }
            finally { lock (_jobStops) _jobStops.Remove(id); }
            PushJob(id, op, to, status, detail);
        }) { IsBackground = true, Name = op + " " + id };
        worker.SetApartmentState(ApartmentState.STA); // the shell's file operations are COM and want one
        worker.Start();
        return new JsonObject { ["started"] = true, ["id"] = id };
    }

    /// <summary>Zip paths into a new archive in the one folder, so the window stays usable meanwhile (a folder is everything under it).</summary>
    JsonNode Compress(JsonObject args)
    {
        var folder = Require(args, "folder");
        var paths = (args["paths"]?.AsArray() ?? new JsonArray()).Select(p => (string?)p).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!).ToList();
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("No such folder: " + folder);
        if (paths.Count == 0) throw new ArgumentException("Nothing to compress.");
        var name = CleanName(Require(args, "name"), "archive");
        // The name is checked before the suffix is added, so "notes" becomes "notes.zip" and
        // "a.ZIP" stays as it is.
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name += ".zip";
        var full = Path.Combine(folder, name);
        // This check only covers the archive name. A clash that appears later is caught by
        // CreateNew.
        if (File.Exists(full) || Directory.Exists(full)) throw new IOException(name + " is already here.");
        var password = (string?)args["password"];
        bool aes = (bool?)args["aes"] ?? false;
        return RunJob("zip", folder, (stop, told) => WriteZip(full, paths, long.MaxValue, password, aes, stop, told));
    }

    /// <summary>Zip several paths into one archive at the path given; null when done, the reason when not. The cap keeps a SendTo archive under what a message holds.</summary>
    internal static string? WriteZip(string full, IReadOnlyList<string> paths, long limit = long.MaxValue,
                                     string? password = null, bool aes = true, CancellationToken stop = default,
                                     Action<double>? told = null)
    {
        string? failed = null;
        long total = 0, done = 0;
        try
        {
            // The whole size first, only when someone is told the share done.
            if (told != null)
                foreach (var p in paths.Where(p => !IsLink(p)))
                    if (Directory.Exists(p)) AddFolder(new DirectoryInfo(p), "", (f, _) => total += new FileInfo(f).Length);
                    else if (File.Exists(p)) total += new FileInfo(p).Length;
            // CreateNew fails if the archive name was taken after the earlier check, and that
            // failure's message becomes the reason.
            using (var stream = new FileStream(full, FileMode.CreateNew))
            using (var locked = string.IsNullOrEmpty(password) ? null : new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(stream) { Password = password })
            using (var zip = locked == null
                ? new ZipArchive(stream, ZipArchiveMode.Create)
                : null)
            {
                var entry = (string file, string name) =>
                {
                    stop.ThrowIfCancellationRequested();
                    using var source = File.OpenRead(file);
                    // The check compares the archive written so far plus this file's full size
                    // against the cap. Entries in the unlocked archive are stored without
                    // compression, so a file adds about its own size. Going over throws
                    // ZipLimitReached, which becomes ZipTooBig, and the part-written archive is
                    // deleted further down.
                    if (stream.Length + source.Length > limit) throw new ZipLimitReached();
                    using var opened = locked == null ? zip!.CreateEntry(name, CompressionLevel.NoCompression).Open() : null;
                    if (locked != null)
                        locked.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(ICSharpCode.SharpZipLib.Zip.ZipEntry.CleanName(name))
                        {
                            AESKeySize = aes ? 256 : 0,
                            DateTime = File.GetLastWriteTime(file)
                        });
                    var into = opened ?? locked!;
                    var buffer = new byte[81920];
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stop.ThrowIfCancellationRequested();
                        into.Write(buffer, 0, n);
                        done += n;
                        // Math.Max keeps the division defined when total is 0, as it is for empty
                        // files.
                        told?.Invoke((double)done / Math.Max(1, total));
                    }
                    // Each passworded entry is closed before the next one is put, or the entries
                    // would run together.
                    locked?.CloseEntry();
                };
                foreach (var p in paths)
                {
                    // A link is skipped without a word and does not count as a failure.
                    if (IsLink(p)) continue;
                    if (Directory.Exists(p))
                    {
                        var d = new DirectoryInfo(p);
                        // Names inside the archive are relative, so "Photos" holds "Photos/a.jpg".
                        AddFolder(d, d.Name + "/", entry); // a folder is everything under it: its name is the first part
                    }
                    else if (File.Exists(p)) entry(p, Path.GetFileName(p));
                    else { failed = Path.GetFileName(p) + " - not found"; break; }
                }
            }
        }
        catch (ZipLimitReached) { failed = ZipTooBig; }
        catch (OperationCanceledException) { failed = "stopped"; }
        catch (Exception ex) { failed = ex.Message; }
        // Whatever the reason, a failed or stopped job leaves no half-written archive. A failure
        // to delete it is swallowed so that the first reason is the one returned.
        if (failed != null) try { File.Delete(full); } catch (Exception) { }
        return failed;
    }

    /// <summary>Whether a path is a link, which is left out of an archive and a search: both walk what is under a path, and a link puts the same files in twice and can walk a loop whole.</summary>
    static bool IsLink(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception) { return false; } // gone between the look and the view
    }

    /// <summary>If a file is only in the cloud and reading it means fetching it: a find's size, its check for what is in it, and a duplicate's mind.</summary>
    static bool InCloudOnly(FileAttributes a) => (a & FileAttributes.Offline) != 0 // placeholder only, whatever else it reads as
        || (a & (FileAttributes)0x400000) != 0                            // read only by fetching it
        || (a & (FileAttributes)0x40000) != 0;

    /// <summary>What a person types as a name to find, as a pattern: * and ? as usual, letter by letter otherwise.</summary>
    static Regex? MaskOf(string? mask)
    {
        // A blank or missing name filter gives null, which Passes treats as matching any name.
        if (string.IsNullOrWhiteSpace(mask)) return null;
        // Escape writes * and ? as \* and \?, which are turned back into
        // their pattern meaning; everything else stays a plain letter.
        var body = Regex.Escape(mask.Trim()).Replace("\\*", ".*").Replace("\\?", ".");
        // The pattern is anchored at both ends. "*.txt" becomes ^.*\.txt$, and "a?c" matches "abc"
        // but not "abcd".
        return new Regex("^" + body + "$", RegexOptions.IgnoreCase);
    }

    /// <summary>Find: one pass through what is under the folder, which every filter works on - name, kind, size, when, and what is in the file - so everything that matches comes back at once.</summary>
    static JsonNode Find(JsonObject args, CancellationToken stop)
    {
        var under = Require(args, "under");
        if (!Directory.Exists(under)) throw new DirectoryNotFoundException("No such folder: " + under);

        var mask = MaskOf((string?)args["name"]);
        var kind = (string?)args["kind"];                     // "folders" | "files" | null = both
        var minSize = (long?)args["min_size"];
        var maxSize = (long?)args["max_size"];
        var after = (long?)args["after"];                     // ms: modified since
        var before = (long?)args["before"];
        var content = (string?)args["content"];               // a document or a book must have this in it
        var pattern = (string?)args["regex"];                 // as a pattern, over every file's real words
        var regex = pattern is { Length: > 0 }
            ? new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))
            : null;                                           // which throws on a pattern that will not compile
        var byContent = !string.IsNullOrEmpty(content) || regex != null;
        var deep = (bool?)args["deep"] ?? true;
        // Duplicates are another view of the same pass: the matches
        // are collected and grouped, not listed.
        bool duplicates = (bool?)args["duplicates"] ?? false;

        var results = new JsonArray();
        var dupeFiles = new List<FileInfo>();
        int total = 0, cloud = 0;

        bool Passes(FileSystemInfo item, bool isDir)
        {
            if (mask != null && !mask.IsMatch(item.Name)) return false;
            if (kind == "files" && isDir) return false;
            if (kind == "folders" && !isDir) return false;
            // LastWriteTime is local time, and DateTimeOffset turns it into the same Unix ms scale
            // as after and before.
            var ms = new DateTimeOffset(item.LastWriteTime).ToUnixTimeMilliseconds();
            if (after is { } a && ms < a) return false;
            if (before is { } b && ms > b) return false;
            if (!isDir)
            {
                var f = (FileInfo)item;
                if (minSize is { } lo && f.Length < lo) return false;
                if (maxSize is { } hi && f.Length > hi) return false;
                if (byContent)
                {
                    // Reading a file that is only in the cloud would download
                    // it: it is counted, never read.
                    if (InCloudOnly(f.Attributes)) { cloud++; return false; }
                    // READ_MOST is the cap on a file read whole for its words. Larger files never
                    // match a content filter.
                    if (f.Length > READ_MOST) return false;       // too large to read whole
                    try
                    {
                        var text = Formats.ByName(f.Name).SearchText(f.FullName);
                        if (text == null) return false;           // nothing readable: not a match
                        // Carriage returns are removed so that, in Multiline mode, $ matches at
                        // the end of lines in files that end lines with CR LF.
                        if (regex != null ? !regex.IsMatch(text.Replace("\r", "")) : text.IndexOf(content!, StringComparison.OrdinalIgnoreCase) < 0) return false;
                    }
                    catch (Exception) { return false; }          // a locked file: skip it
                }
            }
            else if ((minSize != null || maxSize != null) | byContent) return false; // size means nothing of a folder
            return true;
        }

        bool stopped = false, cancelled = false;
        var clock = Stopwatch.StartNew();
        // An explicit stack, so nothing recurses, and a flat find takes only the first folder.
        var stack = new Stack<string>();
        stack.Push(under);
        // IgnoreInaccessible on every enumeration, so a folder the account
        // may not read is skipped instead of ending the whole find.
        var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false };
        while (stack.Count > 0 && !stopped)
        {
            var dir = stack.Pop();
            IEnumerable<FileSystemInfo> items;
            try { items = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", opts); }
            catch (Exception) { continue; } // a folder we cannot read: skip it, the rest still counts
            foreach (var item in items)
            {
                // The clock is checked once per item, so a slow content read can carry a find a
                // little past ten seconds.
                if (clock.Elapsed.TotalSeconds > FIND_SECONDS) { stopped = true; break; } // ten seconds is enough: the find says it stopped short
                if (stop.IsCancellationRequested) { stopped = cancelled = true; break; } // the person asked
                var isDir = (item.Attributes & FileAttributes.Directory) != 0;
                // A link is a match to itself but never walked into: a linked
                // folder is the same files found again, and recursion
                // through one could walk a loop forever.
                var linked = (item.Attributes & FileAttributes.ReparsePoint) != 0;

                if (Passes(item, isDir))
                {
                    if (duplicates)
                    {
                        // Only files are compared for duplicates.
                        if (!isDir) dupeFiles.Add((FileInfo)item);
                    }
                    else total++;
                    // Only the first FIND_MOST matches are listed, but total counts every match.
                    if (!duplicates && results.Count < FIND_MOST)
                    {
                        var info = new JsonObject
                        {
                            ["path"] = item.FullName,
                            ["name"] = item.Name,
                            ["kind"] = isDir ? "dir" : "file",
                            ["bytes"] = isDir ? -1L : ((FileInfo)item).Length,
                            ["ms"] = new DateTimeOffset(item.LastWriteTime).ToUnixTimeMilliseconds()
                        };
                        // The "guarded" key is set only on folders for which Guarded is true, and
                        // left out otherwise.
                        if (isDir && Guarded(item.FullName)) info["guarded"] = true;
                        results.Add(info);
                    }
                }

                // A flat find never pushes a folder, so only the folder it started in is read.
                if (isDir && deep && !linked) stack.Push(item.FullName);
            }
        }
        // In duplicate mode, results and total stay empty, and the grouping gets the elapsed time
        // and the stop state.
        if (duplicates) return Duplicates(dupeFiles, clock, stopped, cloud, stop);
        return new JsonObject
        {
            ["results"] = results,
            ["total"] = total,
            ["stopped"] = stopped,
            ["cancelled"] = cancelled,
            ["cloud"] = cloud,            // in the cloud only, so not read
            ["took"] = clock.ElapsedMilliseconds
        };
    }
}
