/*
 * Lists the five status views of the award list: all entities, worked, confirmed, worked but not
 * confirmed, and unworked.
 */
namespace HamlogEx.App.ViewModels;

public enum AwardFilter { All, Worked, Confirmed, WorkedNotConfirmed, Unworked }
