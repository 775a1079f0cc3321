namespace HamlogEx.App.ViewModels;

/// <summary>QSL マネージャーの JARL 転送区分ごとの枚数（JarlSorter.GroupOf の区分）。</summary>
public sealed record JarlGroupRow(string Group, int Count);
