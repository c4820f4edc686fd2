using System.Security;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Licensing;

/// <summary>
/// Poarta licenței: folosirea completă e permisă doar cât timp serverul de licențe a spus Trial,
/// Active sau PastDue în rularea aceasta.
/// </summary>
public static class LicenseGate
{
    /// <summary>Set by the entry point.</summary>
    public static LicenseClient? Client { get; set; }

    public static bool AllowsFull => Client?.State.Mode is LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue;

    /// <summary>A sentence for the mode, followed by the server's reason when it gave one.</summary>
    public static string Reason
    {
        get
        {
            var state = Client?.State;
            var sentence = state?.Mode switch
            {
                LicenseMode.Trial => Localizer.T("Perioadă de probă.", "Trial period."),
                LicenseMode.Active => Localizer.T("Licență activă.", "Licence active."),
                LicenseMode.PastDue => Localizer.T("Plata licenței e restantă.", "The licence payment is past due."),
                LicenseMode.Limited => Localizer.T("Licența permite doar folosirea limitată.", "The licence allows limited use only."),
                LicenseMode.Locked => Localizer.T("Licența a fost refuzată.", "The licence was refused."),
                LicenseMode.Pending => Localizer.T("Licența nu a fost încă verificată.", "The licence has not been checked yet."),
                _ => Localizer.T("Nu există licență.", "There is no licence."),
            };
            return string.IsNullOrWhiteSpace(state?.Reason) ? sentence : sentence + " " + state.Reason;
        }
    }

    /// <summary>Throws unless full use is allowed; Jellyfin answers 403 to it.</summary>
    public static void Require()
    {
        if (!AllowsFull)
        {
            throw new SecurityException(Reason);
        }
    }
}
