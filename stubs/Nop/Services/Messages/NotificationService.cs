// Stand-in of nopCommerce's notification service (Nop.Services.Messages): notifications kept in the request's TempData,
// so that they reach the page shown after a redirect.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Nop.Services.Messages;

/// <summary>Kind of a notification.</summary>
public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>A notification to show to the admin.</summary>
public class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    /// <summary>Whether the message is plain text to be HTML-encoded when shown.</summary>
    public bool Encode { get; set; } = true;
}

/// <summary>Collects notifications for the admin.</summary>
public interface INotificationService
{
    /// <summary>The notifications not shown yet, in order; reading them marks them shown.</summary>
    IList<NotifyData> Notifications { get; }

    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);
}

/// <summary>Notifications kept in TempData until a page shows them.</summary>
public class NotificationService : INotificationService
{
    public const string TempDataKey = "NopNotifications";

    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;
    protected readonly List<NotifyData> _outsideRequest = new();

    public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    protected virtual ITempDataDictionary TempData => _httpContextAccessor.HttpContext is { } context
        ? _tempDataDictionaryFactory.GetTempData(context)
        : null;

    public IList<NotifyData> Notifications => TempData is { } tempData
        ? JsonSerializer.Deserialize<List<NotifyData>>(tempData[TempDataKey] as string ?? "[]")
        : _outsideRequest;

    protected virtual void PrepareNotification(NotifyType type, string message, bool encode)
    {
        var notification = new NotifyData { Type = type, Message = message, Encode = encode };
        if (TempData is not { } tempData)
        {
            _outsideRequest.Add(notification);
            return;
        }
        var list = JsonSerializer.Deserialize<List<NotifyData>>(tempData.Peek(TempDataKey) as string ?? "[]");
        list.Add(notification);
        tempData[TempDataKey] = JsonSerializer.Serialize(list);
    }

    public virtual void SuccessNotification(string message, bool encode = true) => PrepareNotification(NotifyType.Success, message, encode);

    public virtual void WarningNotification(string message, bool encode = true) => PrepareNotification(NotifyType.Warning, message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => PrepareNotification(NotifyType.Error, message, encode);
}
