/*
 * Defines the JSON shapes posted to the ingest API: one envelope per journal line, identified by
 * source file and line number, and timestamped envelopes for status, route, market and cargo
 * snapshots, each carrying the raw JSON as a JsonElement payload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EDCompanion.Reader.Ingest;

public sealed class JournalEventEnvelope
{
    [JsonPropertyName("sourceFile")]
    public required string SourceFile { get; init; }

    [JsonPropertyName("sourceLine")]
    public required int SourceLine { get; init; }

    /// <summary>
    /// Serialized as nested JSON, not as an escaped string.
    /// </summary>
    [JsonPropertyName("payload")]
    public required JsonElement Payload { get; init; }
}

public sealed class StatusSnapshotEnvelope
{
    [JsonPropertyName("capturedAt")]
    public required string CapturedAt { get; init; }

    [JsonPropertyName("payload")]
    public required JsonElement Payload { get; init; }
}

public sealed class NavRouteEnvelope
{
    [JsonPropertyName("capturedAt")]
    public required string CapturedAt { get; init; }

    [JsonPropertyName("payload")]
    public required JsonElement Payload { get; init; }
}

public sealed class MarketEnvelope
{
    [JsonPropertyName("capturedAt")]
    public required string CapturedAt { get; init; }

    [JsonPropertyName("payload")]
    public required JsonElement Payload { get; init; }
}

public sealed class CargoEnvelope
{
    [JsonPropertyName("capturedAt")]
    public required string CapturedAt { get; init; }

    [JsonPropertyName("payload")]
    public required JsonElement Payload { get; init; }
}

/// <summary>
/// Events and StatusSnapshots are always written, possibly as empty arrays; the three single
/// snapshots are left out of the JSON when null.
/// </summary>
public sealed class IngestBatch
{
    [JsonPropertyName("events")]
    public List<JournalEventEnvelope> Events { get; init; } = new();

    [JsonPropertyName("statusSnapshots")]
    public List<StatusSnapshotEnvelope> StatusSnapshots { get; init; } = new();

    [JsonPropertyName("navRoute")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NavRouteEnvelope? NavRoute { get; set; }

    [JsonPropertyName("market")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketEnvelope? Market { get; set; }

    [JsonPropertyName("cargo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CargoEnvelope? Cargo { get; set; }
}
