// Stand-in for the Registration plugin's e-mail bridge, the only member Security Notifications
// calls (by reflection). Each message is written as an .eml file into a pickup folder.
using System.Net.Mail;
using System.Text;

namespace Registration.Integration;

public static class RegistrationBridge
{
    /// <summary>Pickup folder the host sets under its data folder; null means no mail is configured.</summary>
    public static string? PickupDirectory { get; set; }

    public static async Task<bool> SendEmailAsync(string to, string subject, string body)
    {
        if (string.IsNullOrEmpty(PickupDirectory))
        {
            return false;
        }

        Directory.CreateDirectory(PickupDirectory);
        using var message = new MailMessage("registration@localhost", to, subject, body)
        {
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8,
        };
        using var client = new SmtpClient
        {
            DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
            PickupDirectoryLocation = PickupDirectory,
        };
        await client.SendMailAsync(message).ConfigureAwait(false);
        return true;
    }
}
