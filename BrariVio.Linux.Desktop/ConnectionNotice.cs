/*
 * Carries one notification's cue, title and body from state tracking to delivery.
 */
using BrariVio.Desktop;

namespace BrariVio.Linux.Desktop;

internal sealed record ConnectionNotice(NotificationCue Cue, string Title, string Body);
