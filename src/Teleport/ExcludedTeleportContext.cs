/*
 * Tracks, in static state, whether execution is inside a teleport that should keep the game's
 * normal timing, together with a reason for logging. Each Begin increments a depth counter and
 * returns a scope whose Dispose decrements it, so scopes nest and belong in using blocks; console
 * commands open a real scope only when their first word is goto.
 */
using System;

namespace QuickTeleport.Teleport
{
    internal static class ExcludedTeleportContext
    {
        public const string ConsoleGotoReason = "console goto";
        public const string MapDebugReason = "map debug";
        public const string RoutedRpcReason = "RPC_TeleportTo";
        private static readonly char[] CommandSeparators = { ' ', '\t', '\r', '\n' };

        private static int _depth;
        private static string? _reason;

        public static bool IsActive => _depth > 0;
        public static string? ActiveReason => IsActive ? _reason : null;

        /// <summary>
        /// Example: "  GOTO 10 20" trims to "GOTO 10 20", the first space is at index 4, and "GOTO"
        /// matches case-insensitively; "gotox" does not.
        /// </summary>
        public static bool IsGotoCommand(string? command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            var trimmed = command!.TrimStart();
            var separator = trimmed.IndexOfAny(CommandSeparators);
            var name = separator < 0 ? trimmed : trimmed.Substring(0, separator);
            return string.Equals(name, "goto", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-goto commands get a shared scope whose Dispose does nothing, so callers can always
        /// dispose the result.
        /// </summary>
        public static IDisposable BeginConsoleCommand(string? command) =>
            IsGotoCommand(command) ? Begin(ConsoleGotoReason) : EmptyScope.Instance;

        public static IDisposable BeginMapDebugTeleport() => Begin(MapDebugReason);
        public static IDisposable BeginRoutedTeleport() => Begin(RoutedRpcReason);

        /// <summary>
        /// The previous reason is saved in the scope so disposing an inner scope restores the outer
        /// one's reason.
        /// </summary>
        private static IDisposable Begin(string reason)
        {
            var previousReason = _reason;
            _depth++;
            _reason = reason;
            return new Scope(previousReason);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string? _previousReason;
            private bool _disposed;

            public Scope(string? previousReason)
            {
                _previousReason = previousReason;
            }

            public void Dispose()
            {
                // The guard makes a second Dispose harmless, so the depth cannot be decremented
                // twice.
                if (_disposed)
                    return;

                _disposed = true;
                _depth--;
                // At depth zero the reason is cleared, so ActiveReason reports null once every
                // scope is closed.
                _reason = _depth > 0 ? _previousReason : null;
            }
        }

        private sealed class EmptyScope : IDisposable
        {
            public static readonly EmptyScope Instance = new EmptyScope();

            public void Dispose()
            {
            }
        }
    }
}
