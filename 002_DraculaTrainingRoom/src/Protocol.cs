using System;
using System.Collections.Generic;
using System.Text;

namespace DraculaTrainingRoom;

/// The request/response channel between the companion and the server.
///   client -> server  requests:
///                     	"§DT1|q|<id>|<command>|<body>"   at most 500 bytes total
///   server -> client  responses, chunked:
///                     	"§DT1|r|<id>|<i>|<n>|<payload>"  reassembled by id+index until complete
public static class Protocol
{
    public const string Prefix = "§DT1|";
    public const int ChunkChars = 380;      // response payload chars per packet
    public const int MaxRequestBytes = 500; // request size limit in UTF-8 bytes

    /// <summary>
    /// Ordinal comparison so the prefix test does not depend on culture rules.
    /// </summary>
    public static bool IsOurs(string? text) => text != null && text.StartsWith(Prefix, StringComparison.Ordinal);

    // ---------- requests (client -> server) ----------

    public static string Request(int id, string command, string body)
    {
        // A null body becomes empty, so the wire always has four fields after the prefix.
        string wire = $"{Prefix}q|{id}|{command}|{body ?? ""}";
        // The limit counts UTF-8 bytes, not chars; the § sign alone takes two bytes.
        if (Encoding.UTF8.GetByteCount(wire) > MaxRequestBytes)
        {
            throw new ArgumentException("request too long: " + command);
        }
        return wire;
    }

    public static bool TryParseRequest(string text, out int id, out string? command, out string? body)
    {
        id = 0;
        command = body = null;
        if (!IsOurs(text))
        {
            return false;
        }

        // Splitting into at most 4 keeps any '|' in the body inside fields[3].
        string[] fields = text[Prefix.Length..].Split('|', 4);
        if (fields.Length < 4 || fields[0] != "q" || !int.TryParse(fields[1], out id))
        {
            return false;
        }
        command = fields[2];
        body = fields[3];
        return true;
    }

    // ---------- responses (server -> client) ----------

    /// Chunk a response into DT1 packets. ok/error travels as a leading "1|"/"0|" flag.
    public static List<string> Reply(int id, bool ok, string body)
    {
        string flagged = (ok ? "1|" : "0|") + body;
        List<string> lines = new();
        // Ceiling division with a floor of one, so an empty body still sends one packet; e.g. 761
        // chars gives 3 chunks of 380, 380 and 1.
        int total = Math.Max(1, (flagged.Length + ChunkChars - 1) / ChunkChars);
        for (int i = 0; i < total; i++)
        {
            int start = i * ChunkChars;
            string slice = flagged.Substring(start, Math.Min(ChunkChars, flagged.Length - start));
            lines.Add($"{Prefix}r|{id}|{i}|{total}|{slice}");
        }
        return lines;
    }

    /// Reassembles chunked responses per id.
    public sealed class Assembler
    {
        readonly Dictionary<int, string[]> parts = new();

        /// Feed any packet; returns true when a full response for some id is assembled.
        public bool Feed(string text, out int id, out bool ok, out string body)
        {
            id = 0;
            ok = false;
            body = null;
            if (!IsOurs(text))
            {
                return false;
            }

            // At most 5 fields, so '|' inside a payload slice stays in f[4].
            string[] f = text[Prefix.Length..].Split('|', 5);
            if (f.Length < 5 || f[0] != "r" ||
                !int.TryParse(f[1], out id) || !int.TryParse(f[2], out int idx) || !int.TryParse(f[3], out int total))
            {
                return false;
            }

            // A new total for an id starts a fresh set of slots, dropping any earlier partial
            // chunks for it.
            if (!parts.TryGetValue(id, out string[] slots) || slots.Length != total)
            {
                parts[id] = slots = new string[total];
            }
            slots[idx] = f[4];

            // The response is complete only when every slot is filled; duplicates just overwrite
            // their slot.
            foreach (string slot in slots)
            {
                if (slot == null)
                {
                    return false;
                }
            }
            parts.Remove(id);
            string full = string.Concat(slots);
            ok = full.StartsWith("1|", StringComparison.Ordinal);
            // Strips the two-char ok flag; a shorter result yields an empty body.
            body = full.Length >= 2 ? full[2..] : "";
            return true;
        }
    }
}
