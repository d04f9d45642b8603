/*
 * Keeps recent notifications and an unread count; Update rewrites one notification by id through a
 * function and returns a bool, and reads are marked all at once, per id or per project.
 */
using Dallazo.Core.Notifications;

namespace Dallazo.Core.Abstractions;

public interface INotificationsService
{
    IReadOnlyList<Notification> Recent { get; }

    int UnreadCount { get; }

    Notification Publish(Notification notification);

    bool Update(Guid id, Func<Notification, Notification> updater);

    void MarkAllRead();

    void MarkRead(Guid id);

    void MarkReadForProject(Guid projectId);

    void Clear();

    event EventHandler? Changed;
}
