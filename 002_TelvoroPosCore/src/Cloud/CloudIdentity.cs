/*
 * Holds the six identity strings a machine registers with the cloud relay and turns them into the
 * JSON body of the register request. Nulls become empty strings in the constructor, and the values
 * cannot change afterwards.
 */
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Cloud
{
    /// <summary>
    /// 本机向云中继登记的身份：机器码、门店名、电话、版本、系统与设备指纹。
    /// </summary>
    public sealed class CloudIdentity
    {
        public CloudIdentity(string machineCode, string shopName, string phone, string versionName, string osName, string deviceParts)
        {
            // Normalizing null to "" keeps ToJson free of JSON nulls and lets RelayClient pass
            // MachineCode to Uri.EscapeDataString, which throws on null.
            MachineCode = machineCode ?? "";
            ShopName = shopName ?? "";
            Phone = phone ?? "";
            VersionName = versionName ?? "";
            OsName = osName ?? "";
            DeviceParts = deviceParts ?? "";
        }

        public string MachineCode { get; private set; }

        public string ShopName { get; private set; }

        public string Phone { get; private set; }

        public string VersionName { get; private set; }

        public string OsName { get; private set; }

        public string DeviceParts { get; private set; }

        /// <summary>登记报文。</summary>
        internal JObject ToJson()
        {
            // The keys are the camelCase forms of the property names.
            JObject o = new JObject();
            o["machineCode"] = MachineCode;
            o["shopName"] = ShopName;
            o["phone"] = Phone;
            o["versionName"] = VersionName;
            o["osName"] = OsName;
            o["deviceParts"] = DeviceParts;
            return o;
        }
    }
}
