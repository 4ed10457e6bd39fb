/*
 * Severity levels a notification can carry.
 */
using TortaRio.Services;

namespace TortaRio.Services;

public enum NotificationType { Info, Success, Warning, Error }
