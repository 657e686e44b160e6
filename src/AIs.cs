using System;
using System.Collections.Generic;
using System.Linq;

namespace lorneNix;

// What a session on an ai is started with: the folder it works in, the MCP
// server it is given, and the tool names a session allows.
public sealed record AIStart
(
    string WorkFolder,
    string ServerName,
    string McpEndpoint,
    string McpToken,
    string McpConfigPath,
    IReadOnlyList<string> ToolNames,
    string Prompt
);

// One ai: its name, its `--version` line, and how to start it.
public sealed record AIRow(string Id, Func<string> Version, Func<AIStart, IAI> Create);

// One ai on the user's machine, by name: claude or codex; an unknown name
// falls back to the first.
public static class AIs
{
    /// <summary>
    /// All[0] is claude, so an empty or unknown id starts claude.
    /// </summary>
    public static AIRow Of(string id) => All.FirstOrDefault(e => e.Id == id) ?? All[0];

    public static readonly AIRow[] All =
    [
        new("claude", ClaudeSession.Version, ClaudeSession.Create),
        new("codex",  CodexSession .Version, CodexSession .Create),
    ];
}

// Comparing one version's lines to the next one's.
internal static class Changes
{
    // A line diff by longest common subsequence, with a fast path for a shared
    // prefix and suffix; a middle too large for the table is one change group.
    public static List<(List<int>, List<int>)> Diff(List<string> a, List<string> b)
    {
        var diffs = new List<(List<int>, List<int>)>();
        int n = 0;
        int endA = a.Count, endB = b.Count;
        while (n < endA && n < endB && a[n] == b[n]) { n++; }
        // The suffix scan stops at n so it never reuses a line the prefix already matched, even
        // when one list is the other plus a line.
        while (endA > n && endB > n && a[endA - 1] == b[endB - 1]) { endA--; endB--; }

        if (n > 0) { diffs.Add((Enumerable.Range(0, n).ToList(), Enumerable.Range(0, n).ToList())); }

        int midA = endA - n, midB = endB - n;                    // the middle (midA × midB)
        var rem = new List<int>();
        var add = new List<int>();
        // Above 4,000,000 cells the int table would take about 16 MB, so a larger middle is given
        // up as one remove-all, add-all group instead.
        if ((long)midA * midB <= 4_000_000)
        {
        var lcs = new int[midA + 1, midB + 1];
        for (int i = midA - 1; i >= 0; i--)
            for (int j = midB - 1; j >= 0; j--)
                lcs[i, j] = a[n + i] == b[n + j] ? lcs[i + 1, j + 1] + 1
                                                 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        int x = 0, y = 0;
        while (x < midA || y < midB)
        {
            if (x < midA && y < midB && a[n + x] == b[n + y])
            {
                if (rem.Count > 0 || add.Count > 0) { diffs.Add((rem, add)); rem = []; add = []; }
                diffs.Add(([n + x], [n + y])); x++; y++;                     // equal — its own group
                continue;
            }
            // Ties go to adding first, so within a group the new lines come before the removed
            // ones in the walk; the later pair check in Kept only needs equal counts.
            if (y < midB && (x == midA || lcs[x, y + 1] >= lcs[x + 1, y])) add.Add(n + y++);
            else rem.Add(n + x++);
        }
        }
        else { rem.AddRange(Enumerable.Range(n, midA)); add.AddRange(Enumerable.Range(n, midB)); }
        if (rem.Count > 0 || add.Count > 0) { diffs.Add((rem, add)); }

        // After the suffix scan the suffix lengths in a and b are equal, so this group pairs the
        // same count of lines, index for index.
        if (endA < a.Count) { diffs.Add((Enumerable.Range(endA, a.Count - endA).ToList(), Enumerable.Range(endB, b.Count - endB).ToList())); }
        return diffs;
    }
    // Carries the values of `looks`, one per line of `was`, over to the lines
    // of `now`: a line left unchanged keeps its value, any other line takes the
    // value of the nearest kept line above it, or before the first one the
    // first kept value, else the first of `looks`, else `before`.
    public static T?[] Kept<T>(List<string> was, IReadOnlyList<T?> looks, List<string> now,
                               T? before = null) where T : class
    {
        var came = new int[now.Count];
        Array.Fill(came, -1);
        foreach (var (rem, add) in Diff(was, now))
        {
            // Only groups of equal size are paired, and inside them only lines whose text is the
            // same; LCS matches arrive as single-line groups and always pass.
            if (rem.Count == add.Count)
            {
                for (int i = 0; i < rem.Count; i++)
                {
                    if (was[rem[i]] == now[add[i]]) { came[add[i]] = rem[i]; }
                }
            }
        }
        int first = Array.FindIndex(came, c => c >= 0);
        // This value fills every line before the first kept one; with "a","b" becoming "x","b",
        // line 0 takes looks[1].
        var keep = first >= 0 ? looks[came[first]] : looks.Count > 0 ? looks[0] : before;
        var copy = new T?[now.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            keep = came[i] >= 0 ? looks[came[i]] : keep;
            copy[i] = keep;
        }
        return copy;
    }
}
