namespace TelleTo.Core;

// Plugin-internal logging sink. It only records, it never affects game logic.
public interface ILinkLog
{
    /// <summary>
    /// Implementations are called from Tick, so they should return quickly to keep the pump
    /// non-blocking.
    /// </summary>
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

public enum UploaderState
{
    /// <summary>
    /// Idle covers both nothing pending and waiting out MinInterval or a rate budget.
    /// </summary>
    Idle,
    Sending,
    Backoff,
    Halted, // 401/403 — a config fault; retried slowly in case an operator rotates the credentials
}
