namespace HamlogEx.Core.Models;

/// <summary>Which kinds of QSL count as a confirmation (awards, "new" evaluation).</summary>
[Flags]
public enum ConfirmationPolicy
{
    /// <summary>
    /// The values are distinct bits so that kinds combine, e.g. Paper | Lotw = 9.
    /// </summary>
    Paper = 1,
    Hqsl = 2,
    Eqsl = 4,
    Lotw = 8
}
