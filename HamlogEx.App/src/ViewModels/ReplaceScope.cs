/*
 * Lists the three scopes a replace can cover: all records, the filtered ones, or the selected
 * ones.
 */
namespace HamlogEx.App.ViewModels;

public enum ReplaceScope { All, Filtered, Selected }
