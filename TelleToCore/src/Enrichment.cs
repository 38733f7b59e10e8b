using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;

namespace TelleTo.Core;

/// <summary>What the relay knows but the mod doesn't. That is whose socket this is, the player id seen from that socket,
/// its own mod version and the base map it serves.</summary>
public sealed class EnrichContext
{
    public string ServerId;                // forced: one relay, one world
    /// <summary>The relay's own identity for the socket. When set, it overrides whatever the body claimed.</summary>
    public string SocketSteamId;
    /// <summary>Accept what the body claimed when <see cref="SocketSteamId"/> is null.</summary>
    public bool TrustClientSteamId;
    public long? ZdoPlayerId;              // null: not seen from this socket yet
    public string ServerModVersion;        // when set, a message with another modVersion is refused
    public BinaryRef BaseMap;              // attached to map messages of matching size, or null
    public DateTime NowUtc = DateTime.UtcNow;
    public int ClockToleranceSeconds = 60;
}

public sealed class EnrichResult
{
    public bool Ok;
    public string Reason;
    public string Kind, Key, CapturedAt, SteamId, PlayerId;
    public byte[] Bytes;
    public List<string> BlobRefs = new List<string>();
    public List<string> Notes = new List<string>();
}

/// <summary>Re-labels a client message with the identity the server holds. It forces serverId and replaces steamId with
/// the connection's identity. It replaces capturedAt when the client's clock is outside tolerance. It attaches baseMap
/// only when the size matches. Last, it re-validates everything against the wire contract.</summary>
public static class Enricher
{
    public const string PlaceholderSteamId = Caps.SteamId64Min;

    /// <summary>Enrich a kind-tagged JSON message.</summary>
    public static EnrichResult Enrich(JObject msg, EnrichContext ctx)
    {
        var r = new EnrichResult();
        if (msg == null) { r.Reason = "not a JSON object"; return r; }
        string kind = msg["kind"] is JValue kv && kv.Type == JTokenType.String ? (string)msg["kind"] : null;
        r.Kind = kind;
        if (kind != "character" && kind != "map" && kind != "items")
        { r.Reason = "unknown kind"; return r; }

        // Overwritten before any check, so the client's serverId never survives.
        msg["serverId"] = ctx.ServerId ?? "";
        string claimedVersion = (string)(msg["modVersion"] as JValue);
        // An empty ServerModVersion disables the check. When it is set, a missing modVersion fails
        // it.
        if (!string.IsNullOrEmpty(ctx.ServerModVersion) && claimedVersion != ctx.ServerModVersion)
        { r.Reason = "modVersion " + claimedVersion + " != server " + ctx.ServerModVersion; return r; }

        // clock skew: a capturedAt outside tolerance is replaced by the server's
        string cap = (string)(msg["capturedAt"] as JValue);
        // With the default 60 s, a capturedAt 90 s off is replaced and one 45 s off is kept.
        // Missing or unparsable values are replaced too.
        if (!MessageJson.TryParseTimestamp(cap ?? "", out DateTime capTime)
            || Math.Abs((capTime - ctx.NowUtc).TotalSeconds) > ctx.ClockToleranceSeconds)
        { cap = MessageJson.Timestamp(ctx.NowUtc); msg["capturedAt"] = cap; r.Notes.Add("capturedAt replaced by the server clock (client skew)"); }
        r.CapturedAt = cap;

        if (kind == "character")
        {
            if (msg["deaths"] is JArray deaths)
            {
                // This runs against the final capturedAt, so after a replacement, deaths later
                // than the server clock are removed.
                int held = DeathHistory.DropAfter(deaths, cap);   // deaths after capturedAt are held back
                if (held > 0) r.Notes.Add(held + " death(s) after capturedAt held back (client clock ahead)");
            }
        }
        if (kind == "character" || kind == "map")
        {
            if (!(msg["character"] is JObject ch)) { r.Reason = "character missing"; return r; }
            string claimedSteam = (string)(ch["steamId"] as JValue);
            string steam;
            // A socket identity wins even when TrustClientSteamId is on.
            if (ctx.SocketSteamId != null) steam = ctx.SocketSteamId;
            else if (ctx.TrustClientSteamId && !string.IsNullOrEmpty(claimedSteam) && claimedSteam != PlaceholderSteamId)
            { steam = claimedSteam; r.Notes.Add("steamId taken from the client's claim (non-Steam peer, TrustClientSteamId)"); }
            else { r.Reason = "peer identity is not a SteamID64 and TrustClientSteamId is off"; return r; }
            // Only a real, differing claim is noted. An absent or placeholder steamId is replaced
            // silently.
            if (claimedSteam != null && claimedSteam != steam && claimedSteam != PlaceholderSteamId)
                r.Notes.Add("client's steamId claim differed from the socket identity and was replaced");
            ch["steamId"] = steam;
            r.SteamId = steam;

            string player = (string)(ch["playerId"] as JValue);
            if (ctx.ZdoPlayerId is long z)
            {
                // Once the socket's player id is known, a missing playerId claim fails too.
                if (player != z.ToString(CultureInfo.InvariantCulture))
                { r.Reason = "playerId claim " + player + " != the peer's character " + z; return r; }
            }
            // else: no player id seen from this socket yet, so the claim stands
            r.PlayerId = player;

            if (kind == "character") r.Key = "character|" + steam + "|" + player;
            else
            {
                string worldUid = (string)(ch["worldUid"] as JValue);
                r.Key = "map|" + steam + "|" + player + "|" + worldUid;
                // A textureSize that is not a JSON integer reads as -1, and the map then gets a
                // null baseMap.
                int texSize = msg["grid"] is JObject g && g["textureSize"] is JValue t && t.Type == JTokenType.Integer ? (int)t : -1;
                if (ctx.BaseMap != null && ctx.BaseMap.Width == texSize && ctx.BaseMap.Height == texSize)
                { msg["baseMap"] = JObject.FromObject(ctx.BaseMap); r.Notes.Add("baseMap attached"); }
                else msg["baseMap"] = JValue.CreateNull();
            }
        }
        else r.Key = Spool.ItemsKey((string)(msg["gameVersion"] as JValue));

        // Validation runs after every rewrite, so it checks exactly the bytes that get stored.
        var issues = Validator.Validate(msg);
        if (issues.Count > 0) { r.Reason = "contract: " + string.Join("; ", issues.ConvertAll(i => i.ToString()).ToArray()); return r; }

        // Refs are gathered only from a message that passed validation.
        CollectRefs(msg, r.BlobRefs);
        r.Bytes = MessageJson.ToBytes(msg);
        r.Ok = true;
        return r;
    }

    /// <summary>Server-built messages go through the same key/validate/refs pipeline as client uploads.</summary>
    public static EnrichResult Seal(LinkMessage message, string serverId)
    {
        var r = new EnrichResult { Kind = message?.Kind };
        if (message is ContainersMessage containers) r.Key = ContainersBuilder.SpoolKey(containers.WorldUid);
        else if (message is RecipesMessage) r.Key = RecipesBuilder.SpoolKey(message.GameVersion);
        else if (message is PortalsMessage portals) r.Key = PortalsBuilder.SpoolKey(portals.WorldUid);
        else { r.Reason = "not a server-built kind"; return r; }
        // This sets ServerId on the caller's message object itself.
        message.ServerId = serverId ?? "";
        r.CapturedAt = message.CapturedAt;
        JObject token = MessageJson.ToToken(message);
        var issues = Validator.Validate(token);
        if (issues.Count > 0) { r.Reason = "contract: " + string.Join("; ", issues.ConvertAll(i => i.ToString()).ToArray()); return r; }
        CollectRefs(token, r.BlobRefs);
        r.Bytes = MessageJson.ToBytes(token);
        r.Ok = true;
        return r;
    }

    /// <summary>Gather the blob shas a message refers to (baseMap, atlas, item icons).</summary>
    public static void CollectRefs(JObject msg, List<string> into)
    {
        // Only string sha256 values are taken. Duplicates are appended as-is.
        foreach (string field in new[] { "baseMap", "atlas" })
            if (msg[field] is JObject r && r["sha256"] is JValue v && v.Type == JTokenType.String) into.Add((string)v);
        if (msg["items"] is JArray items)
            foreach (JToken tk in items)
                if (tk is JObject it && it["icon"] is JObject ic && (string)(ic["kind"] as JValue) == "file" && ic["blob"] is JObject b
                    && b["sha256"] is JValue v && v.Type == JTokenType.String)
                    into.Add((string)v);
    }
}
