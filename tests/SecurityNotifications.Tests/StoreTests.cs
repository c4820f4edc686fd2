/*
 * Checks that Store keeps alerts, account histories and secrets across a restart, simulated by
 * opening a fresh Store on the same folder. Open pairs each Store with a SecretStore over that
 * folder.
 */
using SecurityNotifications.Core;
using SecurityNotifications.Vault;

namespace SecurityNotifications.Tests;

public class StoreTests
{
    private static Store Open(string folder) => new(folder, new SecretStore(folder, "server-id", "securitynotifications"));

    [Fact]
    public void HistoryKeepsTheNewestWithinTheLimitAcrossARestart()
    {
        var folder = Temp.Folder();
        var store = Open(folder);
        store.AddAlerts([new Alert { Title = "1" }, new Alert { Title = "2" }], 3);
        store.AddAlerts([new Alert { Title = "3" }, new Alert { Title = "4" }], 3);
        // With a limit of 3 the oldest alert "1" is dropped, and the reopened store reads the same
        // three.
        Assert.Equal(["2", "3", "4"], Open(folder).Snapshot().Select(a => a.Title).ToArray());

        // Snapshot returns a copy, so clearing it leaves the store's three alerts.
        store.Snapshot().Clear();
        Assert.Equal(3, store.Snapshot().Count);
        store.ClearAlerts();
        Assert.Empty(Open(folder).Snapshot());
    }

    [Fact]
    public void AccountsSurviveARestartWithKeysIgnoringCase()
    {
        var folder = Temp.Folder();
        var history = new AccountHistory { UserId = "AbC", Logins = 2 };
        history.Countries["DE"] = Wiring.T0;
        Open(folder).SaveAccounts(new Dictionary<string, AccountHistory> { ["AbC"] = history });

        var read = Open(folder).LoadAccounts();
        // After reloading, both the account key and the country key are found in lowercase, so
        // lookups ignore case.
        Assert.Equal(2, read["abc"].Logins);
        Assert.True(read["abc"].Countries.ContainsKey("de"));
    }

    [Fact]
    public void SecretsAreEncryptedOnDiskAndReadBack()
    {
        var folder = Temp.Folder();
        Open(folder).SaveSecrets(new Secrets { TelegramBotToken = "123456:secret-token", WebhookUrl = "https://hooks.example/abc" });

        var disk = File.ReadAllText(Path.Combine(folder, SecretStore.FileName));
        Assert.DoesNotContain("secret-token", disk, StringComparison.Ordinal);
        Assert.DoesNotContain("hooks.example", disk, StringComparison.Ordinal);
        var read = Open(folder).LoadSecrets();
        // A secret that was never saved reads back as an empty string.
        Assert.Equal(("123456:secret-token", "https://hooks.example/abc", string.Empty), (read.TelegramBotToken, read.WebhookUrl, read.SmtpPassword));

        read.WebhookUrl = string.Empty;
        Open(folder).SaveSecrets(read);
        // Saving an emptied value clears only that secret, and the bot token stays.
        Assert.Equal(string.Empty, Open(folder).LoadSecrets().WebhookUrl);
        Assert.Equal("123456:secret-token", Open(folder).LoadSecrets().TelegramBotToken);
    }
}
