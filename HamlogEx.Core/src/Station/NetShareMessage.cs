using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamlogEx.Core.Station;

/// <summary>共有プロトコル v2 の 1 メッセージ（1 行 JSON）。
///
/// 認証と交換の順序:
///   server challenge {t:"challenge", v, nonce(Ns)}
///   client hello     {t:"hello", v, nonce(Nc), proof(Proof_c), from, op}   サーバは Proof_c を検証
///   server welcome   {t:"welcome", v, proof(Proof_s)}   クライアントは Proof_s を検証
///   以降             qso（ADIF）／chat（本文）／peers（参加者一覧）。</summary>
public sealed class NetShareMessage
{
    [JsonPropertyName("v")] public int Version { get; set; } = NetShareProtocol.Version;
    [JsonPropertyName("t")] public string Type { get; set; } = string.Empty;
    [JsonPropertyName("from")] public string? From { get; set; }
    [JsonPropertyName("op")] public string? Operator { get; set; }
    [JsonPropertyName("adif")] public string? Adif { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("peers")] public List<string>? Peers { get; set; }
    [JsonPropertyName("nonce")] public string? Nonce { get; set; }
    [JsonPropertyName("proof")] public string? Proof { get; set; }

    public string ToLine() => JsonSerializer.Serialize(this, NetShareProtocol.Json);

    public static NetShareMessage? Parse(string line)
    {
        try { return JsonSerializer.Deserialize<NetShareMessage>(line, NetShareProtocol.Json); }
        catch (JsonException) { return null; }
    }
}
