/*
 * Severities rise in declared order, from Info lowest to Critical highest.
 */
namespace SecurityNotifications.Core;

public enum Severity
{
    Info,
    Medium,
    High,
    Critical,
}
