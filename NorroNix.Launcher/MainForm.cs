using System.Diagnostics;
using NorroNix.ClientCore;

namespace NorroNix.Launcher;

public sealed class MainForm : Form
{
    // The launcher's own folder is the client folder that the Updater fills and Integrity checks.
    private readonly string _clientDir = AppContext.BaseDirectory; private readonly string _updateUrl; private readonly CancellationTokenSource _cts = new();
    private readonly Label _status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Checking for updates…" };
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Top, Maximum = 1000 };
    private readonly Button _play = new() { Dock = DockStyle.Bottom, Height = 40, Text = "Play", Enabled = false };
    private ClientProfile? _profile; private Task _update = Task.CompletedTask;
    public MainForm()
    {
        // A missing or unreadable launcher.json throws here, so Program shows its reinstall message.
        _updateUrl = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(_clientDir, "launcher.json")), Integrity.JsonOptions)!["updateUrl"];
        Text = "NorroNix"; ClientSize = new Size(520, 130); Controls.AddRange(new Control[] { _status, _bar, _play });
        _play.Click += (_, _) => Process.Start(new ProcessStartInfo(Path.Combine(_clientDir, _profile!.Executable), _profile.Arguments) { WorkingDirectory = _clientDir, UseShellExecute = false });
        Shown += (_, _) => _update = UpdateClientAsync();
        // Closing during an update cancels it and waits for the Updater to remove its temporary file.
        FormClosing += (_, e) => { _cts.Cancel(); if (!_update.IsCompleted) { e.Cancel = true; _update.ContinueWith(_ => Close(), TaskScheduler.FromCurrentSynchronizationContext()); } };
    }
    async Task UpdateClientAsync()
    {
        try
        {
            var updater = new Updater(_updateUrl, _clientDir, new Progress<UpdateProgress>(ShowProgress), _cts.Token);
            var manifest = await updater.FetchManifestAsync();
            await updater.DownloadAsync(await updater.ComputePendingAsync(manifest));
            await Integrity.SaveManifestAsync(_clientDir, manifest, _cts.Token);
            _profile = await Integrity.VerifyPlayableAsync(_clientDir, _cts.Token);
            _bar.Value = _bar.Maximum; _status.Text = $"Client {manifest.Version} is verified and ready to play."; _play.Enabled = true;
        }
        // A cancelled update means the window is closing, so nothing is shown.
        catch (Exception) when (_cts.IsCancellationRequested) { }
        catch (Exception e) { _status.Text = "Update failed: " + e.Message; }
    }
    void ShowProgress(UpdateProgress p)
    {
        _bar.Value = (int)(p.Done * _bar.Maximum / Math.Max(p.Total, 1)); _status.Text = $"{p.CurrentFile}: {p.Done / 1024:N0} of {p.Total / 1024:N0} KiB, {p.Elapsed:mm\\:ss} elapsed";
    }
}
