/*
 * Parses one feedback entry from the registration server's data, including its images and replies,
 * using LicenseInfo.Str for the text fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.License
{
    /// <summary>注册机上本机提交的一条意见反馈及服务商回复。</summary>
    public class RemoteFeedbackItem
    {
        /// <summary>服务商的一条回复。</summary>
        public class Reply
        {
            public string Text = "";
            public string Time = "";
        }

        public string Text = "";
        /// <summary>提交时间（ISO）。</summary>
        public string Time = "";
        public bool Resolved;
        /// <summary>有本机尚未看过的回复。</summary>
        public bool Unread;
        /// <summary>附图（data URI）。</summary>
        public List<string> Images = new List<string>();
        public List<Reply> Replies = new List<Reply>();

        public static RemoteFeedbackItem FromJson(JObject o)
        {
            RemoteFeedbackItem f = new RemoteFeedbackItem();
            f.Text = LicenseInfo.Str(o, "text");
            f.Time = LicenseInfo.Str(o, "time");
            // Missing flags default to false.
            f.Resolved = o.Value<bool?>("resolved") ?? false;
            f.Unread = o.Value<bool?>("unread") ?? false;
            if (o["images"] is JArray images)
            {
                // Each image token is taken through ToString without any type check.
                foreach (JToken t in images) f.Images.Add(t.ToString());
            }
            if (o["replies"] is JArray replies)
            {
                foreach (JToken t in replies)
                {
                    // Reply entries that are not objects are skipped; missing reply fields become
                    // "".
                    if (t is JObject r) f.Replies.Add(new Reply { Text = LicenseInfo.Str(r, "text"), Time = LicenseInfo.Str(r, "time") });
                }
            }
            return f;
        }
    }
}
