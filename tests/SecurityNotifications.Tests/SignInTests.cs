/*
 * Checks the sign-in rules through the engine alone. The first test also goes through the
 * dispatcher, which delivers alerts to the activity-log channel and stores them. Failed builds a
 * failed sign-in at T0 plus the given minutes.
 */
using SecurityNotifications.Core;

namespace SecurityNotifications.Tests;

public class SignInTests
{
    private static SecurityEvent Failed(string user, string ip, int minute) =>
        new() { Kind = EventKind.LoginFailed, UserName = user, Ip = ip, At = Wiring.T0.AddMinutes(minute) };

    [Fact]
    public async Task FailuresThenSuccessRaiseBruteForceAndSignInAfterFailuresSentAndKept()
    {
        var w = new Wiring();
        w.Settings.BruteForceFailures = 3;
        w.Settings.SuccessAfterFailures = 3;
        Assert.Empty(await w.Handle(Failed("alice", "203.0.113.5", 0)));
        Assert.Empty(await w.Handle(Failed("alice", "203.0.113.5", 1)));
        // The third failure for one user from one address meets BruteForceFailures = 3 and raises
        // R1.
        Assert.Equal("R1", Assert.Single(await w.Handle(Failed("alice", "203.0.113.5", 2))).Rule);

        var success = await w.Handle(new SecurityEvent
        {
            Kind = EventKind.LoginSucceeded, UserId = "u1", UserName = "alice", Ip = "203.0.113.5", At = Wiring.T0.AddMinutes(3),
        });

        // A success after three failures raises R3 as Critical, delivered to the activity channel.
        // Sent and the store then hold both R1 and R3, in that order.
        var r3 = Assert.Single(success, a => a.Rule == "R3");
        Assert.Equal(Severity.Critical, r3.Severity);
        Assert.Contains("activity", r3.Delivered);
        Assert.Contains(w.Sent, s => s.Title.Contains("Brute-force attack from 203.0.113.5", StringComparison.Ordinal));
        Assert.Contains(w.Sent, s => s.Title.Contains("after 3 wrong passwords: alice", StringComparison.Ordinal));
        Assert.Equal(["R1", "R3"], w.Store.Snapshot().Select(a => a.Rule).ToArray());
    }

    [Fact]
    public void BruteForceCountsOnlyFailuresInsideTheWindow()
    {
        var w = new Wiring();
        w.Settings.BruteForceFailures = 3;
        w.Settings.BruteForceWindowMinutes = 10;
        w.Process(Failed("a", "198.51.100.1", 0));
        w.Process(Failed("a", "198.51.100.1", 11));
        // At minute 12 the 10-minute window holds only the failures at 11 and 12, since minute 0
        // has aged out; minute 13 makes three.
        Assert.Empty(w.Process(Failed("a", "198.51.100.1", 12)));
        Assert.Single(w.Process(Failed("a", "198.51.100.1", 13)), a => a.Rule == "R1");
    }

    [Fact]
    public void SprayingNeedsTheConfiguredNumberOfDistinctAccounts()
    {
        var w = new Wiring();
        w.Settings.SprayingAccounts = 3;
        w.Process(Failed("a", "198.51.100.2", 0));
        // Names are compared ignoring case, so "a" and "A" count as one account and "c" is the
        // third.
        w.Process(Failed("A", "198.51.100.2", 1));
        Assert.DoesNotContain(w.Process(Failed("b", "198.51.100.2", 2)), a => a.Rule == "R2");
        var r2 = Assert.Single(w.Process(Failed("c", "198.51.100.2", 3)), a => a.Rule == "R2");
        Assert.Contains("3 different accounts", r2.Detail, StringComparison.Ordinal);
    }

    [Fact]
    public void AddressFailuresDoNotImplicateALocalSignIn()
    {
        var w = new Wiring();
        w.Settings.SuccessAfterFailures = 2;
        w.Process(Failed("guest", "192.168.1.9", 0));
        w.Process(Failed("guest", "192.168.1.9", 1));
        // The failures were for guest and the success is bob's, so R3 follows the address. A local
        // success from that address raises nothing, while the same success from outside does.
        var success = new SecurityEvent { Kind = EventKind.LoginSucceeded, UserId = "u2", UserName = "bob", Ip = "192.168.1.9", IsLocal = true, At = Wiring.T0.AddMinutes(2) };
        Assert.DoesNotContain(w.Process(success), a => a.Rule == "R3");
        success.IsLocal = false;
        Assert.Contains(w.Process(success), a => a.Rule == "R3");
    }

    [Fact]
    public void LockedAccountIsReported()
    {
        var w = new Wiring();
        var alert = Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.UserLockedOut, UserId = "u3", UserName = "carol" }));
        Assert.Equal(("R4", Severity.Medium), (alert.Rule, alert.Severity));
    }
}
