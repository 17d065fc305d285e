/*
 * Exercises the update panel against the Stub cloud server. Each test writes cloud settings for
 * that server's port before opening the window, then checks for, downloads or installs a release.
 * It reads the results from the message boxes Dialogs records and from the files left in app data.
 */
namespace CloudClient.Tests;

public class UpdateTests
{
    private static Form OpenRegistered(Stub cloud)
    {
        Ui.Register(cloud.Port);
        return Ui.Open();
    }

    /// <summary>
    /// Notes how many dialogs were seen before the click and waits for one more, so each call
    /// returns the message that this click raised.
    /// </summary>
    private static string Answer(Form window, Dialogs dialogs, string button)
    {
        int seen = dialogs.Seen.Count;
        Ui.Click(window, button);
        Ui.WaitFor(() => dialogs.Seen.Count > seen, "the answer to " + button);
        return dialogs.Seen.Last();
    }

    [Fact]
    public void CheckOffersTheChannelsNewestReleaseOrSaysUpToDate()
    {
        Ui.Run(() =>
        {
            using var cloud = Stub.Cloud();
            var window = OpenRegistered(cloud);
            using var dialogs = new Dialogs();

            Assert.Equal("Update Available: Update 1.1.0 is available on the stable channel.", Answer(window, dialogs, "checkUpdateBtn"));
            Assert.Equal("Stable release 1.1.0: faster tag discovery.", Ui.Text(window, "notesBox"));
            Assert.Equal("1.1.0", Ui.Text(window, "latestVersionValue"));
            Assert.True(Ui.Find<Button>(window, "downloadUpdateBtn").Enabled);

            // Switching the channel changes which release the next check offers.
            Ui.Find<ComboBox>(window, "channelCombo").SelectedItem = "beta";
            Assert.Equal("Update Available: Update 1.2.0 is available on the beta channel.", Answer(window, dialogs, "checkUpdateBtn"));

            // Edits the served beta release down to 0.9.0, older than this client, so the check
            // finds nothing newer.
            cloud.Edit("\"version\": \"1.2.0\"", "\"version\": \"0.9.0\"");
            Assert.Equal("Up To Date: This client is already on the latest approved version.", Answer(window, dialogs, "checkUpdateBtn"));
            Assert.False(Ui.Find<Button>(window, "downloadUpdateBtn").Enabled);

            // Stopping the server mid-test makes the next check fail; the using block's later
            // Dispose finds the process already exited.
            cloud.Dispose();
            Assert.StartsWith("Update Check Error: Update check failed: ", Answer(window, dialogs, "checkUpdateBtn"));
            Assert.StartsWith("[WARN] Update check failed: ", Ui.Text(window, "updateStatusValue"));
        });
    }

    [Fact]
    public void DownloadSavesAVerifiedInstallerAndRefusesATamperedOne()
    {
        Ui.Run(() =>
        {
            using var cloud = Stub.Cloud();
            var window = OpenRegistered(cloud);
            using var dialogs = new Dialogs();
            Answer(window, dialogs, "checkUpdateBtn");

            string saved = Path.Combine(Ui.AppData, "Updates", "CloudClient-1.1.0.msi");
            Assert.StartsWith("Download Complete: Update downloaded and verified successfully.", Answer(window, dialogs, "downloadUpdateBtn"));
            Assert.Equal(File.ReadAllText(Path.Combine(Ui.Home, "installers", "CloudClient-1.1.0.msi")), File.ReadAllText(saved));
            Assert.True(Ui.Find<Button>(window, "installUpdateBtn").Enabled);

            // Overwriting the served installer makes its content no longer match its expected
            // SHA-256, so the download is refused and the saved file removed.
            File.WriteAllText(Path.Combine(Ui.Home, "installers", "CloudClient-1.1.0.msi"), "tampered");
            Assert.StartsWith("Download Error: Failed to download update: The installer's SHA-256 does not match", Answer(window, dialogs, "downloadUpdateBtn"));
            Assert.False(File.Exists(saved));
        });
    }

    [Fact]
    public void InstallStartsWindowsInstallerSilentlyAndClosesTheWindow()
    {
        Ui.Run(() =>
        {
            using var cloud = Stub.Cloud();
            var window = OpenRegistered(cloud);
            // Answers in order: OK for the check and download messages, then Yes to confirm the
            // install.
            using var dialogs = new Dialogs("OK", "OK", "Yes");
            Answer(window, dialogs, "checkUpdateBtn");
            Answer(window, dialogs, "downloadUpdateBtn");

            Ui.Click(window, "installUpdateBtn");
            Ui.WaitFor(() => !window.Visible, "the window to close");
            string saved = Path.Combine(Ui.AppData, "Updates", "CloudClient-1.1.0.msi");
            string log = Path.Combine(Ui.Home, "stub.log");
            // The stub msiexec program logs its command line; the install must pass the saved
            // installer path with /qn /norestart.
            Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains($"msiexec.exe /i {saved} /qn /norestart"), "the installer start");
        });
    }
}
