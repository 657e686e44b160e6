using System;
using System.Collections.Generic;

namespace lorneNix;

/// <summary>
/// Implementations are disposed to stop the child process, and that stop does not raise Exited.
/// Handlers can fire on any thread, so a subscriber that touches a control must marshal to the UI
/// thread first.
/// </summary>
public interface IAI : IDisposable
{
    // One AI CLI — the Claude Code or Codex CLI child process — driven by
    // any tool. The event surface carries non-UI types only. Every handler
    // may run off the UI thread, so consumers marshal to the UI thread
    // before touching a control.

    /// <summary>
    /// The session is up: each MCP server the CLI was given, with its status
    /// (claude's init event, Codex's mcpServer/startupStatus/updated).
    /// </summary>
    event Action<IReadOnlyDictionary<string, string>> Started;

    /// <summary>One increment of the answer.</summary>
    event Action<string> TextDelta;

    /// <summary>The AI reported running a tool; the string summarises it.</summary>
    event Action<string> ToolUse;

    /// <summary>The turn ended. Carries null when it went well, else why it did not.</summary>
    event Action<string> TurnFinished;

    /// <summary>The CLI summarised its context window (claude's compact_boundary, Codex's thread/compacted).</summary>
    event Action Compacted;

    /// <summary>The CLI process exited. The normal stop is Dispose; this is the unsolicited case.</summary>
    event Action<string> Exited;

    /// <summary>
    /// IsRunning can turn false without a Dispose call, when the process exits and Exited fires.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Spawn the child and start pumping its output.</summary>
    void Start();

    /// <summary>
    /// Queue one prompt. Each Send runs one turn whose text is raised in
    /// TextDelta; when the turn ends, TurnFinished fires. Only one turn
    /// is active at a time — call after TurnFinished.
    /// </summary>
    void Send(string text);

    /// <summary>
    /// Stop the turn in flight and resume on the existing context. Closing
    /// stdin is not this — both AIs keep the process alive and end up
    /// printing nothing until the terminal is closed.
    /// </summary>
    void Interrupt();
}

/// <summary>
/// A sign-in answers null when done and the error text when it failed; a newer sign-in or the
/// session's end cancels it (OperationCanceledException). The page's Log in goes through
/// LoginAsync just like a sign-in raised by NeedsLogin.
/// </summary>
public interface ILogin
{
    // A sign-in, whether fired by the tool or requested by hand (the page's Log in,
    // to switch accounts). The tool opens the host's log-in box and awaits
    // LoginAsync; whether that runs the CLI interactively or in the
    // browser is the provider's business. A freshly launched tool asks once
    // at Started — it can only tell auth from quota from model refusals by
    // what came back, so there may already be a failure to recover from.

    event Action NeedsLogin;

    // Null once signed in; the error text if the sign-in failed.
    System.Threading.Tasks.Task<string> LoginAsync();
}

internal static class StartedFacts
{
    /// <summary>The facts of IAI.Started for the page: each name with its status, e.g. {"explorer":"connected"}.</summary>
    public static System.Text.Json.Nodes.JsonObject ToJsonValue(this IReadOnlyDictionary<string, string> facts)
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        foreach (var pair in facts) o[pair.Key] = pair.Value;
        return o;
    }
}
