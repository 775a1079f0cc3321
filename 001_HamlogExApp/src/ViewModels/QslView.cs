using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using HamlogEx.App.Behaviors;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Network;
using HamlogEx.Core.Qrz;
using HamlogEx.Core.Qrz.Dto;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;
using HamlogEx.Core.Text;
using HamlogEx.Digital.Js8;
using HamlogEx.Digital.Net;
using HamlogEx.Digital.RigControl;
using HamlogEx.Digital.Wsjt;
using HamlogEx.Digital.Ws;
using HamlogEx.Hqsl;
using HamlogEx.Radio;

namespace HamlogEx.App.ViewModels;

public enum QslView { NotSent, SentNotReceived, Received, NotReceived, All, HqslNotSent, HqslReceived }
