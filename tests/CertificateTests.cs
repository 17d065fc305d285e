/*
 * UI tests of the certificate page cover generating a client certificate and checking the saved
 * PFX and the labels, exporting its DER, showing its details, deleting it, and handing a trust
 * script to PowerShell. They also connect with certificate auth, which is expected to be refused
 * until the DER is copied into a trusted folder. Each test gives Dialogs its answers in order and
 * checks the message texts recorded in Dialogs.Seen.
 */
using System.Security.Cryptography.X509Certificates;

namespace CloudClient.Tests;

public class CertificateTests
{
    /// <summary>
    /// This is where the tests expect the generated certificate. Export, view and delete are all
    /// checked against this file.
    /// </summary>
    private static string Pfx => Path.Combine(Ui.AppData, "Certificates", "AlvaTixClient.pfx");

    /// <summary>
    /// This opens the saved PFX with the password the tests expect to protect it; each caller
    /// disposes the result.
    /// </summary>
    private static X509Certificate2 Saved() => new(Pfx, "CERTIFICATE_PASSWORD_PLACEHOLDER");

    /// <summary>
    /// This is shared setup. Two dialogs are expected: a confirmation answered Yes, then the
    /// success message, whose text is read from the second entry.
    /// </summary>
    private static void Generate(Form window)
    {
        using var dialogs = new Dialogs("Yes", "OK");
        Ui.Click(window, "genCertBtn");
        // The wait ends once both dialogs are recorded, so callers read the PFX only after the
        // success message.
        Ui.WaitFor(() => dialogs.Seen.Count == 2, "the generated certificate");
        Assert.StartsWith("Success: Certificate generated successfully!", dialogs.Seen[1]);
    }

    [Fact]
    public void GenerateWritesAPfxThatOpensWithThePasswordAndShowsIt()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            Assert.Equal("Not Generated", Ui.Text(window, "certStatusValue"));
            Generate(window);

            using var cert = Saved();
            Assert.Equal("CN=LanviDex Cloud Client", cert.Subject);
            Assert.Equal(cert.Thumbprint, Ui.Text(window, "certThumbprintValue"));
            // The label is expected to show the expiry as yyyy-MM-dd, five years from the current
            // UTC date.
            Assert.Equal(DateTime.UtcNow.AddYears(5).ToString("yyyy-MM-dd"), Ui.Text(window, "certExpiryValue"));
            Assert.Equal("[OK] Certificate generated successfully", Ui.Text(window, "certStatusValue"));
        });
    }

    [Fact]
    public void ExportWritesTheCertificatesDer()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            Generate(window);
            string target = Path.Combine(Ui.Home, "exported.der");
            // The answers are used in order: OK for the export message, then No for the dialog
            // after it. SaveAs names the target file.
            using var dialogs = new Dialogs("OK", "No") { SaveAs = target };
            Ui.Click(window, "exportCertBtn");

            Assert.StartsWith("Certificate Exported: Certificate exported successfully to:\n" + target, dialogs.Seen[0]);
            using var cert = Saved();
            // The exported file must equal the certificate's raw DER bytes, not the PFX.
            Assert.Equal(cert.RawData, File.ReadAllBytes(target));
        });
    }

    [Fact]
    public void ViewDetailsNamesTheThumbprint()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            Generate(window);
            using var dialogs = new Dialogs();
            Ui.Click(window, "viewCertBtn");

            using var cert = Saved();
            // Exactly one dialog is expected, and it must name the same thumbprint as the saved
            // PFX.
            Assert.Contains("Thumbprint: " + cert.Thumbprint, dialogs.Seen.Single());
        });
    }

    [Fact]
    public void DeleteRemovesTheFileAndResetsTheLabels()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            Generate(window);
            using var dialogs = new Dialogs("Yes", "OK");
            Ui.Click(window, "deleteCertBtn");

            Assert.False(File.Exists(Pfx));
            Assert.Equal("Not Generated", Ui.Text(window, "certStatusValue"));
            Assert.Equal("-", Ui.Text(window, "certThumbprintValue"));
            Assert.StartsWith("Success: Certificate deleted", dialogs.Seen[1]);
        });
    }

    [Fact]
    public void AutoTrustMakesTheDerAndHandsPowerShellTheScriptThatNamesIt()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            using var dialogs = new Dialogs();
            Ui.Click(window, "autoTrustBtn");

            // The DER is expected beside the PFX folder's path even though this test generated no
            // certificate first.
            string der = Path.Combine(Ui.AppData, "Certificates", "AlvaTixClient.der");
            Assert.True(File.Exists(der));
            // The test expects stub.log to hold the PowerShell command line and a script line that
            // sets $src to the DER path.
            string log = File.ReadAllText(Path.Combine(Ui.Home, "stub.log"));
            Assert.Contains("powershell.exe -NoProfile -ExecutionPolicy Bypass -File", log);
            Assert.Contains($"$src = '{der}'", log);
            Assert.StartsWith("Trust Successful: ", dialogs.Seen.Single());
            Assert.Equal("Auto-Trust in Kepware (Admin)", Ui.Text(window, "autoTrustBtn"));
        });
    }

    [Fact]
    public void CertificateAuthIsRefusedUntilTheServerTrustsTheDer()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            var window = Ui.Open();
            Generate(window);
            using var dialogs = new Dialogs();
            Ui.Find<ComboBox>(window, "serverCombo").Text = server.Url;
            Ui.Find<ComboBox>(window, "authCombo").SelectedIndex = 1;
            Ui.Click(window, "connectBtn");
            // Auth index 1 selects certificate auth. This first attempt is expected to fail, show
            // the setup dialog and log the verification error.
            Ui.WaitFor(() => dialogs.Seen.Count == 1, "the fix-steps dialog");
            Assert.StartsWith("Secure Connection Setup: ", dialogs.Seen[0]);
            Assert.Contains("Secure channel verification failed", Ui.Text(window, "statusLogBox"));

            // Copying the DER into the trusted folder is what the second attempt needs to succeed.
            Directory.CreateDirectory(Path.Combine(Ui.Home, "trusted"));
            File.Copy(Path.Combine(Ui.AppData, "Certificates", "AlvaTixClient.der"), Path.Combine(Ui.Home, "trusted", "client.der"));
            Ui.Connect(window, server.Url, auth: 1);
            Assert.Equal("OPC UA: Connected", Ui.Find<StatusStrip>(window, "statusStrip").Items[0].Text);
        });
    }
}
