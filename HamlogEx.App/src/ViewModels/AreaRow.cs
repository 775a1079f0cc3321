namespace HamlogEx.App.ViewModels;

/// <summary>エリア別集計の 1 行。IsTotal は小計・合計の行。</summary>
public sealed record AreaRow(string Area, int Qsos, int Stations, bool IsTotal);
