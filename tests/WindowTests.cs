/*
 * Checks the main window without any server: that the navigation buttons swap the two panels, that
 * saved connection settings reach a new window, and that the status strip fills its four items
 * after the first periodic check.
 */
using AlvaTix.CloudClient.Forms;

namespace CloudClient.Tests;

public class WindowTests
{
    [Fact]
    public void NavigationSwitchesBetweenDashboardAndAdvancedConfiguration()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            var advanced = Ui.Find<Control>(window, "advancedConfigPanel");
            var dashboard = Ui.Find<Control>(window, "operatorDashboardPanel");
            Assert.True(advanced.Visible);
            Assert.False(dashboard.Visible);

            Ui.Click(window, "dashboardNavBtn");
            Assert.True(dashboard.Visible);
            Assert.False(advanced.Visible);

            Ui.Click(window, "advancedNavBtn");
            Assert.True(advanced.Visible);
            Assert.False(dashboard.Visible);
        });
    }

    [Fact]
    public void SaveWritesTheSettingsAndANewWindowLoadsThem()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            // Index 1 of the auth box is certificate security, which the reopened window shows in
            // its permissions panel.
            Ui.Find<ComboBox>(window, "serverCombo").Text = "opc.tcp://127.0.0.1:4841 [Line 2]";
            Ui.Find<ComboBox>(window, "authCombo").SelectedIndex = 1;
            Ui.Click(window, "saveBtn");
            Assert.Contains("[OK] Connection settings saved", Ui.Text(window, "statusLogBox"));
            // Closing the first window before opening a second shows the settings came from the
            // saved file.
            window.Close();

            var reopened = Ui.Open();
            Assert.Equal("opc.tcp://127.0.0.1:4841 [Line 2]", Ui.Text(reopened, "serverCombo"));
            Assert.Equal("Certificate Security (Mutual Auth)", Ui.Text(reopened, "permOpcAuthVal"));
        });
    }

    [Fact]
    public void StatusStripShowsTheOpcInternetAndBackendStatesWithTheCheckTime()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            var strip = Ui.Find<StatusStrip>(window, "statusStrip");
            // Item 3 reads "Last Check: -" until the first check completes.
            Ui.WaitFor(() => strip.Items[3].Text.StartsWith("Last Check: ") && strip.Items[3].Text != "Last Check: -", "the first check");
            Assert.Equal("OPC UA: Disconnected", strip.Items[0].Text);
            Assert.StartsWith("Internet: ", strip.Items[1].Text);
            Assert.Equal("Backend: Disconnected", strip.Items[2].Text);
        });
    }
}
