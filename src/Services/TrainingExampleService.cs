using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JALLETO.App.Services;

/// <summary>
/// Turns past human-run conversations into a tone reference that can be fed back into
/// message generation as few-shot examples. This is what makes future messages match
/// how this operator actually writes to publishers — their tone, niceties, particular
/// things they ask for (collaborations, disclaimers, guest post slots, etc.).
/// </summary>
public static class TrainingExampleService
{
    // ~1500 tokens (~4 chars/token) — enough for 1–2 conversations.
    private const int MaxCharsBudget = 6000;

    /// <summary>
    /// Matches markers like "=== CONVERSATION 3 ===". Spaces around the words are optional.
    /// </summary>
    private static readonly Regex ConversationSplit =
        new(@"===\s*CONVERSATION\s*\d+\s*===", RegexOptions.Compiled);

    /// <summary>
    /// The capturing group makes Regex.Split keep the role names, which gives the
    /// preamble/role/content layout.
    /// </summary>
    private static readonly Regex MessageSplit =
        new(@"---\s*(YOU|PUBLISHER)\s*---", RegexOptions.Compiled);

    /// <summary>
    /// Reads one or more training-data .txt files, cleans each conversation down to
    /// YOU/PUBLISHER turns, and concatenates them into a single reference block for the
    /// generation prompt. Returns an empty string if nothing usable was found — every
    /// caller treats that as "generate as usual".
    /// </summary>
    public static string BuildTonePrimer(params string[] trainingFilePaths)
    {
        var sb = new StringBuilder();

        foreach (var path in trainingFilePaths)
        {
            // Blank or missing paths and unreadable files are skipped without error.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;

            string content;
            try { content = File.ReadAllText(path); }
            catch { continue; }

            // parts[0] is the file's own header before the first conversation marker.
            var blocks = ConversationSplit.Split(content).Skip(1);

            foreach (var block in blocks)
            {
                var cleaned = CleanConversation(block);
                if (cleaned.Length == 0) continue;

                // Stops at the first block that does not fit. With 5000 chars held and a 1200-char
                // block, it returns, and later smaller blocks are never tried.
                if (sb.Length + cleaned.Length > MaxCharsBudget)
                {
                    // Hit the budget — stop here rather than sending a truncated half-conversation.
                    return sb.ToString().Trim();
                }

                sb.AppendLine(cleaned);
                sb.AppendLine();
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Strips the USER-PROFILE block (that's publisher context, not the operator's tone)
    /// and any quoted earlier-message history from each YOU/PUBLISHER turn, leaving only
    /// plain "SENDER: ..." / "PUBLISHER: ..." turns.
    /// </summary>
    private static string CleanConversation(string convoText)
    {
        // Split the content into [preamble, role, content, role, content, ...].
        var parts = MessageSplit.Split(convoText);
        var sb = new StringBuilder();

        // Walk pairs: parts[i] is the role, parts[i+1] is that turn's content.
        for (int i = 1; i + 1 < parts.Length; i += 2)
        {
            var role = parts[i].Trim();

            // EmailBodyFormatter.ExtractNewContent already does the quoted-history
            // + signature stripping this method needs — reuse it rather than duplicating.
            var turn = EmailBodyFormatter.ExtractNewContent(parts[i + 1]);
            if (turn.Length == 0) continue;

            // The regex only captures YOU or PUBLISHER, so everything else here is PUBLISHER.
            sb.Append(role == "YOU" ? "SENDER: " : "PUBLISHER: ");
            sb.AppendLine(turn);
        }

        return sb.ToString().Trim();
    }
}
