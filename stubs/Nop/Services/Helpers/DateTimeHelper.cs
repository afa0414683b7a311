// Stand-in of nopCommerce's date/time helper (Nop.Services.Helpers): conversions between UTC and the store's time zone.
using Nop.Services.Configuration;

namespace Nop.Services.Helpers;

/// <summary>Converts between UTC and the admin's time zone.</summary>
public interface IDateTimeHelper
{
    /// <summary>The time zone of the current admin: the store's time zone, else the server's.</summary>
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();

    /// <summary>The time in the current time zone.</summary>
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);

    /// <summary>The UTC time of a time given in the source time zone.</summary>
    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

/// <summary>Date/time helper; the store's time zone is the setting <see cref="DefaultStoreTimeZoneSettingName"/>.</summary>
public class DateTimeHelper : IDateTimeHelper
{
    /// <summary>Key of the setting that holds the store's time zone id.</summary>
    public static string DefaultStoreTimeZoneSettingName => "datetimesettings.defaultstoretimezoneid";

    protected readonly ISettingService _settingService;

    public DateTimeHelper(ISettingService settingService)
    {
        _settingService = settingService;
    }

    public virtual async Task<TimeZoneInfo> GetCurrentTimeZoneAsync()
    {
        var timeZoneId = await _settingService.GetSettingByKeyAsync<string>(DefaultStoreTimeZoneSettingName);

        if (!string.IsNullOrEmpty(timeZoneId) && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var timeZone))
            return timeZone;

        return TimeZoneInfo.Local;
    }

    public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        if (sourceDateTimeKind == DateTimeKind.Local && TimeZoneInfo.Local.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTime(dt, await GetCurrentTimeZoneAsync());
    }

    public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        if (sourceTimeZone.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}
