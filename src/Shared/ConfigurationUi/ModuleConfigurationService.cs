/*
 * Turns JSON requests into calls on the delegates a module supplies, and their results or errors
 * into JSON replies. Handle parses the request, picks a delegate by op, and wraps the result in a
 * Reply stamped with the time the caller passes in. Describe and read record the caller and scope
 * pair; commit needs that pair, and also needs an authorized caller when the scope is "Server".
 * NewSession clears the recorded pairs, so every commit after it needs a fresh read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Odinplus.Shared.ConfigurationUi
{
    /// <summary>
    /// Answers version 1 of the configuration UI protocol for one module. A request is a JSON object
    /// with op ("describe", "defaults", "read", "validate" or "commit"), scope and, for validate and
    /// commit, a candidate. The answer holds ok, error (when not ok), time and a view or candidate.
    /// </summary>
    public sealed class ModuleConfigurationService
    {
        /// <summary>
        /// The Web defaults give camelCase names when writing and case-insensitive property
        /// matching when reading; null properties such as View or Error are left out of the reply.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly string _id;
        private readonly Func<string, ModuleConfigurationView> _read;
        private readonly Func<string, ModuleConfigurationCandidate> _defaults;
        private readonly Func<string, ModuleConfigurationCandidate, string?> _validate;
        private readonly Action<string, ModuleConfigurationCandidate> _commit;
        private readonly Func<string, ModuleConfigurationCandidate> _readCandidate;
        /// <summary>
        /// The caller and scope pairs read in the current session. Only they may commit.
        /// </summary>
        private readonly HashSet<(string Caller, string Scope)> _readScopes = new HashSet<(string, string)>();

        public ModuleConfigurationService(
            string id,
            Func<string, ModuleConfigurationView> read,
            Func<string, ModuleConfigurationCandidate> defaults,
            Func<string, ModuleConfigurationCandidate, string?> validate,
            Action<string, ModuleConfigurationCandidate> commit,
            Func<string, ModuleConfigurationCandidate> readCandidate)
        {
            _id = id;
            _read = read;
            _defaults = defaults;
            _validate = validate;
            _commit = commit;
            _readCandidate = readCandidate;
        }

        /// <summary>
        /// Whatever a delegate throws comes back as ok false with its message.
        /// </summary>
        public string Handle(string request, string caller, bool authorized, DateTime utcNow)
        {
            try
            {
                // The JSON literal null deserializes to null and is turned into an error here;
                // malformed JSON throws too, and both reach the catch below.
                var message = JsonSerializer.Deserialize<Request>(request, Json) ?? throw new JsonException("The request is empty.");
                // Scope is not checked here, so a request without one passes null to the
                // delegates.
                var scope = message.Scope;
                switch (message.Op)
                {
                    case "describe":
                        var view = _read(scope);
                        // The pair is recorded only after _read returns, so a read that throws
                        // does not unlock commit.
                        _readScopes.Add((caller, scope));
                        return Answer(new Reply { View = view }, utcNow);
                    case "defaults":
                        // Defaults does not record the pair, so it cannot unlock a commit.
                        return Answer(new Reply { Candidate = _defaults(scope) }, utcNow);
                    case "read":
                        var candidate = _readCandidate(scope);
                        _readScopes.Add((caller, scope));
                        return Answer(new Reply { Candidate = candidate }, utcNow);
                    case "validate":
                        var error = _validate(scope, CandidateOf(message));
                        // A null message from the validator means the candidate is valid.
                        return error == null ? Answer(new Reply(), utcNow) : Error(error, utcNow);
                    case "commit":
                        // The scope is compared case-sensitively, so only the exact text "Server"
                        // needs authorization.
                        if (scope == "Server" && !authorized)
                            return Error("Changing the server settings of " + _id + " needs an authorized caller.", utcNow);
                        // A successful commit leaves the pair in place, so the same caller can
                        // commit again until NewSession.
                        if (!_readScopes.Contains((caller, scope)))
                            return Error("Read the " + scope + " settings of " + _id + " before committing them.", utcNow);
                        _commit(scope, CandidateOf(message));
                        return Answer(new Reply(), utcNow);
                    default:
                        // An op that is missing from the request reaches this case as null and
                        // gives "Unknown operation: " with nothing after it.
                        return Error("Unknown operation: " + message.Op, utcNow);
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the delegates, from parsing and from CandidateOf all end here as
                // ok false with their message.
                return Error(exception.Message, utcNow);
            }
        }

        /// <summary>
        /// Forgets what callers have read, so each must read again before it commits.
        /// </summary>
        public void NewSession()
        {
            _readScopes.Clear();
        }

        internal static string Error(string message, DateTime utcNow) =>
            Answer(new Reply { Ok = false, Error = message }, utcNow);

        private static string Answer(Reply reply, DateTime utcNow)
        {
            // "O" is the round-trip ISO 8601 format, and the invariant culture keeps it the same
            // on every machine.
            reply.Time = utcNow.ToString("O", CultureInfo.InvariantCulture);
            return JsonSerializer.Serialize(reply, Json);
        }

        private static ModuleConfigurationCandidate CandidateOf(Request message) =>
            message.Candidate ?? throw new ArgumentException("The request has no candidate.");

        private sealed class Request
        {
            public string Op { get; set; }
            public string Scope { get; set; }
            public ModuleConfigurationCandidate Candidate { get; set; }
        }

        private sealed class Reply
        {
            public bool Ok { get; set; } = true;
            public string Error { get; set; }
            public string Time { get; set; }
            public ModuleConfigurationView View { get; set; }
            public ModuleConfigurationCandidate Candidate { get; set; }
        }
    }
}
