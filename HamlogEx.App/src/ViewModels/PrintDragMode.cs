/*
 * Lists the three drag kinds: Move, ResizeEnd and LineStart.
 */
namespace HamlogEx.App.ViewModels;

public enum PrintDragMode { Move, ResizeEnd, LineStart }
