/*
 * Decides whether the plugin's license key, read from settings, matches one of the store's hosts.
 * The constructor blocks on RefreshRegisterAsync, which resets the results, loads and trims the
 * key, and calls TestDataAsync. For keys starting with 999, TestDataAsync may strip a dated
 * prefix. It then normalises each store URL with GetHostForRegister and tests it with
 * IsValidPluginKey, and tests the current store host last. IsValidPluginKey builds a digit string
 * from the host and compares it to the key. The outcome is left in IsRegisted, IsExpired, StoreUrl
 * and ErrorMessage.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Nop.Services.Configuration;
using Nop.Core.Infrastructure;
using System.Collections.Generic;
using Nop.Services.Stores;
using Nop.Core.Domain.Stores;
using Nop.Core;

namespace MelveVo.Plugin.Payments.SquareWebPayments
{
    public class TestDataPlugin
    {

        /// <summary>
        /// Holds placeholder text until a host is tested. It ends as the last normalised host
        /// tried, or as the first store's unmodified URL on the flag 00 path.
        /// </summary>
        public string StoreUrl;
        public bool IsRegisted, IsExpired;
        public string ErrorMessage = "";

        /// <summary>
        /// The trimmed setting value. RefreshRegisterAsync never leaves it null, and TestDataAsync
        /// works on a copy.
        /// </summary>
        private string pluginKey;
        private const string Config = "Config";

        public TestDataPlugin()
        {
            // Wait blocks the calling thread until the setting and store lookups finish. Failures
            // surface wrapped in an AggregateException.
            this.RefreshRegisterAsync().Wait();
        }

        public async Task RefreshRegisterAsync()
        {
            // All results are reset first, so a repeated call keeps nothing from an earlier run.
            StoreUrl = nameof(RefreshRegisterAsync) + "_1";
            IsRegisted = false;
            IsExpired = false;
            ErrorMessage = "";

            var settingService = EngineContext.Current.Resolve<ISettingService>();
            if (settingService == null) { return; }

            string licKey = await settingService.GetSettingByKeyAsync(PluginLog.SystemName3, "");
            // A null or blank setting becomes empty, so the Trim below never runs on null.
            if (String.IsNullOrWhiteSpace(licKey)) { licKey = ""; }
            pluginKey = licKey.Trim();
            // For either of these exact values the method returns before any store check, which
            // leaves IsRegisted false.
            if (pluginKey.Equals("11111111111111111111111175859B33BB594CFBAF99E6A36F4981F8_48188C54C0AA444B") ||
                pluginKey.Equals("11111111111111111111111175859B33BB594CFBAF99E6A36F4981F8_48188C54C0AA444B1"))
            {
                return;
            }

            await TestDataAsync();

            return;
        }

        private string GetHostForRegister(string host)
        {
            host = (host ?? nameof(Config)).Trim().ToLower();
            if (host.StartsWith("/")) { host = host.Substring(1); }
            host = host.Replace("http://www.", "").Replace("http://", "");
            if (host.EndsWith("/")) { host = host.Substring(0, host.Length - 1); }
            if (host.StartsWith("www.")) { host = host.Substring(4, host.Length - 4); }
            if (String.IsNullOrEmpty(host)) { host = nameof(Config); }

            return host.Trim();
        }

        private async Task TestDataAsync()
        {

            string licKey = pluginKey;
            var storeService = EngineContext.Current.Resolve<IStoreService>();
            IList<Store> lstStore = await storeService.GetAllStoresAsync();
            string licDate = "";


            // Only keys that start with 999 and have at least 12 characters carry a date segment.
            // Characters 10 and 11 are a flag, and only 88 and 00 are handled.
            if (!String.IsNullOrWhiteSpace(licKey) && licKey.StartsWith("999") && licKey.Length >= 12)
            {
                string licFlag = licKey.Substring(10, 2);
                if (licFlag.Equals("88") || licFlag.Equals("00"))
                {
                    // Characters 2-3, 4-5 and 6-9 are parsed into three numbers. A parse failure
                    // or a zero sets an error code and skips the date logic. The full key and an
                    // empty date then go to the host check below.
                    int DD = 0, MM = 0, YY = 0;
                    if (!int.TryParse(licKey.Substring(2, 2), out DD) ||
                    !int.TryParse(licKey.Substring(4, 2), out MM) ||
                    !int.TryParse(licKey.Substring(6, 4), out YY))
                    {
                        IsRegisted = false; ErrorMessage = "{ERR: #f72}";
                    }
                    else if (DD == 0 || MM == 0 || YY == 0)
                    {
                        IsRegisted = false; ErrorMessage = "{ERR: #3b2}";
                    }
                    else
                    {
                        // A fixed offset is subtracted from each number before the date is built.
                        DD = DD - 0x24; MM = MM - 0x20; YY = YY - 0x1028;


                        DateTime? licEndDate = null;
                        // An out-of-range day, month or year makes the constructor throw, and the
                        // catch turns that into error #b93.
                        try { licEndDate = new DateTime(YY, MM, DD); }
                        catch { licEndDate = null; }

                        if (licEndDate == null) { ErrorMessage = "{ERR: #b93}"; IsRegisted = false; }
                        else
                        {
                            var dtEndDate = licEndDate.Value;
                            dtEndDate = dtEndDate.AddYears(1);
                            // The key is expired when its date plus one year and two days is still
                            // before NopCommerceReleaseDate. An expired key still reaches the host
                            // loop, with the full key and an empty date.
                            if (dtEndDate.AddDays(2) < PluginLog.NopCommerceReleaseDate)
                            {
                                ErrorMessage = "{ERR: #161}"; IsRegisted = false; IsExpired = true;
                            }
                            else
                            {
                                // Flag 00 registers at once and returns if the first store has a
                                // URL. Otherwise, and always for flag 88, the 12-character prefix
                                // is dropped and the formatted date joins the comparison text.
                                if (licFlag.Equals("00"))
                                {
                                    IsRegisted = true;
                                    Store si = lstStore.FirstOrDefault();
                                    if (si != null && !String.IsNullOrWhiteSpace(si.Url))
                                    {
                                        StoreUrl = si.Url;
                                        return;
                                    }
                                }
                                licKey = licKey.Substring(12);
                                licDate = licEndDate.Value.ToString("yyyy-MM-dd");
                            }
                        }
                    }
                }
            }

            // The loop stops at the first store whose normalised host matches.
            foreach (Store si in lstStore)
            {
                if (!String.IsNullOrWhiteSpace(si.Url))
                {

                    StoreUrl = GetHostForRegister(si.Url);
                    if (IsValidPluginKey(StoreUrl.ToCharArray(), licKey, licDate))
                    {
                        IsRegisted = true;
                        break;
                    }
                }
            }

            // When no store URL matched, the store host from IWebHelper is tried.
            if (!IsRegisted)
            {
                var hostSite = EngineContext.Current.Resolve<IWebHelper>().GetStoreHost(false);

                StoreUrl = GetHostForRegister(hostSite);
                if (IsValidPluginKey(StoreUrl.ToCharArray(), licKey, licDate))
                {
                    IsRegisted = true;
                }
            }
        }

        /// <summary>
        /// Produces one digit per host character: the character is XORed with the same-index
        /// character of bytReq, or with 'F' past its end, and only the last decimal digit is kept.
        /// Example: 'a' (97) XOR 'F' (70) is 39, giving '9'.
        /// </summary>
        private string ConvertText(char[] bytHost, char[] bytReq)
        {
            StringBuilder sb = new StringBuilder();
            for (short I = 0; I < bytHost.Length; I++)
            {
                string strTt = "";
                if (I < bytReq.Length)
                {
                    strTt = (bytHost[I] ^ bytReq[I]).ToString();
                }
                else
                {
                    strTt = (bytHost[I] ^ 'F').ToString();
                }

                sb.Append(strTt.Last());
            }

            return sb.ToString();
        }

        private bool IsValidPluginKey(char[] bytHost, string licKey, string licDate)
        {

            // The key is accepted if it matches, ignoring case, the digits built with either the
            // SystemName2 or the SystemName2All suffix. licDate is empty unless a dated 999 key
            // was parsed.
            if (ConvertText(bytHost, (licDate + PluginLog.SystemName2).ToCharArray())
                .Equals(licKey, StringComparison.InvariantCultureIgnoreCase)) { return true; }

            if (ConvertText(bytHost, (licDate + PluginLog.SystemName2All).ToCharArray())
                .Equals(licKey, StringComparison.InvariantCultureIgnoreCase)) { return true; }

            return false;
        }
    }

}
