/*
 * Defines the tools the window offers over MCP. Each entry pairs a name with a description written
 * for the model. Where a tool takes arguments, the entry also carries a JSON Schema of its
 * parameters and a list of the names that must be given. BuildTools runs the ToolsFor iterator to
 * the end, so every call builds new McpTool objects and new JSON nodes. Every handler forwards to
 * AskUi with a command string equal to the tool's own name, passing the incoming arguments, or
 * null for the tools that take none. Nothing here checks arguments or enforces the limits the
 * descriptions mention.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Runs the iterator once per call, keeping the order ToolsFor yields. Each yield builds its
    /// JsonObject schemas inline, so two lists never share a node. That matters because a
    /// System.Text.Json node can belong to only one parent, and attaching a shared instance to a
    /// second tool's Properties would throw.
    /// </summary>
    private List<McpTool> BuildTools() => ToolsFor().ToList();

    // Local MCP tools: each one is answered by the window through AskUi.
    private IEnumerable<McpTool> ToolsFor()
    {
        // Takes no arguments, so neither Properties nor Required is set, and the handler discards
        // whatever arguments arrive and sends null to AskUi. Its description defines it against
        // the window context: the context gives the fields, this tool adds the contents.
        yield return new McpTool { Name = "get_panels",
            Description = "The same fields as the window context, then what the window " +
                          "context leaves out: the contents - the rows of a folder's list, " +
                          "the facts of Properties. Ask for it when you need what a panel " +
                          "contains; the window context already says what each panel shows " +
                          "and what is selected.",
            Handler = _ => AskUi("get_panels", null) };
        // Same argument-free shape as get_panels. The description ties its use to a cap of 50
        // items in the window context and to the "... and N more" ending. No code here links them,
        // so if that cap or wording changes where the context is written, this text must be
        // changed by hand.
        yield return new McpTool { Name = "get_selection",
            Description = "What the user has selected right now, as addresses - an open " +
                          "file's places on one line, after its path once. The window " +
                          "context already lists what is selected, up to 50 items; call " +
                          "it when a list there ends with \"... and N more\", to have all of it.",
            Handler = _ => AskUi("get_selection", null) };
        yield return new McpTool { Name = "mark",
            Description = "Mark items or lines in the user's window, to point them out. Use it instead of describing in words what you are talking about.",
            Properties = new JsonObject
            {
                ["addresses"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Addresses: file:C:\\f\\a.txt or path:C:\\f marks the item's row in the list of its folder, path:C:\\f|2-4,9 the items on those rows; file:C:\\f\\a.txt|range marks places of the open file, the range being " +
                        "lines (33-40), a column selection (33-40:5-12), a selection through " +
                        "the text (33:5..40:12), several parted by commas (3,9-12,20), or selected",
                },
                ["note"] = new JsonObject { ["type"] = "string", ["description"] = "The mark's short label (a few words)." },
            },
            Required = new JsonArray("addresses"),
            Handler = args => AskUi("mark", args) };
        // Argument-free like get_panels, so the handler sends null. It undoes what mark does.
        yield return new McpTool { Name = "clear_marks",
            Description = "Clear the marks from the window.",
            Handler = _ => AskUi("clear_marks", null) };
        // Requires a single address string; the range after | is optional. The description
        // promises two header lines, rules: and commands:, and the descriptions of edit_open_file
        // and new_file point back to them. Renaming either header, or changing the 2000-line
        // default, means changing those texts together.
        yield return new McpTool { Name = "read_open_file",
            Description = "Read a file open in a panel as the user sees it: the lines on " +
                          "their screen, unsaved changes included, numbered. Its first line, " +
                          "rules:, says how this file's ranges and suggested changes are " +
                          "written; its second, commands:, the commands edit_open_file runs " +
                          "on it. The range after | narrows it; without one, the whole file, " +
                          "up to 2000 lines. An open file is read in its text form, as the " +
                          "window shows it (shown-as in the window context); what is saved " +
                          "goes back into the file's own format.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The file, as file:C:\\folder\\file.txt, with or without |range" },
            },
            Required = new JsonArray("address"),
            Handler = args => AskUi("read_open_file", args) };
        // Same schema as read_open_file, one required address, but a different AskUi command and
        // description. This tool reads from disk without opening a panel. It is described as
        // numbering lines as an open file would, so a range found here can be passed to the tools
        // that act on an open file.
        yield return new McpTool { Name = "read_file",
            Description = "Read any file from the disk in its text form, as View would show it, without opening it in a panel: numbered as it would be once open, so a range read here names the same place there. Its first line, rules:, says how this file's ranges are written. A file open in a panel is read as the user sees it, unsaved changes included. The range after | narrows it; without one, the whole file, up to 2000 lines.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The file, as file:C:\\folder\\file.docx, with or without |range" },
            },
            Required = new JsonArray("address"),
            Handler = args => AskUi("read_file", args) };
        // No Required list, because the top-level address and text form one choice and changes
        // forms the other. The schema cannot say "one of", so it accepts a call that gives
        // neither. Each changes item is a nested object schema whose own required array names
        // address and text, with note optional. Example: changes = [{address: file:C:\\f\\a.txt|3,
        // text: x}, {address: file:C:\\f\\a.txt|9, text: y}] carries two edits in one call.
        yield return new McpTool { Name = "suggest_change",
            Description = "Change a file open in a panel: what is at the address is replaced by " +
                          "the text, as the open file's rules: say. As the user has set it, the " +
                          "change is suggested - drawn in the file, applied with Enter, which " +
                          "saves the file, or discarded with Esc - or made in the open file at " +
                          "once, unsaved, for the user's Save; the answer begins with which. " +
                          "Several suggested changes may wait at once, on different lines; the " +
                          "window context says how many (suggested:). For several changes at " +
                          "once give `changes`, a list of {address, text, note}: one refused " +
                          "leaves the others in place.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The file with a range: file:C:\\folder\\file.txt|33-40; several ranges parted by commas, or selected: the text goes to each" },
                ["text"] = new JsonObject { ["type"] = "string", ["description"] = "The new text for that range; lines parted by newlines." },
                ["note"] = new JsonObject { ["type"] = "string", ["description"] = "A few words on why (optional)." },
                ["changes"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["address"] = new JsonObject { ["type"] = "string" },
                            ["text"] = new JsonObject { ["type"] = "string" },
                            ["note"] = new JsonObject { ["type"] = "string" },
                        },
                        ["required"] = new JsonArray("address", "text"),
                    },
                    ["description"] = "Several changes in one call, each an {address, text, note}; instead of address and text.",
                },
            },
            Handler = args => AskUi("suggest_change", args) };
        // Requires addresses even to clear a selection. An empty array passes, and then in names
        // the folder or open file whose selection goes. The schema leaves in optional, so nothing
        // here insists on it when the list is empty.
        yield return new McpTool { Name = "select",
            Description = "Select rows or lines as the user's own click would, when they ask you to select something: the selection in that panel is cleared and replaced by these. In a list name the items (file:C:\\folder\\a.txt, path:C:\\folder\\sub) or the rows as the list shows them (path:C:\\folder|2-10); in an open file give one range or several (file:C:\\folder\\a.txt|3-5,9), selected together as a selection made by hand is - ranges that overlap become one, and the answer says what is selected in the file. Only in the panels that show them; nothing on the disk changes. An empty list with `in` clears the selection there.",
            Properties = new JsonObject
            {
                ["addresses"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "What to select, as addresses." },
                ["in"] = new JsonObject { ["type"] = "string", ["description"] = "With an empty list: the folder or open file (path:C:\\folder, file:C:\\f\\a.txt) whose selection to clear." },
            },
            Required = new JsonArray("addresses"),
            Handler = args => AskUi("select", args) };
        // Both in and by are required; order is optional, with asc as the default per the
        // description. by and order are plain strings whose allowed words appear only in their
        // descriptions, not as a JSON Schema enum, so the schema accepts any string.
        yield return new McpTool { Name = "sort",
            Description = "Sort the list of a folder open in a panel, as a click on its column " +
                          "header would: by name, ext, size or date, ascending or descending. " +
                          "Folders stay first. The sort belongs to that panel; `sort` in its group " +
                          "of the window context says it.",
            Properties = new JsonObject
            {
                ["in"] = new JsonObject { ["type"] = "string", ["description"] = "The folder, as path:C:\\folder" },
                ["by"] = new JsonObject { ["type"] = "string", ["description"] = "name, ext, size or date" },
                ["order"] = new JsonObject { ["type"] = "string", ["description"] = "asc (default) or desc" },
            },
            Required = new JsonArray("in", "by"),
            Handler = args => AskUi("sort", args) };
        // Only in is required; every filter field is optional, and per the description giving none
        // shows all rows. Sizes and dates are strings such as "10 KB" or an ISO date, so the
        // schema says nothing of how they parse. find_files repeats this field set and says it
        // filters "by the same fields as filter", so the two property lists must be kept alike by
        // hand.
        yield return new McpTool { Name = "filter",
            Description = "Reduce the list of a folder open in a panel to the rows that pass, when " +
                          "the user asks to see only some: a name mask with * and ?, a kind, sizes, " +
                          "dates, all together. With no fields, show all. The filter stays as the folder " +
                          "changes, until the user presses Show all or leaves the folder; the window " +
                          "context says `items: 3 of 7` and `filter:` while it applies.",
            Properties = new JsonObject
            {
                ["in"] = new JsonObject { ["type"] = "string", ["description"] = "The folder, as path:C:\\folder" },
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "A name mask, as *.txt or raport*" },
                ["kind"] = new JsonObject { ["type"] = "string", ["description"] = "files or folders" },
                ["min_size"] = new JsonObject { ["type"] = "string", ["description"] = "Files at least this big, as 10 KB" },
                ["max_size"] = new JsonObject { ["type"] = "string", ["description"] = "Files at most this big, as 1 MB" },
                ["after"] = new JsonObject { ["type"] = "string", ["description"] = "Changed on or after this date, as 2026-09-08" },
                ["before"] = new JsonObject { ["type"] = "string", ["description"] = "Changed on or before this date, as 2026-09-08" },
            },
            Required = new JsonArray("in"),
            Handler = args => AskUi("filter", args) };
        // Requires both the item's address and the new name, extension included. This tool only
        // opens a dialog that the user confirms, so its description tells the model to say it
        // asked. The same applies to new_folder, new_file, compress, extract, open_with, delete,
        // copy and move.
        yield return new McpTool { Name = "rename",
            Description = "Ask to rename a file or folder shown in a panel: the name dialog opens with the new name in it, and the user's Enter renames it. Say that you asked.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The item, as file:C:\\folder\\old.txt or path:C:\\folder\\old" },
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "The new name, with its extension" },
            },
            Required = new JsonArray("address", "name"),
            Handler = args => AskUi("rename", args) };
        // Requires in and name. It uses the same path:C:\\folder form for in as sort, filter and
        // new_file.
        yield return new McpTool { Name = "new_folder",
            Description = "Ask for a new folder in a folder open in a panel: the name dialog opens with the name in it, and the user's Enter creates it. Say that you asked.",
            Properties = new JsonObject
            {
                ["in"] = new JsonObject { ["type"] = "string", ["description"] = "The folder it goes in, as path:C:\\folder" },
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "The new folder's name" },
            },
            Required = new JsonArray("in", "name"),
            Handler = args => AskUi("new_folder", args) };
        // Requires in, name and text, and the extension in name chooses the file's format. The
        // description refers to read_open_file's rules: line and sends changes to existing files
        // to suggest_change, so both tool names are relied on in this text.
        yield return new McpTool { Name = "new_file",
            Description = "Ask for a new file in a folder open in a panel, with the text you give: the name dialog opens with the name in it and says how much text comes, and the user's Enter makes it. The name says its format: the file is made empty in that format, and the text written into it as the format writes it - in the form read_open_file would show, as its rules: say. A name already there is refused - change an existing file with suggest_change. Say that you asked.",
            Properties = new JsonObject
            {
                ["in"] = new JsonObject { ["type"] = "string", ["description"] = "The folder it goes in, as path:C:\\folder" },
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "The file's name, with its extension" },
                ["text"] = new JsonObject { ["type"] = "string", ["description"] = "The whole text of the file; lines parted by newlines" },
            },
            Required = new JsonArray("in", "name", "text"),
            Handler = args => AskUi("new_file", args) };
        // Requires addresses; name is optional, and the description says .zip is added to it. The
        // addresses description here is the same text as in delete, copy and move, so a change to
        // that address grammar touches four strings. Example: path:C:\\folder|2-4,9 names rows 2,
        // 3, 4 and 9 of that folder's list.
        yield return new McpTool { Name = "compress",
            Description = "Ask to compress files or folders shown in a panel into a .zip beside them: the name dialog opens with the archive's name, and the user's Enter creates it. One folder at a time. Say that you asked.",
            Properties = new JsonObject
            {
                ["addresses"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "The items, as file:C:\\folder\\name or path:C:\\folder\\name, or the rows of a folder's list, path:C:\\folder|2-4,9 or path:C:\\folder|selected" },
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "The archive's name (optional; .zip is added)" },
            },
            Required = new JsonArray("addresses"),
            Handler = args => AskUi("compress", args) };
        // No Required list, because address and addresses are alternatives: one archive or its
        // rows, or several rows of one archive's listing. A call with neither still passes the
        // schema. Example: file:C:\\folder\\a.zip|3-5 names rows 3 to 5 of the archive's listing.
        yield return new McpTool { Name = "extract",
            Description = "Ask to extract a .zip shown in a panel, beside it: one item inside comes out as itself, several come out in a folder named after the archive. Or entries of an archive open in a panel, named as rows of its listing (file:C:\\folder\\a.zip|3-5, several in `addresses`): those alone come out, in a folder named after the archive, beside it. A dialog opens and the user's Enter extracts it. Say that you asked.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The archive, as file:C:\\folder\\a.zip, or rows of its listing, file:C:\\folder\\a.zip|3-5" },
                ["addresses"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Several rows of one archive's listing, instead of address",
                },
            },
            Handler = args => AskUi("extract", args) };
        // Requires one address. Its description is the only one that says a program starts on the
        // user's machine. It steers requests to merely show a file toward open_in_panel.
        yield return new McpTool { Name = "open_with",
            Description = "Ask to open a file shown in a panel with its own Windows program (Excel, the browser...). A program starts on the user's machine, so a dialog asks first. To show a file in the window, use open_in_panel instead.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The file, as file:C:\\folder\\a.xlsx" },
            },
            Required = new JsonArray("address"),
            Handler = args => AskUi("open_with", args) };
        // Requires only address. text and regex are alternatives and neither is required, so the
        // schema accepts a call with neither; case is the only boolean. The 100-result cap is text
        // for the model, and no code here counts results.
        yield return new McpTool { Name = "find_in_open_file",
            Description = "Find text in a file open in a panel, as the user sees it: plain text or a regular expression, case-insensitive unless `case` is true. Returns the lines it is found on, as ranges, up to 100; to point at what you found, mark it afterwards.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The file, file:C:\\f\\a.txt, with or without a range to search inside" },
                ["text"] = new JsonObject { ["type"] = "string", ["description"] = "What to find, as plain text" },
                ["regex"] = new JsonObject { ["type"] = "string", ["description"] = "What to find, as a regular expression (instead of text)" },
                ["case"] = new JsonObject { ["type"] = "boolean", ["description"] = "Match case (default false)" },
            },
            Required = new JsonArray("address"),
            Handler = args => AskUi("find_in_open_file", args) };
        // Requires address and with. An empty with still meets Required, because Required only
        // asks that the name be present. It reuses find_in_open_file's fields and adds note. Its
        // description ties the outcome to the setting that suggest_change follows. Nothing in this
        // file enforces the stated 200-line cap.
        yield return new McpTool { Name = "replace",
            Description = "Find and replace in a file open in a panel: the same search as find_in_open_file, and `with` for the replacement. Every line touched is changed as suggest_change changes one - suggested, for one Enter or Esc, or made at once, as the user has set it; the answer says which, and so do you. With a regex, $1 and the like work in `with`. At most 200 lines in a call - narrow the range for more.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The file, file:C:\\f\\a.txt, with or without a range to work inside" },
                ["text"] = new JsonObject { ["type"] = "string", ["description"] = "What to find, as plain text" },
                ["regex"] = new JsonObject { ["type"] = "string", ["description"] = "What to find, as a regular expression (instead of text)" },
                ["with"] = new JsonObject { ["type"] = "string", ["description"] = "The replacement (may be empty)" },
                ["case"] = new JsonObject { ["type"] = "boolean", ["description"] = "Match case (default false)" },
                ["note"] = new JsonObject { ["type"] = "string", ["description"] = "A few words on why (optional)" },
            },
            Required = new JsonArray("address", "with"),
            Handler = args => AskUi("replace", args) };
        // No Required list, with the same choice as suggest_change: either address, command and
        // value at the top level, or changes, whose items require address and command. The
        // description fixes an order: changes run first to last, each on the file as the one
        // before left it. Several ranges in one address are named against the file as it is now
        // and run from the last to the first.
        yield return new McpTool { Name = "edit_open_file",
            Description = "Run a command of the file open in a panel on the place its address " +
                          "names, as the user's own menu or keys would. The commands are the " +
                          "open file's own: read_open_file lists them on its second line, " +
                          "commands:, with the value each one asks. The change goes into the " +
                          "open file, not the disk: the user's Save writes it, and the Undo " +
                          "beside your answer undoes the whole turn. Refused while suggested " +
                          "changes wait in that file. For several commands give `changes`, a " +
                          "list of {address, command, value}: they run in order, each on the " +
                          "file as the one before left it, and the first refused stops the " +
                          "ones after it. The answer ends with what the file contains now.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject { ["type"] = "string", ["description"] = "The place, as file:C:\\folder\\file.ext|range in the file's own units, or the file alone; several ranges parted by commas, or selected, are named as the file is now and run from the last to the first" },
                ["command"] = new JsonObject { ["type"] = "string", ["description"] = "The command's name, as commands: lists it" },
                ["value"] = new JsonObject { ["type"] = "string", ["description"] = "What the command asks, as commands: says (optional)" },
                ["changes"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["address"] = new JsonObject { ["type"] = "string" },
                            ["command"] = new JsonObject { ["type"] = "string" },
                            ["value"] = new JsonObject { ["type"] = "string" },
                        },
                        ["required"] = new JsonArray("address", "command"),
                    },
                    ["description"] = "Several commands in one call, each an {address, command, value}, run in order; instead of address, command and value.",
                },
            },
            Handler = args => AskUi("edit_open_file", args) };
        // No Required list: per the description, under defaults to the folder of here, and every
        // criterion is optional. The fields from name to before copy filter's. content and regex
        // are alternatives, deep defaults to true, and duplicates switches the result to groups.
        // The limits stated (20 lines a file, 200 in all, 200 addresses, 10 seconds) are only text
        // in this file.
        yield return new McpTool { Name = "find_files",
            Description = "Find files and folders on the disk under a folder, by the same fields as filter - a name mask, " +
                          "a kind, sizes, dates - and by content - plain text, or a regular expression as `regex` - : " +
                          "then each file comes with the lines that contain it, as ranges of its address (|543, " +
                          "or 1:4 in a workbook), up to 20 a file and 200 in all. Searches subfolders unless deep " +
                          "is false, never follows links, leaves cloud-only files unread, stops after 10 seconds " +
                          "and says so. Returns addresses, up to 200, with the total count. With duplicates, " +
                          "returns instead the files that exist more than once, as groups.",
            Properties = new JsonObject
            {
                ["under"] = new JsonObject { ["type"] = "string", ["description"] = "The folder to search from, as path:C:\\folder; the folder of `here` when left out" },
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "A name mask, as *.txt or raport*" },
                ["kind"] = new JsonObject { ["type"] = "string", ["description"] = "files or folders" },
                ["min_size"] = new JsonObject { ["type"] = "string", ["description"] = "Files at least this big, as 10 KB" },
                ["max_size"] = new JsonObject { ["type"] = "string", ["description"] = "Files at most this big, as 1 MB" },
                ["after"] = new JsonObject { ["type"] = "string", ["description"] = "Changed on or after this date, as 2026-09-08" },
                ["before"] = new JsonObject { ["type"] = "string", ["description"] = "Changed on or before this date, as 2026-09-08" },
                ["content"] = new JsonObject { ["type"] = "string", ["description"] = "Text the file must contain (files only, case-insensitive)" },
                ["regex"] = new JsonObject { ["type"] = "string", ["description"] = "What the files must contain, as a regular expression (instead of content); ^ and $ are a line's start and end" },
                ["deep"] = new JsonObject { ["type"] = "boolean", ["description"] = "Search subfolders (default true)" },
                ["duplicates"] = new JsonObject { ["type"] = "boolean", ["description"] = "Only files that exist more than once - same " +
                                "size, then same bytes - as groups, largest first; the other fields narrow the set first" },
            },
            Handler = args => AskUi("find_files", args) };
        // Every field is optional; with left and right both left out, the description says the two
        // panels are compared as they are. deep defaults to false here, the opposite of
        // find_files. content is a boolean here but a search string in find_files, so the same
        // property name means different things in the two tools.
        yield return new McpTool { Name = "compare",
            Description = "Compare what the two panels show. Two folders: what is only in one, what is in " +
                          "both but differs (size or time; the bytes themselves with content), and how many " +
                          "are the same; subfolders are compared as folders unless deep is true; stops after 10 " +
                          "seconds and says so. Two open files: line by line, as the user sees them, unsaved " +
                          "changes included - hunks come back as ranges with their lines; name them in left and " +
                          "right to compare ranges, or leave both out to compare the two panels as they are.",
            Properties = new JsonObject
            {
                ["deep"] = new JsonObject { ["type"] = "boolean", ["description"] = "Folders: compare inside subfolders (default false)" },
                ["content"] = new JsonObject { ["type"] = "boolean", ["description"] = "Folders: compare the bytes of files of equal size (default false)" },
                ["left"] = new JsonObject { ["type"] = "string", ["description"] = "Open files: one side, as file:C:\\f\\a.txt, with or without a range" },
                ["right"] = new JsonObject { ["type"] = "string", ["description"] = "Open files: the other side" },
            },
            Handler = args => AskUi("compare", args) };
        // Requires addresses, described in the same text as compress, copy and move. Among the
        // tools that open a confirming dialog, only this description writes NOTHING in capitals
        // and names both Enter and Esc, with Enter sending the items to the Recycle Bin.
        yield return new McpTool { Name = "delete",
            Description = "Ask to delete files or folders shown in a panel: the same dialog the context menu opens appears, and NOTHING happens until the user answers it with Enter (to the Recycle Bin) or Esc. Say that you asked, not that it is done. Drives and protected folders are refused; one folder at a time.",
            Properties = new JsonObject
            {
                ["addresses"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "The items, as file:C:\\folder\\name or path:C:\\folder\\name, or the rows of a folder's list, path:C:\\folder|2-4,9 or path:C:\\folder|selected" },
            },
            Required = new JsonArray("addresses"),
            Handler = args => AskUi("delete", args) };
        // Requires addresses and to. Its schema matches move's property for property; the two
        // differ only in the AskUi command string and in move's description. That description adds
        // that protected folders and drives are refused. Both say which panels to assume when the
        // request is silent: the items of here, the folder there shows.
        yield return new McpTool { Name = "copy",
            Description = "Ask to copy files or folders shown in a panel into a folder: a dialog opens and nothing happens until the user answers it. Say that you asked. One folder at a time. Unless the sentence says otherwise, the items are those of `here` and the folder is the one `there` shows.",
            Properties = new JsonObject
            {
                ["addresses"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "The items, as file:C:\\folder\\name or path:C:\\folder\\name, or the rows of a folder's list, path:C:\\folder|2-4,9 or path:C:\\folder|selected" },
                ["to"] = new JsonObject { ["type"] = "string", ["description"] = "The destination folder, as path:C:\\folder" },
            },
            Required = new JsonArray("addresses", "to"),
            Handler = args => AskUi("copy", args) };
        // Same schema as copy: addresses and to are both required, and a dialog confirms before
        // anything moves.
        yield return new McpTool { Name = "move",
            Description = "Ask to move files or folders shown in a panel into a folder: a dialog opens and nothing happens until the user answers it. Say that you asked. Protected folders and drives are refused; one folder at a time. Unless the sentence says otherwise, the items are those of `here` and the folder is the one `there` shows.",
            Properties = new JsonObject
            {
                ["addresses"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "The items, as file:C:\\folder\\name or path:C:\\folder\\name, or the rows of a folder's list, path:C:\\folder|2-4,9 or path:C:\\folder|selected" },
                ["to"] = new JsonObject { ["type"] = "string", ["description"] = "The destination folder, as path:C:\\folder" },
            },
            Required = new JsonArray("addresses", "to"),
            Handler = args => AskUi("move", args) };
        // Requires one address, and the range forms it lists are the ones mark accepts. The
        // description says it selects nothing, which sets it apart from select, and it sends plain
        // reading to read_file. Renaming mark, select or read_file therefore means editing this
        // text as well.
        yield return new McpTool { Name = "open_in_panel",
            Description = "Open a folder or a file in the user's window, so they can see it: path:C:\\folder opens the folder as a list in `here`; file:C:\\folder\\a.txt opens the file in View mode. It selects nothing: the user's selection stays as it is. To point at a row or a range, mark it. Not for reading: read_file reads a file without opening it.",
            Properties = new JsonObject
            {
                ["address"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "An address, like path:C:\\folder or file:C:\\folder\\a.txt|33-40 (the range after | may also be 33-40:5-12 or 33:5..40:12)",
                },
            },
            Required = new JsonArray("address"),
            Handler = args => AskUi("open_in_panel", args) };
    }
}
