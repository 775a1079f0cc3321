/*
 * Lists seven QSL list views: five by sent, received or all status, and two for HQSL.
 */
namespace HamlogEx.App.ViewModels;

public enum QslView { NotSent, SentNotReceived, Received, NotReceived, All, HqslNotSent, HqslReceived }
