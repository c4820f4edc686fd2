/*
 * Lists the licence states, from none and pending through active to locked.
 */
namespace SecurityNotifications.Licensing;

public enum LicenseMode
{
    None,
    Pending,
    Trial,
    Active,
    PastDue,
    Limited,
    Locked,
}
