/*
 * Fixed setting keys, a folder name and a reference date. TestDataPlugin reads the key from the
 * SystemName3 setting, builds comparison text from SystemName2 or SystemName2All, and checks key
 * dates against NopCommerceReleaseDate.
 */
using System;

namespace MelveVo.Plugin.Payments.SquareWebPayments
{

    public static class PluginLog
    {
        public static string SystemName { get => "FN_785dbc655c7b43418b266ecd22196b4a_2"; }
        public static string SystemName2 { get => "FN_MelveVo_Square_License_2"; }
        public static string SystemName2All { get => "FN_MelveVo_Square_License_000_All"; }
        public static string SystemName3 { get => "FN_MelveVo_Square_License_3"; }
        public static string Folder { get => "MelveVo"; }
        public static DateTime NopCommerceReleaseDate { get => new DateTime(2022, 01, 05); }
    }

}
