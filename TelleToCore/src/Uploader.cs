using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using TelleTo.Contract;

namespace TelleTo.Core;

// Single-flight upload state machine:
//
//   Tick() → [nothing in flight?] → pick what to send (spooled BLOB if any, else a spooled MESSAGE)
//          → SEND(async, never block) → wait
//   result → 2xx: mark uploaded
//            409       → treated as done (the server already has it)
//            401       → HALT  (bad/rotated token — retrying only hides the problem)
//            403       → HALT  (ServerId mismatch)
//            400/404/413-blob/415/422 → DROP this one + log (a real bug / contract drift)
//            429       → back off to the server's Retry-After (1..600 s, 60 s if absent)
//            413-quota → back off a long time; the server's quota frees up eventually
//            5xx/net   → exponential backoff, retry the same item
//
// I/O-free: the host supplies `nowUtc` and a `CalreVikClient`; this class only decides. It will
// not start a new request while `now - lastRequest < MinInterval`.
public sealed class Uploader
{
    private readonly Spool _spool;
    private readonly CalreVikClient _client;
    private readonly UploaderSettings _s;
    private readonly ILinkLog _log;

    /// <summary>
    /// At most one request is ever in flight; Tick harvests it before anything new can start.
    /// </summary>
    private Task<UploadResult>? _inflight;
    private PendingMessage? _inflightMessage;
    private string? _inflightBlob;
    private DateTime _inflightStarted;

    /// <summary>
    /// Holds send times, not acceptances, so a 429 still uses up budget until it ages out of the
    /// window.
    /// </summary>
    private readonly List<DateTime> _msgWindow = new List<DateTime>(); // client-send times, last 60 s (sent, not accepted: a 429 still spent the call)
    private readonly List<DateTime> _blobWindow = new List<DateTime>();
    private DateTime _lastRequest = DateTime.MinValue;
    private int _failures;
    private DateTime _resumeAt = DateTime.MinValue; // backoff / halt arms this

    public Uploader(Spool spool, CalreVikClient client, UploaderSettings settings, ILinkLog log)
    {
        _spool = spool;
        _client = client;
        _s = settings;
        _log = log;
    }

    public UploaderState State { get; private set; } = UploaderState.Idle;

    // Non-null while Halted: the operator-facing explanation.
    public string? HaltReason { get; private set; }

    public int Uploaded { get; private set; }
    public int Failed { get; private set; }
    public DateTime ResumeAt => _resumeAt;

    // Clears a halt or a backoff early (manual "retry now").
    public void Resume()
    {
        if (State == UploaderState.Halted || State == UploaderState.Backoff)
        {
            State = UploaderState.Idle;
            _resumeAt = DateTime.MinValue;
        }
    }

    // One pump iteration: harvest a finished in-flight request, then maybe start the next one.
    // Never blocks; a slow CalreVik simply holds the single flight longer.
    public void Tick(DateTime nowUtc)
    {
        if (_inflight != null)
        {
            // Tick never awaits; an unfinished request just ends this tick, keeping the host loop
            // unblocked.
            if (!_inflight.IsCompleted)
                return; // still waiting
            var task = _inflight;
            _inflight = null;
            // A faulted or cancelled task becomes status 0, which OnResult sends down the
            // exponential-backoff branch like a network error.
            var result = task.IsFaulted || task.IsCanceled
                ? new UploadResult { StatusCode = 0, Code = "fault", Message = task.Exception?.GetBaseException().Message }
                : task.Result;
            OnResult(result, nowUtc);
            // Harvest and the next send never share a tick, so a new request waits until after
            // OnResult has set any backoff.
            return;
        }

        if (State == UploaderState.Backoff || State == UploaderState.Halted)
        {
            // Halted also waits on _resumeAt, so a halt is retried after HaltRetry rather than
            // never.
            if (nowUtc < _resumeAt)
                return;
        }
        if (State == UploaderState.Halted)
            _log.Info("retrying after halt: " + HaltReason);
        // Once the wait has passed, any backoff or halt ends here, even if nothing gets sent this
        // tick.
        State = UploaderState.Idle;

        // Client-side spacing: never two requests closer than MinInterval.
        if (nowUtc - _lastRequest < _s.MinInterval)
            return;

        // Entries older than 60 s are pruned first so the budget checks below count only the last
        // minute.
        Prune(_msgWindow, nowUtc);
        Prune(_blobWindow, nowUtc);

        // Blobs first, within their own per-minute budget.
        if (_blobWindow.Count < _s.MaxBlobsPerMinute)
        {
            foreach (var sha in _spool.PendingBlobs())
            {
                var blob = _spool.Blob(sha);
                if (blob.ByteLength > _s.MaxBlobBytes)
                {
                    _log.Warn($"blob {Short(sha)} is {blob.ByteLength} bytes > Upload.MaxBlobBytes {_s.MaxBlobBytes}; dropped");
                    _spool.DropBlob(sha);
                    continue; // try the next one; the cap can't be satisfied by retrying this file
                }
                var task = _client.PutBlobAsync(sha, _spool.ReadBlob(sha));
                Start(nowUtc, null, sha, task);
                _blobWindow.Add(nowUtc);
                return;
            }
        }

        foreach (var m in _spool.Pending())
        {
            // This check sits inside the loop so an unreadable item, dropped with continue, does
            // not use up budget.
            if (_msgWindow.Count >= _s.MaxMessagesPerMinute)
                return; // budget spent for this window
            byte[] body;
            // An unreadable spooled file would fail on every tick, so it is dropped instead of
            // retried.
            try { body = _spool.Read(m); }
            catch (Exception ex)
            {
                _log.Error($"cannot read spooled {m.Key}: {ex.Message}; dropped");
                _spool.Drop(m);
                continue;
            }
            var task = _client.PostMessageAsync(m.Kind, body);
            Start(nowUtc, m, null, task);
            _msgWindow.Add(nowUtc);
            return;
        }
    }

    private void Start(DateTime now, PendingMessage? m, string? sha, Task<UploadResult> task)
    {
        _inflight = task;
        _inflightMessage = m;
        _inflightBlob = sha;
        _inflightStarted = now;
        // Every started request updates _lastRequest, which enforces MinInterval between any two
        // sends, blob or message.
        _lastRequest = now;
        State = UploaderState.Sending;
        _log.Debug(m != null
            ? $"POST {m.Kind} {m.Key} capturedAt={m.CapturedAt}"
            : $"PUT blob {Short(sha)}");
    }

    private void OnResult(UploadResult r, DateTime now)
    {
        string what = _inflightMessage != null
            ? $"{_inflightMessage.Kind} {_inflightMessage.Key}"
            : $"blob {Short(_inflightBlob)}";
        long ms = (long)(now - _inflightStarted).TotalMilliseconds;
        var m = _inflightMessage;
        var sha = _inflightBlob;
        // In-flight fields are cleared before any branch runs, so the next Start always begins
        // from a clean state.
        _inflightMessage = null;
        _inflightBlob = null;

        if (r.Success)
        {
            // Any success resets the exponential sequence, so the next failure again waits only
            // BackoffBase.
            _failures = 0;
            Uploaded++;
            State = UploaderState.Idle;
            if (m != null) _spool.MarkUploaded(m);
            else _spool.MarkBlobUploaded(sha!);
            _log.Info($"{(m != null ? "POST" : "PUT")} {what} → {r} in {ms} ms");
            return;
        }

        // Failed counts every non-2xx result, including 409, even though a 409 is treated as done.
        Failed++;
        switch (r.StatusCode)
        {
            case 401:
                Halt(now, "401 " + r.Code + ": the per-server token was rejected (rotated?). " +
                          "Paste the current token from the CalreVik admin dialog into CalreVik.ServerToken.");
                break;
            case 403:
                Halt(now, "403 " + r.Code + ": CalreVik.ServerId does not match the token's server. " +
                          "Copy the id shown next to the token in the admin dialog.");
                break;
            case 429:
                // Retry-After is clamped to 1..600 s, and a missing or zero value becomes 60 s;
                // for example 900 becomes 600.
                Backoff(now, TimeSpan.FromSeconds(Math.Max(1, Math.Min(600, r.RetryAfterSeconds > 0 ? r.RetryAfterSeconds : 60))),
                    $"429 rate limited on {what}");
                break;
            // This guarded case must come before the plain 413 below, or a full quota would drop
            // the item.
            case 413 when r.Code == "quota_exceeded":
                // Server-wide storage quota full: it clears only once an admin raises the quota
                // or prunes, so wait the long quota retry instead of the normal backoff.
                State = UploaderState.Backoff;
                _resumeAt = now + _s.QuotaRetry;
                _log.Warn($"{what} → {r}: this server's storage quota on CalreVik is full; " +
                          $"retrying in {_s.QuotaRetry.TotalMinutes:0} min " +
                          "(an admin must raise the quota or prune)");
                break;
            // A plain 413 (the item itself is too large) can never succeed, so it is dropped
            // rather than retried.
            case 400: case 404: case 413: case 415: case 422:
                State = UploaderState.Idle;
                _log.Error($"{what} → {r}: dropped (a mod bug, a contract drift or a route mismatch — check " +
                           "contract-drift and the CalreVik.*Path settings)");
                if (m != null) _spool.Drop(m);
                else _spool.DropBlob(sha!);
                break;
            case 409:
                // The server already holds this update: treated as done, but not counted as Uploaded.
                State = UploaderState.Idle;
                _log.Info($"{what} → {r}: treated as done");
                if (m != null) _spool.MarkUploaded(m);
                else _spool.MarkBlobUploaded(sha!);
                break;
            default:
                // 0 = fault/timeout/connection error; 500..599 are the same decay shape.
                _failures++;
                double sec = Math.Min(_s.BackoffMax.TotalSeconds,
                    _s.BackoffBase.TotalSeconds * Math.Pow(2, Math.Min(10, _failures - 1)));
                Backoff(now, TimeSpan.FromSeconds(sec), $"{what} → {r} (failure #{_failures})");
                break;
        }
    }

    private void Backoff(DateTime now, TimeSpan delay, string why)
    {
        State = UploaderState.Backoff;
        _resumeAt = now + delay;
        _log.Warn($"{why}; backing off {delay.TotalSeconds:0} s");
    }

    private void Halt(DateTime now, string reason)
    {
        State = UploaderState.Halted;
        HaltReason = reason;
        // HaltReason stays set after the retry, so it shows the last halt even once the state is
        // Idle.
        _resumeAt = now + _s.HaltRetry; // keep retrying slowly: an operator might rotate the token/ServerId
        _log.Error($"uploads HALTED: {reason} Retrying in {_s.HaltRetry.TotalMinutes:0} min.");
    }

    private static void Prune(List<DateTime> window, DateTime now)
        => window.RemoveAll(t => (now - t).TotalSeconds > 60);

    private static string Short(string? sha)
        => string.IsNullOrEmpty(sha) ? "?" : (sha!.Length > 12 ? sha.Substring(0, 12) + "…" : sha);
}
