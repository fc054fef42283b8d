using System.Globalization;

namespace Rtk.NicState.Json;

public static class UtcStamp
{
    /// <summary>UTC の ISO 8601、ミリ秒まで（yyyy-MM-ddTHH:mm:ss.fffZ）。</summary>
    public static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
