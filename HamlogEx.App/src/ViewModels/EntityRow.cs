namespace HamlogEx.App.ViewModels;

/// <summary>DX 情報のエンティティ一覧 1 行。Status は "C"（確認）、"W"（交信済み）、""（未交信）。</summary>
public sealed record EntityRow(string Prefix, string Name, string Continent, int CqZone, int ItuZone, string Status, int Dxcc);
