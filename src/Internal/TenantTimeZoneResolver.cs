/*
 * Picks a tenant's time zone by trying the named zone first, then a fixed offset, then UTC.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

internal static class TenantTimeZoneResolver
{
    public static TimeZoneInfo Resolve(ITenantSchedulingInfo tenant)
    {
        if (!string.IsNullOrWhiteSpace(tenant.TimeZoneId))
        {
            // An unknown or corrupt zone id falls through to the offset check instead of failing.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(tenant.TimeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                // Fall back to offset or UTC.
            }
            catch (InvalidTimeZoneException)
            {
                // Fall back to offset or UTC.
            }
        }

        if (tenant.TimeZoneOffsetSeconds is { } offsetSeconds)
        {
            var offset = TimeSpan.FromSeconds(offsetSeconds);
            // The custom zone has no adjustment rules, so there is no daylight saving; -18000
            // seconds gives id offset:-18000 and display name UTC-05:00, because the hh format
            // prints the magnitude only.
            return TimeZoneInfo.CreateCustomTimeZone(
                $"offset:{offsetSeconds}",
                offset,
                $"UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm}",
                null);
        }

        return TimeZoneInfo.Utc;
    }
}
