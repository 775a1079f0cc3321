namespace HamlogEx.Digital;

/// <summary>
/// Parsed WSJT-X Layer 2 "Decoded Text" message.
/// </summary>
/// <remarks>
/// Determines whether the message is CallCQ vs. general.
/// Captures call sign / Grid / target call sign if present.
/// </remarks>
public sealed record DecodedText(
	bool IsCq,
	string? CqModifier,
	string? ToCall,
	string? FromCall,
	string? Grid,
	string? Report)
{
	/// <summary>The main call of the message.</summary>
	/// <remarks>Same as FromCall.</remarks>
	public string? Caller => FromCall;

	/// <summary>Parse text in format of "CALL1 CALL2 GRID".</summary>
	public static DecodedText Parse(string? message)
	{
		if (string.IsNullOrWhiteSpace(message))
		{
			// CqModifier is an empty string, not null, whenever nothing more specific is parsed.
			return new DecodedText(false, string.Empty, null, null, null, null);
		}

		// Trailing '?' and '*' are stripped, and angle brackets are removed from each token.
		List<string> tokens = [.. message.Trim()
			.TrimEnd('?', '*', ' ')
			.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.Select(t => t.Trim('<', '>'))];

		if (tokens.Count == 0)
		{
			return new DecodedText(false, string.Empty, null, null, null, null);
		}

		// CQ / QRZ
		if (tokens[0] is "CQ" or "QRZ")
		{
			string cqModifier = string.Empty;
			int idx = 1;

			// A modifier is taken only when token 1 does not look like a call and token 2 does.
			// "CQ DX JA1ABC PM95" gives modifier DX, while "CQ JA1ABC PM95" gives none.
			if (tokens.Count >= 3 && !LooksLikeCall(tokens[1]) && LooksLikeCall(tokens[2]))
			{
				cqModifier = tokens[1];
				idx = 2;
			}

			string? fromCall = idx < tokens.Count ? tokens[idx] : null;
			string? grid = idx + 1 < tokens.Count && IsGrid(tokens[idx + 1]) ? tokens[idx + 1] : null;

			return new DecodedText(true, cqModifier, null, fromCall, grid, null);
		}

		// Multi-call message: A B; To From [Report]
		if (tokens.Count >= 4 && tokens[1].EndsWith(';'))
		{
			string? report = tokens.Count >= 5 ? tokens[4] : null;
			return new DecodedText(false, string.Empty, tokens[2], tokens[3], null, report);
		}

		// General message: To From [Grid/Report]
		if (tokens.Count >= 2)
		{
			string toCall = tokens[0];
			string fromCall = tokens[1];
			string? grid = null;
			string? report = null;

			if (tokens.Count >= 3)
			{
				string t3 = tokens[2];
				if (IsGrid(t3))
				{
					grid = t3;
				}
				else if (t3 is not "RR73" and not "RRR" and not "73")
				{
					report = t3; // e.g. "+04", "-05", "R-10"
				}
			}

			return new DecodedText(false, string.Empty, toCall, fromCall, grid, report);
		}

		return new DecodedText(false, string.Empty, null, null, null, null);
	}

	/// <summary>Determine whether the string looks like a call sign (="3 or more characters and contains digits and letters").</summary>
	public static bool LooksLikeCall(string s)
	{
		bool callShaped =
			s.Length >= 3 &&
			s.Any(char.IsDigit) &&
			s.Any(char.IsLetter) &&
			!IsGrid(s) &&
			!s.StartsWith('+') && !s.StartsWith('-') &&
			!s.Contains(';');

		// "RR73" contains letters and digits and is not a grid here, so it must be excluded by
		// name.
		return callShaped && s is not ("RR73" or "RRR" or "73"); // exclude common respond/QSL keywords
	}

	// Matches: /^[A-R]{2}\d{2}$/
	public static bool IsGrid(string s)
	{
		// Only 4-character locators count. A 6-character locator is not a grid.
		if (s.Length != 4)
		{
			return false;
		}

		char a = s[0];
		char b = s[1];
		return a >= 'A' && a <= 'R' && 
		       b >= 'A' && b <= 'R' && 
			   char.IsDigit(s[2]) && char.IsDigit(s[3])
			   && s != "RR73";
	}
}
