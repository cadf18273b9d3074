using System;
using System.Text.Json;

namespace Odinplus.Shared.ConfigurationUi
{
    /// <summary>
    /// Carries requests from a configuration UI in the same process to a module's handler. The caller
    /// and whether it is authorized are taken from the request itself.
    /// </summary>
    public sealed class NativeConfigTransport : IDisposable
    {
        private readonly string _id;
        private readonly Func<string, string, bool, string> _handler;
        private readonly Action _newSession;
        private ZNet _session;
        private bool _disposed;

        public NativeConfigTransport(string id, Func<string, string, bool, string> handler, Action newSession)
        {
            _id = id;
            _handler = handler;
            _newSession = newSession;
            _session = ZNet.instance;
        }

        public string Exchange(string request)
        {
            if (_disposed)
                return ModuleConfigurationService.Error(_id + " no longer answers configuration requests.", DateTime.UtcNow);

            string caller;
            bool authorized;
            try
            {
                using var document = JsonDocument.Parse(request);
                var root = document.RootElement;
                caller = root.TryGetProperty("caller", out var callerElement) ? callerElement.GetString() ?? string.Empty : string.Empty;
                authorized = root.TryGetProperty("authorized", out var authorizedElement) && authorizedElement.GetBoolean();
            }
            catch (Exception exception)
            {
                return ModuleConfigurationService.Error("The request is not a valid JSON object. " + exception.Message, DateTime.UtcNow);
            }
            return _handler(request, caller, authorized);
        }

        /// <summary>
        /// Called each frame. A new game session (another ZNet, or none) starts a new UI session.
        /// </summary>
        public void Tick()
        {
            if (_disposed || ReferenceEquals(ZNet.instance, _session))
                return;

            _session = ZNet.instance;
            _newSession();
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
