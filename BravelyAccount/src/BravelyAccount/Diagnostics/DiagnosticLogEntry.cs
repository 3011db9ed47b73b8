/*
 * Holds one diagnostic log record in init-only properties and flattens it into a dictionary with
 * lowercase snake_case keys. Level starts as "info", and the other text fields start as empty
 * strings.
 */
using System.Collections.Generic;
using System.Text.Json;
using TerminalTags;

namespace TerminalTags.Services
{
    public sealed class DiagnosticLogEntry
    {
        public string Ts { get; init; } = "";
        public string Level { get; init; } = "info";
        public string Category { get; init; } = "";
        public string Msg { get; init; } = "";
        public string? ExceptionType { get; init; }
        public string? ExceptionMessage { get; init; }

        public Dictionary<string, object?> ToJsonObject()
        {
            var d = new Dictionary<string, object?>
            {
                ["ts"] = Ts,
                ["level"] = Level,
                ["category"] = Category,
                ["msg"] = Msg
            };
            // The exception keys are added only when their values are non-null, so an entry with
            // no exception gives exactly four keys. An empty string still counts as set and is
            // written out.
            if (ExceptionType is not null) d["exception_type"] = ExceptionType;
            if (ExceptionMessage is not null) d["exception_message"] = ExceptionMessage;
            return d;
        }
    }
}
