/*
 * Sends plugin log lines to the BepInEx log source with an "RLVL: " prefix after masking every
 * registered secret string. Nothing is written until Init has supplied the source, and secrets
 * registered later mask only lines logged after that point.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace TelleTo
{
    internal static class Log
    {
        private static ManualLogSource _log;

        public static void Init(ManualLogSource log) => _log = log;

        // Registered secrets, such as the server token, are masked before a line reaches the log.
        private static readonly List<string> Secrets = new List<string>();

        public static void RedactSecret(string secret)
        {
            // Empty strings, strings shorter than eight characters and duplicates are ignored, so
            // short values are never masked.
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 8 && !Secrets.Contains(secret)) Secrets.Add(secret);
        }

        public static string Redact(string s)
        {
            if (s == null) return null;
            for (int i = 0; i < Secrets.Count; i++)
                if (s.Contains(Secrets[i])) s = s.Replace(Secrets[i], "***");
            return s;
        }

        public static void Debug(string msg) { _log?.LogDebug("RLVL: " + Redact(msg)); }
        public static void Info(string msg) { _log?.LogInfo("RLVL: " + Redact(msg)); }
        public static void Warn(string msg) { _log?.LogWarning("RLVL: " + Redact(msg)); }
        public static void Error(string msg) { _log?.LogError("RLVL: " + Redact(msg)); }
        /// <summary>
        /// The exception's text, including its message and stack, passes through the same masking
        /// as the message.
        /// </summary>
        public static void Error(string msg, Exception e) { _log?.LogError("RLVL: " + Redact(msg + ": " + e)); }
    }
}
