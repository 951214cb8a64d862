/*
 * Holds the app's version name and turns a three-part x.y.z name into one integer, so versions can
 * be compared as numbers. Malformed names throw ArgumentException.
 */
using System;
using System.Globalization;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// 版本号：Name 为三段式 x.y.z，Code = x*10000 + y*100 + z，便于按数值比较版本。
    /// </summary>
    public static class WinVersion
    {
        public const string Name = "1.0.379";

        /// <summary>由 Name 算出的数值版本号。</summary>
        public static int Code
        {
            get { return Encode(Name); }
        }

        /// <summary>major * 10000 + minor * 100 + revision</summary>
        public static int Encode(string versionName)
        {
            string trimmed = versionName == null ? "" : versionName.Trim();
            string[] parts = trimmed.Split('.');
            if (parts.Length != 3)
            {
                throw new ArgumentException("版本名必须是三段式 x.y.z：" + versionName);
            }
            int[] part = new int[3];
            for (int i = 0; i < 3; i++)
            {
                int value;
                // Each part must parse as an invariant-culture integer and be zero or more, so
                // "1.-1.0" or "1.a.0" throws.
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
                {
                    throw new ArgumentException("版本段必须是非负整数：" + versionName);
                }
                part[i] = value;
            }
            // For example, "1.0.379" gives 1*10000 + 0*100 + 379 = 10379. The order is kept only
            // while minor and revision stay below 100, since "1.2.100" and "1.3.0" both give
            // 10300.
            return part[0] * 10000 + part[1] * 100 + part[2];
        }
    }
}
