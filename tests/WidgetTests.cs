/*
 * Drives the dashboard's hotkey and widget: saving a chosen key, toggling the widget with a hotkey
 * message, passing an opponent through the ScoutBridge program by appending to its opponents.txt,
 * and reporting a missing bridge. Access is granted by setting private fields or calling SetAccess
 * directly, with no sign-in.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class WidgetTests
{
    /// <summary>
    /// The bridge program and its opponents.txt sit in a ScoutBridge folder beside the test
    /// assembly.
    /// </summary>
    private static readonly string Bridge = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScoutBridge");

    [Fact]
    public void APickedKeyIsSavedAndTheHotkeyMessageTogglesTheWidget()
    {
        Form app = Desktop.NewApp();
        // What the key list's SelectionChangeCommitted handler does with a user's choice.
        Desktop.Run(delegate { ((ComboBox)Desktop.Get(app, "keys")).SelectedItem = Keys.F7; Desktop.Call(app, "ChangeKey", Keys.F7, true); });
        Assert.Equal("Ctrl + Shift + F7 shows or hides the widget.", Desktop.Text(app, "status"));
        // A second dashboard reads the key back, which shows the choice was saved.
        Assert.Equal(Keys.F7, Desktop.Call(Desktop.NewApp(), "ReadKey"));
        // Access granted as the smoke test grants it; the hotkey message then shows and hides the widget.
        Desktop.Set(app, "signedIn", true); Desktop.Set(app, "accessExpiry", DateTimeOffset.UtcNow.AddMinutes(1));
        Form widget = (Form)Desktop.Get(app, "widget");
        foreach (bool shown in new[] { true, false })
        {
            // 0x0312 is the Windows WM_HOTKEY message; the first delivery shows the widget and the
            // second hides it.
            Desktop.Call(app, "WndProc", Message.Create(app.Handle, 0x0312, (IntPtr)1, IntPtr.Zero));
            Assert.Equal(shown, Desktop.Run(delegate { return widget.Visible; }));
        }
        Desktop.Run(app.Close);
    }

    [Fact]
    public void AnOpponentInTheCacheReachesTheWidgetThroughTheBridge()
    {
        Form app = Desktop.NewApp();
        Form widget = (Form)Desktop.Get(app, "widget");
        Desktop.Set(app, "accessExpiry", DateTimeOffset.UtcNow.AddMinutes(1));
        Desktop.Call(app, "SetAccess", true, "Paid subscription active");
        Desktop.Until(delegate { return Desktop.Text(widget, "feed") == "Waiting for the next opponent"; }, "the bridge");
        // The newline matters, because the bridge reports a line only once it is complete.
        File.AppendAllText(Path.Combine(Bridge, "opponents.txt"), "Xbox\n");
        Desktop.Until(delegate { return Desktop.Text(widget, "platform") == "Xbox"; }, "the opponent");
        Assert.Equal(Color.FromArgb(226, 255, 0), Desktop.Run(delegate { return ((Label)Desktop.Get(widget, "platform")).ForeColor; }));
        Desktop.Until(delegate { return Desktop.Text(widget, "feed").StartsWith("Recent opponent  •  Detected ", StringComparison.Ordinal); }, "the opponent's age");
        ((Process)Desktop.Get(app, "scout")).Kill();
        Desktop.Until(delegate { return Desktop.Text(widget, "feed") == "Scout stopped. Sign in again to reconnect."; }, "the bridge to stop");
        Desktop.Run(app.Close);
    }

    [Fact]
    public void AMissingBridgeIsReported()
    {
        Form app = Desktop.NewApp();
        // Moving the folder away makes starting the bridge fail, and finally restores it for the
        // other tests.
        Directory.Move(Bridge, Bridge + ".moved");
        try { Desktop.Call(app, "SetAccess", true, "Paid subscription active"); }
        finally { Directory.Move(Bridge + ".moved", Bridge); }
        Assert.Equal("Scout component is missing", Desktop.Text(Desktop.Get(app, "widget"), "feed"));
        Desktop.Run(app.Close);
    }
}
