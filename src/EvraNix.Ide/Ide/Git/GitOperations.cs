/*
 * Runs git as a child process in a given folder and parses its output into commit lists,
 * working-tree changes and refs. RunAsync is the single path to git; the other methods call it and
 * turn a failed run into a result with Success false rather than throwing. RunAsync catches only a
 * missing git executable or folder, and lets other exceptions propagate.
 */
using System.Diagnostics;

namespace EvraNix.Ide.Git;

public interface IGitOperations
{
    Task<GitResult> RunAsync(string localPath, params string[] args);
    Task<GitCommitsResult> ListCommitsAsync(string localPath, int maxCount);
    Task<GitChangesResult> GetChangesAsync(string localPath);
    Task<GitRefsResult> ListRefsAsync(string localPath);
}

/// <summary>Git through its command line; failures come back as results carrying git's message.</summary>
public sealed class GitOperations : IGitOperations
{
    public async Task<GitResult> RunAsync(string localPath, params string[] args)
    {
        var start = new ProcessStartInfo("git")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // -C makes git act on localPath without changing this process's directory. ArgumentList
        // passes each argument as a separate argument, so spaces in paths or messages need no
        // quoting.
        start.ArgumentList.Add("-C");
        start.ArgumentList.Add(localPath);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        // Stops git from prompting for credentials on a terminal, so a push that needs a login
        // fails instead of waiting.
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        try
        {
            using var process = Process.Start(start)!;
            // Both pipes are read at the same time, before waiting for exit. Waiting first can
            // hang once git fills a pipe buffer.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? new GitResult(true, null, await output)
                : new GitResult(false, FirstNonEmpty(await error, await output, $"git exited with {process.ExitCode}"), await output);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or DirectoryNotFoundException)
        {
            return new GitResult(false, ex.Message);
        }
    }

    public async Task<GitCommitsResult> ListCommitsAsync(string localPath, int maxCount)
    {
        // Fields are split by the 0x1F unit separator and each commit ends with 0x1E, so subjects
        // containing spaces stay one field.
        var result = await RunAsync(localPath, "log", "-n", maxCount.ToString(), "--format=%H%x1f%an%x1f%aI%x1f%s%x1e");
        // In a repository without commits, git log fails; that case is reported as success with an
        // empty list.
        if (!result.Success)
            return result.ErrorMessage!.Contains("does not have any commits")
                ? new GitCommitsResult(true, null, [])
                : new GitCommitsResult(false, result.ErrorMessage, []);
        // GitCommitEntry takes hash, subject, author, date, so the fields are used out of order:
        // f[3] is the subject.
        var commits = result.Output.Split('\x1e', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('\x1f'))
            .Select(f => new GitCommitEntry(f[0], f[3], f[1], DateTimeOffset.Parse(f[2])))
            .ToList();
        return new GitCommitsResult(true, null, commits);
    }

    public async Task<GitChangesResult> GetChangesAsync(string localPath)
    {
        // -z separates entries with NUL and leaves paths unquoted. --no-optional-locks keeps
        // status from taking optional locks.
        var result = await RunAsync(localPath, "--no-optional-locks", "status", "--porcelain=v1", "-z", "--untracked-files=all");
        if (!result.Success)
            return new GitChangesResult(false, result.ErrorMessage, [], []);
        var (staged, unstaged) = ParsePorcelain(result.Output);
        return new GitChangesResult(true, null, staged, unstaged);
    }

    public async Task<GitRefsResult> ListRefsAsync(string localPath)
    {
        var result = await RunAsync(localPath, "for-each-ref", "--format=%(refname)", "refs/heads", "refs/tags");
        if (!result.Success)
            return new GitRefsResult(false, result.ErrorMessage, [], []);
        var refs = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new GitRefsResult(true, null,
            refs.Where(r => r.StartsWith("refs/heads/")).Select(r => r["refs/heads/".Length..]).ToList(),
            refs.Where(r => r.StartsWith("refs/tags/")).Select(r => r["refs/tags/".Length..]).ToList());
    }

    /// <summary>Splits `git status --porcelain=v1 -z` into staged and unstaged changes.</summary>
    public static (List<GitChangeEntry> Staged, List<GitChangeEntry> Unstaged) ParsePorcelain(string output)
    {
        List<GitChangeEntry> staged = [], unstaged = [];
        var entries = output.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < entries.Length; i++)
        {
            // Each entry is "XY path": X is the index status, Y the worktree status, and the path
            // starts at index 3. For " M a.txt", X is a space and Y is M, so a.txt is only
            // unstaged.
            var (x, y, path) = (entries[i][0], entries[i][1], entries[i][3..]);
            if (x is 'R' or 'C')
                i++; // the entry after a rename or copy is its original path
            if (x == '!')
                continue;
            // Untracked and conflicted entries go only to the unstaged list. Any U, and also AA or
            // DD, count as conflicts.
            if (x == '?')
                unstaged.Add(new(path, GitFileStatus.Untracked));
            else if (x == 'U' || y == 'U' || (x == y && x is 'A' or 'D'))
                unstaged.Add(new(path, GitFileStatus.Conflicted));
            else
            {
                // Otherwise a file can land in both lists: "MM" yields a staged and an unstaged
                // Modified entry.
                if (x != ' ')
                    staged.Add(new(path, ToStatus(x)));
                if (y != ' ')
                    unstaged.Add(new(path, ToStatus(y)));
            }
        }
        return (staged, unstaged);
    }

    private static GitFileStatus ToStatus(char c) => c switch
    {
        'A' or 'C' => GitFileStatus.Added,
        'D' => GitFileStatus.Deleted,
        'R' => GitFileStatus.Renamed,
        _ => GitFileStatus.Modified
    };

    private static string FirstNonEmpty(params string[] texts) => texts.Select(t => t.Trim()).First(t => t.Length > 0);
}
