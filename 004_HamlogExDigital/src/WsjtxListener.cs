namespace HamlogEx.Digital;

/// <summary>Parsed WSJT-X 'QSO Logged' (type 5) packet.</summary>
public sealed record WsjtxQsoLogged(
	string Id,
	DateTime? TimeOffUtc,        // time_off — when the QSO ended
	string DxCall,
	string DxGrid,
	ulong TxFrequencyHz,
	string Mode,
	string ReportSent,
	string ReportReceived,
	string TxPower,
	string Comments,
	string Name,
	DateTime? TimeOnUtc,         // time_on — when the QSO started
	string OperatorCall,
	string MyCall,
	string MyGrid,
	string ExchangeSent,
	string ExchangeReceived,
	string PropagationMode) : WsjtxMessage(Id);

/// <summary>Parsed WSJT-X 'Logged ADIF' (type 12) packet — the very same QSO log.</summary>
public sealed record WsjtxLoggedAdif(string Id, string Adif) : WsjtxMessage(Id);
