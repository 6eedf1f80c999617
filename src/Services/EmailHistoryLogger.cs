using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Logs each thread to its own folder (named by the thread id) under the email-history folder, and
/// keeps <c>email_history.txt</c> there to the threads a publisher replied to: one
/// <c>=== CONVERSATION n ===</c> block per deal thread, its turns under <c>--- YOU ---</c> /
/// <c>--- PUBLISHER ---</c>, which is the format <see cref="TrainingExampleService.BuildTonePrimer"/>
/// reads back as tone examples.
/// </summary>
public class EmailHistoryLogger
{
    public const string FileName = "email_history.txt";

    private static readonly Regex ConversationSplit =
        new(@"^===\s*CONVERSATION\s*\d+\s*===[ \t]*$", RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// Writes the thread as it stands now to its own folder; in the shared file its block (found by
    /// the "Thread:" line) is replaced, or added at the end for a new thread, and the blocks are
    /// renumbered. A blank folder logs nothing, and a file error is swallowed so that logging never
    /// fails a send.
    /// </summary>
    public void LogThreadSnapshot(string? historyFolderPath, DealThread thread)
    {
        if (string.IsNullOrWhiteSpace(historyFolderPath)) return;

        try
        {
            Directory.CreateDirectory(historyFolderPath);
            var path = Path.Combine(historyFolderPath, FileName);
            var blocks = File.Exists(path)
                ? ConversationSplit.Split(File.ReadAllText(path).Replace("\r\n", "\n")).Skip(1)
                    .Select(b => b.Trim()).Where(b => b.Length > 0).ToList()
                : new List<string>();

            var snapshot = BuildBlock(thread);
            var threadFolder = Directory.CreateDirectory(Path.Combine(historyFolderPath, thread.Id)).FullName;
            File.WriteAllText(Path.Combine(threadFolder, FileName), $"=== CONVERSATION 1 ===\n{snapshot}\n\n");
            var index = blocks.FindIndex(b => b.StartsWith($"Thread: {thread.Id}\n", StringComparison.Ordinal));
            if (index >= 0) blocks[index] = snapshot;
            else blocks.Add(snapshot);
            // The tone primer reads this file, so an outreach-only thread stays out of it.
            blocks.RemoveAll(b => !b.Contains("\n--- PUBLISHER ---\n", StringComparison.Ordinal));

            var sb = new StringBuilder();
            for (int i = 0; i < blocks.Count; i++)
            {
                sb.Append($"=== CONVERSATION {i + 1} ===\n").Append(blocks[i]).Append("\n\n");
            }
            File.WriteAllText(path, sb.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // History is a training aid; a locked or unwritable file must not undo a sent email.
        }
    }

    /// <summary>
    /// The USER-PROFILE lines before the first turn are publisher context; the reader skips them.
    /// </summary>
    private static string BuildBlock(DealThread thread)
    {
        var sb = new StringBuilder();
        sb.Append($"Thread: {thread.Id}\n");
        sb.Append($"USER-PROFILE: {thread.Domain} <{thread.PublisherEmail}>, from {thread.AccountEmail}, {thread.StatusLabel}\n");
        sb.Append($"Subject: {thread.Subject}\n");
        foreach (var message in thread.Messages.OrderBy(m => m.Date))
        {
            var role = message.Direction == MessageDirection.Outbound ? "YOU" : "PUBLISHER";
            sb.Append($"\n--- {role} ---\n").Append(message.Body.Replace("\r\n", "\n").Trim()).Append('\n');
        }
        return sb.ToString().Trim();
    }
}
