/*
 * Groups and orders QSOs for bureau sorting of JA contacts. GroupOf labels a QSO by its JA call
 * area, or by DX prefix for other stations. KeyOf builds a four-part tuple that Sort applies field
 * by field: Japanese calls come first by area digit, then by the prefix table, then by suffix, and
 * every other call follows by country and callsign.
 */
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl
{
    /// <summary>
    /// JARL bureau ordering for JA contacts.
    /// </summary>
    public static class JarlSorter
    {
        /// <summary>
        /// Position in this array is the second sort rank within a call area; prefixes not listed
        /// rank after all of them.
        /// </summary>
        private static readonly string[] DomesticPrefixOrder =
        [
            "JA", "JD", "JE", "JF", "JG", "JH", "JI", "JJ", "JK", "JL", "JM", "JN", "JO", "JP", "JQ", "JR", "JS",
            "7J", "7K", "7L", "7M", "7N", "8J", "8K", "8L", "8M", "8N"
        ];
        public static string GroupOf(Qso q)
        {
            var call = CallsignHelper.GetBaseCallsign(q.Callsign);
            if (CallsignHelper.IsJapanese(call))
            {
                // For "7K1ABC" the first digit is the leading 7, so the third character is used
                // instead, giving "JA1"; a call with no digit yields "JA?".
                var nd = call.FirstOrDefault(char.IsDigit, '?');
                if (char.IsDigit(call[0]) && call.Length > 2)
                {
                    nd = call[2];
                }

                return $"JA{nd}";
            }
            else
            {
                var pfx = !string.IsNullOrEmpty(q.DxccPrefix)
                    ? q.DxccPrefix
                    : (call.Length >= 2 ? call[..2] : call);
                return "DX " + pfx;
            }
        }

        public static (int, int, int, string) KeyOf(Qso q)
        {
            var call = CallsignHelper.GetBaseCallsign(q.Callsign);
            if (!CallsignHelper.IsJapanese(call))
            {
                var country = !string.IsNullOrEmpty(q.DxccPrefix) ? q.DxccPrefix : call;
                return (1, 0, 0, country + " " + call);
            }

            var pfx = call.Length >= 2 ? call[..2] : call;
            var nd = call.Length > 2 ? call[2] : '0';
            // Area 0 maps to 10 so it sorts after area 9; "JA0ABC" gives the key (0, 10, 0,
            // "ABC").
            var nDigit = nd == '0' ? 10 : nd - '0';
            var pfxOrd = Array.IndexOf(DomesticPrefixOrder, pfx);
            if (pfxOrd < 0)
            {
                pfxOrd = DomesticPrefixOrder.Length;
            }

            var rest = call.Length > 3 ? call[3..] : string.Empty;
            return (0, nDigit, pfxOrd, rest);
        }

        /// <summary>
        /// KeyOf is recomputed for each key level, the suffix compares ordinally, and QSO start
        /// time breaks any remaining ties.
        /// </summary>
        public static IEnumerable<Qso> Sort(IEnumerable<Qso> qsos)
            => qsos.OrderBy(q => KeyOf(q).Item1)
                .ThenBy(q => KeyOf(q).Item2)
                .ThenBy(q => KeyOf(q).Item3)
                .ThenBy(q => KeyOf(q).Item4, StringComparer.Ordinal)
                .ThenBy(q => q.StartUtc);
    }
}
