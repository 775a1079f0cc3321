using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using HamlogEx.App.Behaviors;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;
using HamlogEx.Hqsl;
using HamlogEx.Radio;

namespace HamlogEx.App.ViewModels;

public enum QslView { NotSent, SentNotReceived, Received, NotReceived, All, HqslNotSent, HqslReceived }
