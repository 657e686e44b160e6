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
    // One AI CLI — the Claude Code or Gemini CLI child process — driven by
    // any tool. The event surface carries non-UI types only. Every handler
    // may run off the UI thread, so consumers marshal to the UI thread
    // before touching a control.

    /// <summary>
    /// The session is up (the CLI's init event, carrying its model list),
    /// or the active model just changed (the CLI's config_updated event;
    /// the dictionary then has the single Model key).
    /// </summary>
    event Action<IReadOnlyDictionary<string, string>> Started;

    /// <summary>One increment of the answer.</summary>
    event Action<string> TextDelta;

    /// <summary>The AI reported running a tool; the string summarises it.</summary>
    event Action<string> ToolUse;

    /// <summary>The turn ended. Carries the full reply text (empty if the turn failed or was interrupted).</summary>
    event Action<string> TurnFinished;

    /// <summary>The CLI summarised its context window (Gemini's chat.compressed event).</summary>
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
/// A failed sign-in shows up as an exception and a cancelled one as null, so callers must handle
/// both outcomes. Ctrl-L goes through LoginAsync just like a sign-in raised by NeedsLogin.
/// </summary>
public interface ILogin
{
    // A sign-in, whether fired by the tool or requested by hand (Ctrl-L: to
    // switch accounts). The tool opens the host's log-in box and awaits
    // LoginAsync; whether that runs the CLI interactively or in the
    // browser is the provider's business. A freshly launched tool asks once
    // at Started — it can only tell auth from quota from model refusals by
    // what came back, so there may already be a failure to recover from.

    event Action NeedsLogin;

    // Null if cancelled; throws if the sign-in failed.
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
