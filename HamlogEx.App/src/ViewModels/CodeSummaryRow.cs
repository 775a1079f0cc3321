namespace HamlogEx.App.ViewModels;

/// <summary>コード別集計の 1 行（交信数と QSL 受領数）。</summary>
public sealed record CodeSummaryRow(string Code, string Name, int Worked, int Confirmed);
