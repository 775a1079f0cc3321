using HamlogEx.Core.Models;

namespace HamlogEx.Core.Awards;

/// <summary>
/// Un premio/diploma: cómo se agrupa el log en entidades, cómo se llena cada una
/// (worked/confirmed) y qué rejilla se muestra (bandas × modos y total esperado,
/// si lo hay). La lógica de confirmación se aplica por fuera con
/// <see cref="AwardEngine"/>: el mismo premio funciona con QSL, LoTW o eQSL.
/// </summary>
public interface IAwardDefinition
{
    /// <summary>Identificador del premio (p. ej. "dxcc").</summary>
    string Id { get; }

    /// <summary>Clave del idioma en Settings (p. ej. "Award_Dxcc").</summary>
    string NameKey { get; }

    /// <summary>Clave de la entidad del QSO (p. ej. el prefijo DXCC); <c>null</c> si el QSO no suma a ningún logro.</summary>
    string? GetKey(Qso qso);

    /// <summary>Descripción de una clave para mostrar: el nombre del país en el DXCC, la clave tal cual en el resto.</summary>
    string DescribeKey(string key);

    /// <summary>Todas las entidades del premio, en ORDEN CANÓNICO, para el recuento "trabajados/objetivo"; <c>null</c> si no hay total conocido.</summary>
    IReadOnlyList<string>? AllKeys { get; }

    /// <summary>Entidad EXCLUIDA manualmente por el operador para este premio (p. ej. una IOTA que no existe o una referencia mal importada). Por defecto nada se excluye.</summary>
    bool IsDeleted(string key) => false;

    /// <summary>Claves de las entidades a las que suma el QSO; por defecto solo la de <see cref="GetKey"/>.</summary>
    IEnumerable<string> GetKeys(Qso qso)
    {
        var key = GetKey(qso);
        return string.IsNullOrEmpty(key) ? Array.Empty<string>() : new[] { key };
    }
}
