using System;
using SPA_API;

//Admin command to clear one cache by key or clear whole cache without providing key
public record ClearCacheCommand(string action, string key);

/// <summary>
/// Data is cast to Notification when nType is NotificationType.Notification, so that pairing must
/// hold.
/// </summary>
public record Notification<T>(NotificationType nType, T Data);

public class Notification
{
    public DateTime notificationTime { get; set; }
    public Notification(RecepientType rType, string receient, string message, object data)
    {
        this.rType = rType;
        this.receient = receient;
        this.message = message;
        this.data = data;
        // Stamped once at construction, in UTC, not when the notification is saved or sent.
        notificationTime = DateTime.UtcNow;
    }
    public RecepientType rType { get; set; }
    public string receient { get; set; }
    public string message { get; set; }
    public object data { get; set; }
}
