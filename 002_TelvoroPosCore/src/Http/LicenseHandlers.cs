/*
 * Serves the license and store-profile HTTP endpoints. Status turns the license service's snapshot
 * into JSON. MerchantInfo returns the machine code with the stored shop name and phone.
 * StoreProfile validates and saves a new name and phone, then returns that same merchant JSON. The
 * license service is looked up from the request context on each call.
 */
namespace Telvoro.Pos.Core.Http
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// 授权 / 门店。
    /// </summary>
    internal static class LicenseHandlers
    {
        public static ApiResponse Status(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(LicenseJson(ctx, ApiServer.LicenseServiceOf(ctx).Status()));
        }

        internal static JObject LicenseJson(ApiContext ctx, License.LicenseSnapshot s)
        {
            var json = new JObject
            {
                ["status"] = s.Status.ToString(),
                ["usable"] = s.Usable(),
                ["machineCode"] = s.MachineCode,
                ["shopName"] = s.ShopName,
            };

            // 展示用门店名：激活时的商家名优先；未激活则取本机信息里填写的门店名
            string configName = ApiServer.ConfigGet(ctx, "shop_name", "").Trim();
            json["displayName"] = s.ShopName.Length > 0 ? s.ShopName : configName;
            json["phone"] = s.Phone;
            json["appliedAt"] = s.AppliedAt;
            json["trialDaysLeft"] = s.TrialDaysLeft;
            json["usedDays"] = s.UsedDays;
            json["perpetual"] = s.Perpetual;
            json["expireAt"] = s.ExpireAt;
            json["maxDevices"] = s.MaxDevices;
            json["siteDevices"] = s.SiteDevices;
            json["message"] = s.Message;
            // The server URL comes from the "license_server" config key, with a fixed fallback
            // when that key is unset.
            json["serverUrl"] = ApiServer.ConfigGet(ctx, "license_server", "http://license-server.example");
            return json;
        }

        public static ApiResponse MerchantInfo(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(MerchantJson(ctx));
        }

        public static ApiResponse StoreProfile(ApiRequest req, ApiContext ctx)
        {
            string storeName = req.BodyString("storeName");
            string phone = req.BodyString("phone");
            bool emptyName = storeName == null || storeName.Trim().Length == 0;
            bool emptyPhone = phone == null || phone.Trim().Length == 0;
            // Either field alone is accepted; a request is rejected only when both are missing or
            // whitespace-only.
            if (emptyName && emptyPhone)
            {
                throw ApiException.BadRequest("请填写店铺名称或手机号");
            }
            // The check runs on the digits alone, so "138-0013-8000" passes as 13800138000.
            if (!emptyPhone && !IsMobile(phone))
            {
                throw ApiException.BadRequest("手机号格式不正确");
            }
            // A missing field is passed as an empty string, and the phone is saved in its
            // digit-only form.
            ApiServer.LicenseServiceOf(ctx).SaveShopInfo(
                emptyName ? "" : storeName.Trim(),
                emptyPhone ? "" : NormalizePhone(phone));
            return ApiResponse.Ok(MerchantJson(ctx));
        }

        private static JObject MerchantJson(ApiContext ctx)
        {
            License.LicenseService svc = ApiServer.LicenseServiceOf(ctx);
            // Null stored values come back as empty strings.
            string shopName = svc.Get("license_shop_name");
            string phone = svc.Get("license_phone");
            return new JObject
            {
                ["customerId"] = svc.MachineCode(),
                ["storeName"] = shopName ?? "",
                ["phone"] = phone ?? "",
            };
        }

        internal static string NormalizePhone(string text)
        {
            if (text == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // Only ASCII 0-9 are kept; for example "+86 138 0013 8000" becomes "8613800138000".
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        internal static bool IsMobile(string text)
        {
            string p = NormalizePhone(text);
            // The result must be exactly 11 digits, starting with 1 and then 3-9. The 13-digit
            // "8613800138000" fails, so a number with a country prefix is rejected.
            return Regex.IsMatch(p, "^1[3-9]\\d{9}$");
        }
    }
}
