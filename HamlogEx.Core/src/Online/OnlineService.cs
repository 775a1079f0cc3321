namespace HamlogEx.Core.Online;

/// <summary>Online QSL services whose upload state the log keeps.</summary>
public enum OnlineService
{
    Eqsl,
    Lotw,
    Clublog,
    Qrz
}
