/*
 * Runs a hidden PowerShell process that reads commands from redirected standard input and reports
 * what it writes through events. Send follows each command with a marker line that prints a
 * per-session tag, the block id, an exit code and the current folder. The stdout reader turns
 * those lines into Finished, or into Blocked for the startup policy check, and passes all other
 * lines to Wrote. Start must run before Send or Goto. Stop and Dispose set _ended so that an
 * intended exit is not reported as Failed.
 */
using System.Diagnostics;

namespace lorneNix;

public sealed class ShellSession : IDisposable
{
    readonly ProcessStartInfo _psi;
    readonly string _start;
    Process? _proc;
    int _blocks;
    volatile bool _ended;
    readonly string _seed;

    public ShellSession(string folder, string tools, bool seven, bool profile)
    {
        _start = folder;
        // A random tag in Mark makes it unlikely that ordinary output starts with the marker
        // prefix.
        _seed = Guid.NewGuid().ToString("N")[..12];
        _psi = new ProcessStartInfo
        {
            FileName = (seven ? Seven() : null)
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new System.Text.UTF8Encoding(false),
            StandardErrorEncoding = new System.Text.UTF8Encoding(false),
        };
        // "-Command -" makes PowerShell read its commands from standard input; a null entry drops
        // -NoProfile when the profile is wanted.
        foreach (var a in new[] { "-NoLogo", profile ? null : "-NoProfile", "-NonInteractive", "-Command", "-" })
            if (a != null) _psi.ArgumentList.Add(a);
        // The tools folder travels in the environment, never between the script's quotes.
        _psi.Environment["CE_TOOLS"] = tools;
    }

    //pwsh 7 under Program Files or on PATH
    public static bool HasSeven() => Seven() != null;
    /// <summary>
    /// Version folders are tried in descending string order, so "7" comes before "6". PATH entries
    /// are checked next, and entries that make Path.Combine or File.Exists throw are ignored.
    /// </summary>
    static string? Seven()
    {
        var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        foreach (var root in roots)
        {
            var dir = Path.Combine(root, "PowerShell");
            if (!Directory.Exists(dir)) continue;
            foreach (var version in Directory.EnumerateDirectories(dir).OrderDescending())
            {
                var file = Path.Combine(version, "pwsh.exe");
                if (File.Exists(file)) return file;
            }
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try { var file = Path.Combine(dir.Trim(), "pwsh.exe"); if (File.Exists(file)) return file; } catch (Exception) { }
        }
        return null;
    }

    public event Action<string, bool>? Wrote;             //text, error stream
    public event Action<int, int, string>? Finished;      //block, exit code, folder
    public event Action<string>? Failed;
    public event Action<string>? Blocked;

    public bool IsRunning => _proc is { HasExited: false };
    public string Folder { get; private set; } = null!;

    public void Start()
    {
        Folder = _start;
        // Both pipes are drained on separate tasks so neither can fill up and stall the process.
        _proc = Process.Start(_psi) ?? throw new InvalidOperationException("Cannot start powershell.exe");
        _ = Task.Run(() => ReadAsync(_proc.StandardOutput, false));
        _ = Task.Run(() => ReadAsync(_proc.StandardError, true));
        Write("[Console]::OutputEncoding = New-Object Text.UTF8Encoding $false; $OutputEncoding = New-Object Text.UTF8Encoding $false");
        Write("try { $Host.UI.RawUI.BufferSize = New-Object Management.Automation.Host.Size(500, 50) } catch { }");
        // The tools folder, from the environment.
        Write("$tools = $env:CE_TOOLS");
        // Prints Mark plus "policy" and the policy name, which ReadAsync raises as Blocked.
        Write($"if ((Get-ExecutionPolicy) -in 'Restricted', 'AllSigned') {{ Write-Output ('{Mark} policy ' + (Get-ExecutionPolicy)) }}");
        Goto(_start);
    }

    public int Send(string command)
    {
        if (_proc is not { HasExited: false })
        {
            Failed?.Invoke("The shell is no longer running.");
            return 0;
        }
        // Ids start at 1, so the 0 returned above never names a block.
        var id = ++_blocks;
        // An earlier block's native exit code is cleared, and a blank line ends a statement of
        // several lines, so the marker line below always runs apart from it.
        Write("$LASTEXITCODE = $null");
        Write(command);
        Write("");
        // A failed statement with no native code reports 1, and a missing code reports 0. For
        // example, block 3 failing in C:\work prints Mark followed by "3 1 C:\work>>".
        Write("$__ok=$?; $__c=$LASTEXITCODE; if (-not $__ok -and -not $__c) { $__c = 1 }; if ($null -eq $__c) { $__c = 0 }; " +
              $"Write-Output (\"{Mark} \" + {id} + \" \" + $__c + \" \" + (Get-Location).Path + \">>\")");
        return id;
    }

    public void Goto(string folder)
    {
        if (_proc is not { HasExited: false }) return;
        // Doubling single quotes keeps apostrophes in folder names literal. Folder changes before
        // the shell has run the line.
        Write("Set-Location -LiteralPath '" + folder.Replace("'", "''") + "'");
        Folder = folder;
    }

    public void Stop()
    {
        if (_proc is not { HasExited: false }) return;
        // Set before the kill so the stdout reader does not report this exit as Failed.
        _ended = true;
        try { _proc.Kill(true); }
        catch (Exception) { }
    }

    string Mark => "<<ce-" + _seed;
    void Write(string line)
    {
        // Each line is flushed at once so the shell sees it without waiting for a buffer to fill.
        _proc!.StandardInput.WriteLine(line);
        _proc.StandardInput.Flush();
    }

    async Task ReadAsync(StreamReader pipe, bool error)
    {
        while (await pipe.ReadLineAsync() is { } line)
        {
            if (!error && line.StartsWith(Mark, StringComparison.Ordinal))
            {
                // "Mark 3 1 C:\work>>" yields "3 1 C:\work". Splitting into at most three parts
                // keeps a folder path with spaces whole.
                var fields = line[Mark.Length..].TrimEnd('>').Trim();
                if (fields.StartsWith("policy ", StringComparison.Ordinal)) Blocked?.Invoke(fields[7..]);
                else
                {
                    var words = fields.Split(' ', 3);
                    if (words.Length == 3 && int.TryParse(words[0], out var id) && int.TryParse(words[1], out var code))
                    {
                        Folder = words[2];
                        Finished?.Invoke(id, code, words[2]);
                    }
                }
            }
            else Wrote?.Invoke(line, error);
        }
        // Only the stdout reader waits for the exit, so the end of the process is reported once.
        if (error) return;
        var proc = _proc;
        if (proc == null) return;
        proc.WaitForExit();
        if (!_ended)
            Failed?.Invoke(proc.ExitCode == 0 ? "The shell ended; the next command starts a new one."
                                              : $"powershell stopped with code {proc.ExitCode}.");
    }

    public void Dispose()
    {
        _ended = true;
        try
        {
            if (_proc is { HasExited: false })
            {
                _proc.StandardInput.Close();
                // Closing input lets PowerShell finish and exit; after 2000 ms the process tree is
                // killed.
                if (!_proc.WaitForExit(2000)) _proc.Kill(true);
            }
        }
        catch (Exception) { }
        _proc?.Dispose();
    }
}
