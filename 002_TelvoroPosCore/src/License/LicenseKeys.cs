/*
 * Declares a constant license key string and the license states: trial and licensed, each with an
 * expired form, and revoked.
 */
#nullable enable
namespace Telvoro.Pos.Core.License
{
    public static class LicenseKeys
    {
        public const string PublicKeyB64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1fkkWyXWqVdGt6iik60eIhasM+00plv6tW/xWMa8QXK1efL1aDYwKpuKUsUWaekLrGdrMEncHom5Wq215hdV1xrwleAKDPWOgTwdA8B2+FmkWkJQfpmSnyAuQtpUecM16MAZcLd+Ec7ljlg3od+6DAoGrFE85A31JBngJhZQ7LpHXIADxgQhylxR1swlkSWRstNzPfyg9+mtB0FEj0PCq0Z32WxNeLTsAW8GOoj9JTUvsBQnbEVxrw8pOeyq50upzPYxmvKf3HZOowMBzz9nyDLnnYQPavoIJeP1i7u0bAAYULcmk/NycOiuFkKdDu2PDJtpC7URH8dRKbP+1ve87QIDAQAB";
    }

    /// <summary>
    /// Members are numbered from zero in declared order, so reordering them changes their
    /// underlying values.
    /// </summary>
    public enum LicenseStatus
    {
        TRIAL,
        TRIAL_EXPIRED,
        LICENSED,
        LICENSED_EXPIRED,
        REVOKED
    }
}
