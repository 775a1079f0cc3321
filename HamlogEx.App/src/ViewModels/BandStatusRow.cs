namespace HamlogEx.App.ViewModels;

/// <summary>エンティティのバンド別の状況。Status は "C"（確認）、"W"（交信済み）、"-"（未交信）。</summary>
public sealed record BandStatusRow(string Band, string Status);
