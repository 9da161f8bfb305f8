using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class AccountTests
{
    [Fact]
    public void SmokeTestPasses()
    {
        // Starts the built executable directly with the smoke-test switch and no shell.
        using (Process smoke = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FutDetect.exe"), "--smoke-test") { UseShellExecute = false }))
        {
            // WaitForExit returns false after 60 seconds, so a hung run fails here instead of
            // blocking the suite.
            Assert.True(smoke.WaitForExit(60000), "The smoke test did not end");
            Assert.Equal(0, smoke.ExitCode);
        }
    }

    [Fact]
    public void SignUpAsksForConfirmationThenReportsTheExistingAccount()
    {
        Form app = Desktop.NewApp();
        Type windowType = Desktop.App.GetNestedType("AccountWindow", BindingFlags.NonPublic);
        // Binds the dashboard's private UpdateAccount as the window's submit delegate, so its
        // clicks go through the same account code as the dashboard.
        Func<string, string, string, Task<string>> submit = (Func<string, string, string, Task<string>>)Delegate.CreateDelegate(typeof(Func<string, string, string, Task<string>>), app, Desktop.App.GetMethod("UpdateAccount", BindingFlags.Instance | BindingFlags.NonPublic));
        // The window is built on the UI thread with that delegate and an empty string as its
        // second argument.
        Form window = Desktop.Run(delegate { Form created = (Form)Activator.CreateInstance(windowType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { submit, "" }, null); created.Show(); return created; });
        // Both passes submit the same test credentials, so the second sign-up hits the server's
        // existing-account error.
        foreach (string expected in new[] { "Confirm your email, then sign in to start your trial.", "An account already exists for this email. Sign in instead." })
        {
            Desktop.Run(delegate { Desktop.Call(window, "SetMode", true); Desktop.Call(window, "EnterTestCredentials", true); ((Button)window.AcceptButton).PerformClick(); });
            // The reply arrives asynchronously, so the message label is polled rather than read
            // once.
            Desktop.Until(delegate { return Desktop.Text(window, "message") == expected; }, expected);
            // Both replies return the window to sign-in mode.
            Assert.Equal("Sign in", Desktop.Text(window, "primary"));
        }
        Desktop.Run(delegate { window.Dispose(); app.Dispose(); });
    }

    [Fact]
    public void SignInRefusesAWrongPasswordAndShowsTheRefusedLicence()
    {
        Form app = Desktop.NewApp();
        // The sign-up result is ignored; only the account it creates matters.
        Desktop.Call(app, "UpdateAccount", "signup", "signin@example.com", "right-password");
        Assert.Equal("Incorrect email or password.", Desktop.Call(app, "UpdateAccount", "signin", "signin@example.com", "wrong-password"));
        Assert.False((bool)Desktop.Get(app, "accountVerified"));
        // A null result from UpdateAccount means the sign-in succeeded.
        Assert.Null(Desktop.Call(app, "UpdateAccount", "signin", "signin@example.com", "right-password"));
        Assert.True((bool)Desktop.Get(app, "accountVerified"));
        Assert.Equal("signin@example.com", Desktop.Text(app, "profileEmail"));
        // The stand-in's licence always refuses, so the widget stays locked.
        Assert.Equal("This PC’s 24-hour trial has ended.", Desktop.Text(app, "access"));
        // Enabled is read through Run so the control is touched only on its UI thread.
        Assert.False(Desktop.Run(delegate { return ((Button)Desktop.Get(app, "toggle")).Enabled; }));
        Desktop.Run(app.Dispose);
    }

    [Fact]
    public void AStoredTokenIsRestoredAtStartAndAnUnknownOneSignsOut()
    {
        // SignedIn writes session.txt in the shared profile, and the next dashboard restores from
        // that file.
        Desktop.Run(Desktop.SignedIn("restore@example.com").Dispose);
        Form restored = Desktop.NewApp();
        Desktop.Call(restored, "RestoreSession");
        Assert.True((bool)Desktop.Get(restored, "accountVerified"));
        Assert.Equal("restore@example.com", Desktop.Text(restored, "profileEmail"));
        ((AccountClient)Desktop.Get(restored, "accounts")).SaveToken("unknown-token");
        Form refused = Desktop.NewApp();
        Desktop.Call(refused, "RestoreSession");
        Assert.Null(Desktop.Get(refused, "sessionToken"));
        Assert.False(File.Exists(Path.Combine(Desktop.Profile, "session.txt")));
        Assert.Equal("Sign in to use the widget.", Desktop.Text(refused, "access"));
        Desktop.Run(delegate { restored.Dispose(); refused.Dispose(); });
    }

    [Fact]
    public void SignOutEndsTheSessionAndReopensTheAccountWindow()
    {
        Form app = Desktop.SignedIn("signout@example.com");
        string token = (string)Desktop.Get(app, "sessionToken");
        Assert.Null(Desktop.Call(app, "UpdateAccount", "signout", null, null));
        Assert.False(File.Exists(Path.Combine(Desktop.Profile, "session.txt")));
        // The old token now gets a 401, and because a token was sent, Send marks the session
        // invalid.
        Assert.True(Desktop.Wait(((AccountClient)Desktop.Get(app, "accounts")).Send("session", null, null, token)).InvalidSession);
        Desktop.Until(delegate { return Desktop.Get(app, "currentAccountWindow") != null; }, "the account window");
        // Closing it without signing in quits the app.
        Desktop.Run(((Form)Desktop.Get(app, "currentAccountWindow")).Close);
        Desktop.Until(delegate { return app.IsDisposed; }, "the app to close");
    }

    [Fact]
    public void APasswordIsResetByCodeAndByLink()
    {
        Form app = Desktop.SignedIn("reset@example.com");
        TextWriter console = Console.Out; StringWriter mail = new StringWriter(); Console.SetOut(mail);
        try
        {
            foreach (bool byLink in new[] { false, true })
            {
                Assert.Equal(200, Desktop.Wait(AccountClient.RequestPasswordReset("reset@example.com")).HttpStatus);
                Match sent = Regex.Match(mail.ToString(), @"Your code is (\d{6})\. Reset link: (\S+)");
                // Server codes are six digits, so "000000x" can never match and gives 403.
                Assert.Equal(403, Desktop.Wait(AccountClient.VerifyPasswordReset("reset@example.com", "000000x")).HttpStatus);
                // The first pass sends the bare code and the second sends the link, whose code
                // VerifyPasswordReset extracts from the query.
                AuthReply verified = Desktop.Wait(AccountClient.VerifyPasswordReset("reset@example.com", sent.Groups[byLink ? 2 : 1].Value));
                Assert.Equal("reset@example.com", verified.user.email);
                Assert.Equal(200, Desktop.Wait(AccountClient.UpdateRecoveredPassword(byLink ? "link-password" : "code-password", verified.access_token)).HttpStatus);
                // Clearing the captured mail makes the next match find the new code, not the first
                // one.
                mail.GetStringBuilder().Clear();
            }
        }
        finally { Console.SetOut(console); }
        // The second pass replaced code-password with link-password, so only the latter signs in.
        Assert.Equal("Incorrect email or password.", Desktop.Call(app, "UpdateAccount", "signin", "reset@example.com", "code-password"));
        Assert.Null(Desktop.Call(app, "UpdateAccount", "signin", "reset@example.com", "link-password"));
        Desktop.Run(app.Dispose);
    }

    [Fact]
    public void CheckoutWaitsUntilTheOrderIsPaid()
    {
        Form app = Desktop.SignedIn("checkout@example.com");
        AccountClient accounts = (AccountClient)Desktop.Get(app, "accounts");
        // "decade" is not one of the server's plans, so its 400 error text is read into the error
        // field.
        Assert.Equal("Unknown plan.", Desktop.Wait(accounts.Checkout("create", "decade", null)).error);
        CheckoutReply order = Desktop.Wait(accounts.Checkout("create", "month", null));
        Assert.Equal("https://nowpayments.io/payment/?iid=" + order.id, order.invoice_url);
        Assert.Equal("waiting", Desktop.Wait(accounts.Checkout("status", null, order.id)).status);
        // Marks the order paid inside this process, since no route on the server does so.
        Desktop.Server.MarkPaid(order.id);
        Assert.Equal("paid", Desktop.Wait(accounts.Checkout("status", null, order.id)).status);
        Desktop.Run(app.Dispose);
    }

    [Fact]
    public void ATestPassIsOfferedOnlyWhenGiven()
    {
        Form app = Desktop.SignedIn("testpass@example.com");
        AccountClient accounts = (AccountClient)Desktop.Get(app, "accounts");
        Assert.Equal("unavailable", Desktop.Wait(accounts.BetaPass(false)).status);
        // Activating with nothing offered gives 403 with this text; after one activation the offer
        // is gone again.
        Assert.Equal("No test pass is available for this account.", Desktop.Wait(accounts.BetaPass(true)).error);
        Desktop.Server.OfferTestPass("testpass@example.com");
        Assert.Equal("available", Desktop.Wait(accounts.BetaPass(false)).status);
        Assert.Equal("activated", Desktop.Wait(accounts.BetaPass(true)).status);
        Desktop.Run(app.Dispose);
    }
}
