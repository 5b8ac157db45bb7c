using System;
using System.Collections.Generic;
using System.Text;

namespace DraculaTrainingRoom;

// Client↔server chat-RPC framing. Nothing else sees this codec, so it is testable
// without IL2CPP.
public static class Protocol
{
    /// <summary>
    /// Every framed line starts with this. Matching is ordinal, so culture settings never change
    /// the result.
    /// </summary>
    public const string Prefix = "\u00a7DT1|";

    // Characters of payload per chat packet; a request is sent whole and must stay short.
    public const int ChunkChars = 380;
    public const int MaxRequestBytes = 500;

    public static bool IsOurs(string? text) => text is not null && text.StartsWith(Prefix, StringComparison.Ordinal);

    // Client → server request, sent whole. `body` is opaque to the codec.
    public static string Request(int id, string command, string body)
    {
        // The body may contain '|' because parsing splits into at most four parts. The id and
        // command must not contain it.
        var s = $"{Prefix}q|{id}|{command}|{body ?? ""}";
        // The limit is in UTF-8 bytes of the whole framed line, prefix included, not in
        // characters.
        if (Encoding.UTF8.GetByteCount(s) > MaxRequestBytes)
            throw new ArgumentException("request too long: " + command);
        return s;
    }

    public static bool TryParseRequest(string? text, out int id, out string command, out string body)
    {
        id = 0; command = body = null!;
        if (!IsOurs(text)) return false;
        var parts = text!.Substring(Prefix.Length).Split('|', 4);
        if (parts.Length < 4 || parts[0] != "q" || !int.TryParse(parts[1], out id)) return false;
        command = parts[2]; body = parts[3];
        return true;
    }

    // Server → client response, split across chat lines.
    // Each part: §DT1|r|<id>|<index>|<count>|<text>; text = "1|body" or "0|error".
    public static List<string> Reply(int id, bool ok, string? body)
    {
        var whole = (ok ? "1|" : "0|") + body;
        // This is ceiling division. For example, a 798-char body plus "1|" is 800 chars, which
        // gives 3 lines of 380, 380 and 40.
        var n = Math.Max(1, (whole.Length + ChunkChars - 1) / ChunkChars);
        var lines = new List<string>();
        for (var i = 0; i < n; i++)
        {
            var start = i * ChunkChars;
            var len = Math.Min(ChunkChars, whole.Length - start);
            lines.Add($"{Prefix}r|{id}|{i}|{n}|{whole.Substring(start, len)}");
        }
        return lines;
    }

    // Feed chat text; yields true with (id, ok, body) when all parts of a reply arrived.
    public sealed class Assembler
    {
        readonly Dictionary<int, string?[]> parts = new();

        public bool Feed(string? text, out int id, out bool ok, out string? body)
        {
            id = 0; ok = false; body = null;
            if (!IsOurs(text)) return false;
            // Splitting into at most five parts lets the chunk text keep its own pipes.
            var p = text!.Substring(Prefix.Length).Split('|', 5);
            if (p.Length < 5 || p[0] != "r" ||
                !int.TryParse(p[1], out id) || !int.TryParse(p[2], out var i) || !int.TryParse(p[3], out var n))
                return false;
            // The count is capped at the most chunks any string could need, so a malformed line
            // cannot allocate a huge slot array. The index must lie in 0..n-1.
            if (n < 1 || n > int.MaxValue / ChunkChars + 1 || i < 0 || i >= n) return false;

            // If the same id arrives with a different count, the parts collected so far are
            // dropped and collection restarts.
            if (!parts.TryGetValue(id, out var slots) || slots.Length != n) parts[id] = slots = new string?[n];
            // A repeated index overwrites the earlier part.
            slots[i] = p[4];
            foreach (var s in slots) if (s is null) return false;

            // The entry is removed once complete, so the id can be reused.
            parts.Remove(id);
            var whole = string.Concat(slots!);
            ok = whole.StartsWith("1|", StringComparison.Ordinal);
            // For "0|..." the flag is false and the body holds the error text.
            body = whole.Length >= 2 ? whole.Substring(2) : "";
            return true;
        }
    }
}
