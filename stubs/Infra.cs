// Stand-in for the host scanner's guard and string helpers (Peldera.Infra); the host program is not part of this module.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.Infra;

public static class Ensure
{
    public static void NotNullOrWhitespace(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} must not be null or whitespace", name);
        }
    }

    public static void NotNullOrEmpty(string name, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException($"{name} must not be null or empty", name);
        }
    }

    public static void That(string message, bool condition)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}

public static class Extensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

    public static bool IsNullOrWhitespace(this string value) => string.IsNullOrWhiteSpace(value);

    public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();
}
