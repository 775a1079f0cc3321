using HamlogEx.Core.Lists;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl
{
    /// <summary>
    /// One printing unit (one card = one or multiple QSOs to the same callsign, others = one QSO).
    /// </summary>
    public sealed class QslItem
    {
        public QslItem(IReadOnlyList<Qso> qsos) => Qsos = qsos;

        public IReadOnlyList<Qso> Qsos { get; }
        public Qso First => Qsos[0];

        /// <summary>Group by callsign (subsequent QSOs fold into the same card) and subdivide by the set count.</summary>
        public static List<QslItem> Group(IEnumerable<Qso> qsos, int maxPerItem)
        {
            // Clamping to at least 1 keeps the loop below advancing; with 0 or a negative value
            // `i` would never grow.
            maxPerItem = Math.Max(1, maxPerItem);
            var result = new List<QslItem>();
            // The key is BaseCallsign, so QSOs whose Callsign differs but share a base land on the
            // same card(s). Groups come out in order of first appearance.
            foreach (var group in qsos.GroupBy(q => q.BaseCallsign))
            {
                // Within one callsign, QSOs are split in time order, so each card holds
                // consecutive contacts.
                var bucket = group.OrderBy(q => q.StartUtc).ToList();
                // Five QSOs with maxPerItem 2 give items of 2, 2 and 1. No item is ever empty, so
                // `First` is always valid here.
                for (var i = 0; i < bucket.Count; i += maxPerItem)
                {
                    result.Add(new QslItem(bucket.Skip(i).Take(maxPerItem).ToList()));
                }
            }
            return result;
        }
    }

    /// <summary>Rendering context (my info, time zone conversion, R/A. Preview uses it with ShowPlaceholders=true).</summary>
    public sealed class QslRenderContext
    {
        public string MyCallsign { get; init; } = string.Empty;
        public string MyQth { get; init; } = string.Empty;
        public string MyName { get; init; } = string.Empty;
        public string MyGrid { get; init; } = string.Empty;
        public string ZoneName { get; init; } = "UTC"; // UTC / Local
        public Func<DateTime, DateTime> ToDisplayTime { get; init; } = t => t;
        public IReadOnlyList<RigAntEntry> RigAnt { get; init; } = Array.Empty<RigAntEntry>();
        public UserListSet UserLists { get; init; } = UserListSet.Empty;

        /// <summary>Forced display of hidden elements for the preview design.</summary>
        public bool ShowHiddenElements { get; init; }

        /// <summary>Display even when the Condition is false (preview placeholder).</summary>
        public bool ShowPlaceholders { get; init; }
        /// <summary>
        /// Only the first QSO of the item is tested. A condition that cannot be evaluated shows the
        /// element.
        /// </summary>
        public bool IsVisible(PrintElement element, QslItem item)
            => ShowPlaceholders || QslCondition.Check(element.Condition, item.First, this, whenInvalid: true);
    }
}
