/*
 * Small helpers for Unix times, tolerant JSON reading and comma-joined text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DM2WebLib.Utils
{
    public static class Utilities
    {
        public static long getUnixTimeFromDateTime(DateTime time)
        {
            // Local and unspecified times are converted to UTC first, so a UTC time one minute
            // after the epoch gives 60.
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Deserializes a json string, default value when it is not valid json of that type
        /// </summary>
        public static T DeserializeJson<T>(this string json)
        {
            try
            {
                // IncludeFields is needed because the message classes use public fields. Only
                // JsonException is caught, so other failures propagate.
                return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
            }
            catch (JsonException)
            {
                return default(T);
            }
        }

        public static string ToCsv<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            // Values are joined as given, with no quoting, and no items give an empty string.
            return string.Join(",", items.Select(selector));
        }
    }
}
