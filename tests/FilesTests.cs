/*
 * Each test opens the page client on a fresh temporary folder and drives files mode only through
 * page requests. Ok and Refused check a request's ok flag and return its data or its error. Job
 * waits for the job push that carries the id its request returned. The tests check archives, new
 * and renamed items, find and compare, and folder watching, on the files on disk or in the
 * answers.
 */
namespace lorneNix.Tests;

// Files mode's jobs as the page asks for them, through the WebView2 stand-in.
[Collection("Window")]
public class FilesTests : IDisposable
{
    /// <summary>
    /// xunit makes a new instance for each test, so every test gets its own folder, deleted with
    /// its contents in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "files-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string Make(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        // Parents are made first, so a name such as src/docs/a.txt works in an empty folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    static async Task<JsonNode> Ok(PageClient page, string op, JsonObject args)
    {
        var r = await page.RequestAsync(op, args);
        Assert.True((bool)r["ok"], op + ": " + r.ToJsonString());
        return r["data"];
    }

    static async Task<string> Refused(PageClient page, string op, JsonObject args)
    {
        var r = await page.RequestAsync(op, args);
        Assert.False((bool)r["ok"], op + ": " + r.ToJsonString());
        return (string)r["error"];
    }

    // A job answers at once; its end comes as the `job` push: "done", else the kind and why.
    static async Task<string> Job(PageClient page, string op, JsonObject args)
    {
        // The request answers only with the job's id. The outcome comes in a later push, matched
        // by that id so that another job's push is not taken.
        var id = (string)(await Ok(page, op, args))["id"];
        var end = await page.WaitAsync(m => (string)m["event"] == "job" && (string)m["id"] == id);
        return (string)end["kind"] == "done" ? "done" : (string)end["kind"] + ": " + (string)end["why"];
    }

    [Fact]
    public async Task Archives_are_made_locked_or_not_and_extracted_all_or_in_part()
    {
        Make("src/docs/a.txt", "alpha");
        Make("src/top.txt", "top");
        string src = Path.Combine(_dir, "src"), docs = Path.Combine(src, "docs"), top = Path.Combine(src, "top.txt");
        using var page = PageClient.Open(_dir);

        // docs and top.txt both lie in src, and the extracted copy holds them at its top. Entries
        // are therefore named relative to their own folder, not to the folder the zip is made in.
        Assert.Equal("done", await Job(page, "compress", new JsonObject { ["folder"] = _dir, ["paths"] = new JsonArray(docs, top), ["name"] = "plain" }));
        Assert.Equal("done", await Job(page, "extract", new JsonObject { ["zip"] = Path.Combine(_dir, "plain.zip"), ["to"] = Path.Combine(_dir, "all") }));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dir, "all/docs/a.txt")));
        Assert.Equal("top", File.ReadAllText(Path.Combine(_dir, "all/top.txt")));

        var locked = Path.Combine(_dir, "locked.zip");
        Assert.Equal("done", await Job(page, "compress", new JsonObject { ["folder"] = _dir, ["paths"] = new JsonArray(docs, top), ["name"] = "locked", ["password"] = "pw", ["aes"] = true }));
        var peek = await Ok(page, "zip-peek", new JsonObject { ["path"] = locked });
        Assert.Equal("aes", (string)peek["locked"]);
        Assert.Equal(new[] { "docs", "top.txt" }, peek["roots"].AsArray().Select(n => (string)n).OrderBy(n => n));
        // A wrong password is not a failed request: the request is ok, and the ok inside its data
        // is false.
        Assert.False((bool)(await Ok(page, "zip-unlock", new JsonObject { ["path"] = locked, ["password"] = "no" }))["ok"]);
        // Only the docs entry is asked for, so top.txt must not appear in the output.
        Assert.Equal("done", await Job(page, "extract", new JsonObject { ["zip"] = locked, ["to"] = Path.Combine(_dir, "part"), ["password"] = "pw", ["entries"] = new JsonArray("docs") }));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dir, "part/docs/a.txt")));
        Assert.False(File.Exists(Path.Combine(_dir, "part/top.txt")));
    }

    [Fact]
    public async Task New_folders_and_files_are_made_and_renamed_or_refused_with_why()
    {
        Make("taken.txt", "");
        using var page = PageClient.Open(_dir);

        // mkdir answers with the new folder's full path; a second call with the same name is
        // refused with a sentence for the user.
        Assert.Equal(Path.Combine(_dir, "new"), (string)(await Ok(page, "mkdir", new JsonObject { ["path"] = _dir, ["name"] = "new" }))["path"]);
        Assert.Equal("new is already here.", await Refused(page, "mkdir", new JsonObject { ["path"] = _dir, ["name"] = "new" }));
        var book = (string)(await Ok(page, "new-file", new JsonObject { ["path"] = _dir, ["name"] = "book.xlsx", ["text"] = "" }))["path"];
        Assert.Equal("xlsx", (string)(await Ok(page, "read", new JsonObject { ["path"] = book }))["format"]);

        Assert.Equal("taken.txt is already here.", await Refused(page, "rename", new JsonObject { ["path"] = book, ["name"] = "taken.txt" }));
        // A name made only of a space counts as no name.
        Assert.Equal("The file needs a name.", await Refused(page, "rename", new JsonObject { ["path"] = book, ["name"] = " " }));
        await Ok(page, "rename", new JsonObject { ["path"] = book, ["name"] = "sheet.xlsx" });
        Assert.True(File.Exists(Path.Combine(_dir, "sheet.xlsx")));
        // The folder a renamed item stays in: a root is its own.
        Assert.Equal("/", (string)Core.Call(null, "ParentOf", "/"));
    }

    [Fact]
    public async Task Find_looks_in_names_documents_and_duplicates_and_compare_sets_two_folders_side_by_side()
    {
        Make("l/same.txt", "one");
        Make("l/deep/twin.txt", "one");
        Make("l/differs.txt", "left");
        Make("r/same.txt", "one");
        Make("r/differs.txt", "right");
        string l = Path.Combine(_dir, "l"), r = Path.Combine(_dir, "r");
        using var page = PageClient.Open(_dir);
        await Ok(page, "new-file", new JsonObject { ["path"] = l, ["name"] = "report.docx", ["text"] = "" });
        // The document's text goes in through write, so the content search has words to find
        // inside the docx.
        await Ok(page, "write", new JsonObject { ["path"] = Path.Combine(l, "report.docx"), ["format"] = "docx", ["text"] = "About quokkas.", ["looks"] = new JsonArray() });

        JsonArray Found(JsonNode d) => d["results"].AsArray();
        // Only deep/twin.txt matches *win*; deep makes the search go into subfolders.
        var named = await Ok(page, "find", new JsonObject { ["under"] = l, ["name"] = "*win*", ["deep"] = true });
        Assert.Equal(Path.Combine(l, "deep", "twin.txt"), (string)Assert.Single(Found(named))["path"]);
        // QUOKKA finds the word quokkas, so the content search ignores case and looks inside a
        // docx.
        var inside = await Ok(page, "find", new JsonObject { ["under"] = l, ["content"] = "QUOKKA", ["deep"] = true });
        Assert.Equal("report.docx", Path.GetFileName((string)Assert.Single(Found(inside))["path"]));
        // same.txt and deep/twin.txt both hold "one" and are the only equal pair under l, which
        // gives one group of two copies.
        var twins = await Ok(page, "find", new JsonObject { ["under"] = l, ["deep"] = true, ["duplicates"] = true });
        Assert.Equal(2, Assert.Single(twins["groups"].AsArray())["copies"].AsArray().Count);

        var c = await Ok(page, "compare", new JsonObject { ["left"] = l, ["right"] = r, ["deep"] = true, ["content"] = true });
        // Backslashes become slashes, so the expected names hold with either separator.
        string[] Names(string k) => c[k].AsArray().Select(n => ((string)n).Replace('\\', '/')).OrderBy(n => n).ToArray();
        // deep and its file are counted apart. same.txt matches r's copy, and differs.txt has
        // other content, so it lands in differ.
        Assert.Equal(new[] { "deep", "deep/twin.txt", "report.docx" }, Names("onlyLeft"));
        Assert.Empty(Names("onlyRight"));
        Assert.Equal(new[] { "differs.txt" }, Names("differ"));
    }

    [Fact]
    public async Task A_watched_folder_tells_of_its_changes()
    {
        using var page = PageClient.Open(_dir);
        await Ok(page, "watch", new JsonObject { ["paths"] = new JsonArray(_dir) });
        Make("new.txt", "x");
        var changed = await page.WaitAsync(m => (string)m["event"] == "changed");
        // The event names the watched folder, not the new file inside it.
        Assert.Contains(_dir, changed["paths"].AsArray().Select(p => (string)p));
    }
}
