using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

public enum AwardFilter { All, Worked, Confirmed, WorkedNotConfirmed, Unworked }
