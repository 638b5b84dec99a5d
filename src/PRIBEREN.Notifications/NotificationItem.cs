/*
 * Immutable read model of one notification, filled by NotificationService.Map through init-only
 * properties, with its creation time always tagged as UTC.
 */
using System;

namespace PRIBEREN.Notifications;

public sealed class NotificationItem
{
    public long NotificationId { get; init; }
    public string Titulo { get; init; } = string.Empty;
    public string Mensaje { get; init; } = string.Empty;
    public string Modulo { get; init; } = string.Empty;
    /// <summary>
    /// An initializer that omits Tipo gets the Info type.
    /// </summary>
    public string Tipo { get; init; } = NotificationType.Info;
    public bool Leida { get; init; }
    public bool Archivada { get; init; }
    public DateTime FechaUtc { get; init; }
    public DateTime? FechaLecturaUtc { get; init; }
    public DateTime? FechaExpiracionUtc { get; init; }
}
