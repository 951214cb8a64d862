/*
 * Message-only exception thrown for rejected codes and failed license server calls.
 */
using System;

namespace Telvoro.Pos.Core.License
{
    /// <summary>授权码 / 重置码校验不通过；Message 直接展示给用户。</summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }
}
