using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Contest;

/// <summary>
/// Concurso: serial e intercambio enviado, periodo del concurso y export Cabrillo 3.0.
/// </summary>
public static partial class ContestHelper
{
    [GeneratedRegex(@"\d+")]
    private static partial Regex Digits();

    /// <summary>Serial 1..999 → "001".."999" (más de 999 se queda como entero plano).</summary>
    public static string FormatSerial(int serial) => Math.Max(0, serial).ToString("000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Intercambio a enviar, con "{Serial}" sustituido por el serial formateado. Si no hay
    /// exchange se usa "{Serial}" (solo si se usa serial).
    /// En mayúsculas para verlo igual en ESP y lugar.
    /// </summary>
    public static string SentExchange(ContestSettings s, int serial)
    {
        var ex = string.IsNullOrWhiteSpace(s.SentExchange) ? (s.UseSerial ? "{Serial}" : string.Empty) : s.SentExchange;
        return ex.Replace("{Serial}", FormatSerial(serial), StringComparison.OrdinalIgnoreCase).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// El serial/número de un intercambio recibido (el primer número, o el segundo si el
    /// primero es un RST válido). "" si no contiene número (p. ej. IOTA, "Leon").
    /// </summary>
    public static string SerialOf(string? exchange)
    {
        var nums = Digits().Matches(exchange ?? string.Empty).Select(m => m.Value).ToList();
        if (nums.Count == 0) return string.Empty;
        var pick = (nums.Count > 1 && Rst().IsMatch(nums[0])) ? nums[1] : nums[0];
        return pick.TrimStart('0').PadLeft(1, '0');
    }

    [GeneratedRegex(@"^[1-5][1-9][1-9]?$")]
    private static partial Regex Rst();

    /// <summary>
    /// Si <paramref name="utc"/> cae dentro del periodo del concurso. Rangos abiertos
    /// permitidos: sin inicio = siempre válido; sin fin = hasta el cierre de la hora
    /// elegida (la selección termina en un :00 y vale hasta ese minuto inclusive; si el
    /// fin ya lleva segundos —importado— se usa exacto).
    /// </summary>
    public static bool InPeriod(ContestSettings s, DateTime utc)
        => (s.StartUtc is null || utc >= s.StartUtc) && (s.EndUtc is null || utc < EndExclusive(s.EndUtc.Value));

    /// <summary>Fin exclusivo del periodo: hora con :00 → sumar el minuto seleccionado; si no, el instante exacto.</summary>
    public static DateTime EndExclusive(DateTime endUtc)
        => endUtc.Second == 0 && endUtc.Millisecond == 0 ? endUtc.AddMinutes(1) : endUtc.AddTicks(1);

    /// <summary>MODO Cabrillo a partir del nuestro (SSB/USB→PH, CW→CW, FM→FM, RTTY→RY, digital→DG).</summary>
    public static string CabrilloMode(string? mode)
        => (mode ?? string.Empty).ToUpperInvariant() switch
        {
            "CW" => "CW",
            "FM" => "FM",
            "RTTY" => "RY",
            var m when Dx.ModeCategory.Of(m) == Dx.ModeCategory.Phone => "PH",
            _ => "DG",
        };

    /// <summary>Valor Cabrillo estándar de cada banda VHF+ (el único aceptado en VHF+).</summary>
    private static readonly Dictionary<string, string> CabrilloVhfBands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["6m"] = "50", ["4m"] = "70", ["2m"] = "144", ["1.25m"] = "222", ["70cm"] = "432",
        ["33cm"] = "902", ["23cm"] = "1.2G", ["13cm"] = "2.3G", ["9cm"] = "3.4G", ["6cm"] = "5.7G",
        ["3cm"] = "10G", ["1.25cm"] = "24G", ["6mm"] = "47G", ["4mm"] = "75G",
    };

    /// <summary>
    /// Frecuencia en kHz para el Cabrillo: en VHF/UHF/SHF el valor estándar de cada
    /// banda (50, 144, 432…); en HF la real redondeada al kHz (no inferior de la banda).
    /// </summary>
    public static string CabrilloFrequency(Qso q)
    {
        var band = BandPlan.FindByName(q.Band) ?? (q.FrequencyMHz is decimal m and > 0
            ? BandPlan.GetBand(m) ?? BandPlan.Bands.FirstOrDefault(b => b.NominalMHz == m) : null);
        if (band is not null && CabrilloVhfBands.TryGetValue(band.Name, out var v))
            return v; // VHF+ → valor estándar
        return q.FrequencyMHz is decimal mhz and > 0 && BandPlan.GetBand(mhz) is not null
            ? Math.Round(mhz * 1000m).ToString(CultureInfo.InvariantCulture)
            : (BandPlan.FindByName(q.Band) ?? (q.FrequencyMHz is decimal f ? BandPlan.Bands.FirstOrDefault(b => b.NominalMHz == f) : null))?
                .LowerMHz is decimal lo ? Math.Round(lo * 1000m).ToString(CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>Campo Cabrillo: mayúsculas y sin espacios (en blanco → "-").</summary>
    private static string Field(string? s)
    {
        var core = string.Join("", (s ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        return core.Length == 0 ? "-" : core;
    }

    /// <summary>Escribe el log de concurso en formato Cabrillo 3.0.</summary>
    public static void WriteCabrillo(TextWriter w, ContestSettings s, string myCallsign, string myName,
        IEnumerable<Qso> qsos, string createdBy)
    {
        var mine = myCallsign.Trim().ToUpperInvariant();
        // CRLF: el estándar Cabrillo exige fin de línea CR LF.
        void writeTag(string tag, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) w.Write($"{tag}: {value.Trim()}\r\n");
        }
        w.Write("START-OF-LOG: 3.0\r\n");
        writeTag("CONTEST", s.ContestId);
        writeTag("CALLSIGN", mine);
        writeTag("CATEGORY-OPERATOR", s.CategoryOperator);
        writeTag("CATEGORY-BAND", s.CategoryBand);
        writeTag("CATEGORY-MODE", s.CategoryMode);
        writeTag("CATEGORY-POWER", s.CategoryPower);
        writeTag("CATEGORY-STATION", s.CategoryStation);
        writeTag("CATEGORY-TRANSMITTER", s.CategoryTransmitter);
        writeTag("CLUB", s.Club);
        writeTag("CREATED-BY", createdBy);
        writeTag("NAME", myName);
        foreach (var line in (s.Address ?? string.Empty).Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0).Take(6))
            writeTag("ADDRESS", line);
        writeTag("EMAIL", s.Email);
        writeTag("OPERATORS", s.Operators);
        foreach (var ln in (s.Soapbox ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            writeTag("SOAPBOX", ln);

        // Campos Cabrillo rellenados a anchos fijos (frecuencia 5, indicativos 13, intercambio 3 + 6)
        // para que las columnas queden alineadas.
        foreach (var q in qsos.OrderBy(q => q.StartUtc))
        {
            var op = string.IsNullOrWhiteSpace(q.StationCallsign) ? mine : q.StationCallsign;
            var (sentRst, sentEx) = JarlElog.SplitExchange(q.ExchangeSent, q.RstSent, q.SerialSent, q.Mode);
            var (rcvRst, rcvEx) = JarlElog.SplitExchange(q.ExchangeReceived, q.RstReceived, q.SerialReceived, q.Mode);

            var line = new System.Text.StringBuilder("QSO: ");
            line.Append(CabrilloFrequency(q).PadLeft(5)).Append(' ');         // frecuencia en kHz (o valor de banda VHF)
            line.Append(CabrilloMode(q.Mode)).Append(' ');                    // modo (2)
            line.Append(q.StartUtc.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)).Append(' '); // fecha + hora
            line.Append(op.PadRight(13)).Append(' ');                         // indicativo transmisor (13)
            line.Append(sentRst.PadRight(3)).Append(' ').Append(Field(sentEx).PadRight(6)).Append(' ');   // intercambio transmitido (3+6)
            line.Append(q.Callsign.PadRight(13)).Append(' ');                 // indicativo receptor (13)
            line.Append(rcvRst.PadRight(3)).Append(' ').Append(Field(rcvEx)); // intercambio recibido
            w.Write(line.ToString().TrimEnd() + "\r\n");
        }
        w.Write("END-OF-LOG:\r\n");
    }
}
