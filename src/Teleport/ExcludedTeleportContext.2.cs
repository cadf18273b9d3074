using System;

namespace QuickTeleport.Teleport;

internal static class ExcludedTeleportContext
{
    private static readonly char[] CommandSeparators = new[] { ' ', '\t', '\r', '\n' };

    private static int _depth;

    public static bool IsActive => _depth > 0;

    public static bool IsGotoCommand(string? command)
    {
        if (command is null || string.IsNullOrWhiteSpace(command))
            return false;

        string trimmed = command.TrimStart();
        int end = trimmed.IndexOfAny(CommandSeparators);
        string name = end < 0 ? trimmed : trimmed.Substring(0, end);

        return string.Equals(name, "goto", StringComparison.OrdinalIgnoreCase);
    }

    public static IDisposable BeginConsoleCommand(string? command)
    {
        if (!IsGotoCommand(command))
            return EmptyScope.Instance;

        _depth++;
        return new Scope();
    }

    public static IDisposable BeginMapDebugTeleport()
    {
        _depth++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _depth--;
        }
    }

    private sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();

        public void Dispose() { }
    }
}
