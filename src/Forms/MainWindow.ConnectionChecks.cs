/*
 * Probes OPC UA, internet and backend connectivity and shows the results in four status labels.
 * The OPC UA and backend states come from their services' flags. Internet reachability is tested
 * by one HTTP GET on a thread-pool thread, and the label updates are then marshalled back to the
 * UI thread.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using AlvaTix.CloudClient.Forms;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using AlvaTix.CloudClient.Models;
using AlvaTix.CloudClient.Services;
using AlvaTix.CloudClient.Utilities;

namespace AlvaTix.CloudClient.Forms;

public class TagItemInfo
{
    public string NodeId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public partial class MainWindow : Form
{
private async void CheckConnectionsAsync()
{
// Read before the internet probe, so it reflects the state at the start of the check, whereas the
// backend flag is read after it.
bool opcConnected = _opcuaService.IsConnected;
bool backendConnected = false;
bool internetConnected = false;

// Check internet connection
try
{
    internetConnected = await Task.Run(() =>
    {
        try
        {
            // The 3-second timeout bounds how long the check can take; a timeout or network
            // failure throws and becomes false below.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var response = client.GetAsync("https://www.msftconnecttest.com/connecttest.txt").GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    });
}
catch { }

// Check backend connection (prefer CloudService's tracked state)
if (_cloudService != null)
{
    backendConnected = _cloudService.IsConnected;
}

// Update UI on UI thread (guard against form disposal)
if (IsHandleCreated && !IsDisposed)
Invoke(() =>
{
    opcStatusLabel.Text = opcConnected ? "OPC UA: Connected" : "OPC UA: Disconnected";
    opcStatusLabel.ForeColor = opcConnected ? Color.Green : Color.Gray;
    
    internetStatusLabel.Text = internetConnected ? "Internet: Connected" : "Internet: Offline";
    internetStatusLabel.ForeColor = internetConnected ? Color.Green : Color.Red;
    
    backendStatusLabel.Text = backendConnected ? "Backend: Connected" : "Backend: Disconnected";
    backendStatusLabel.ForeColor = backendConnected ? Color.Green : Color.Gray;
    
    lastCheckLabel.Text = $"Last Check: {DateTime.Now:HH:mm:ss}";
});
}
}
