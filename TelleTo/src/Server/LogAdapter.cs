using TelleTo.Core;

namespace TelleTo.Server
{
    /// <summary>Forwards the Core link's log to the server logger.</summary>
    internal sealed class LogAdapter : ILinkLog
    {
        /// <summary>
        /// Each level maps one-to-one; nothing is filtered or reworded here.
        /// </summary>
        public void Debug(string message) => Log.Debug(message);
        public void Info(string message) => Log.Info(message);
        public void Warn(string message) => Log.Warn(message);
        public void Error(string message) => Log.Error(message);
    }
}
