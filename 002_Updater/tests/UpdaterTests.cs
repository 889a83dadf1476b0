/*
 * Integration tests for the Updater. Each test gets a fresh temporary application folder holding
 * UpdaterTemp.exe and old.txt, and may replace Schnellstarter.exe first. RunUpdater then serves
 * one HTTP answer on loopback, runs the Updater under mono and waits for it to end. The test
 * checks the folder afterwards, and failure tests also read which arguments the Updater restarted
 * the starter with. WriteRecordingStarter must run before RunUpdater and StarterStarts after it.
 * Dispose deletes the whole folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using Xunit;

namespace Updater.Tests;

/// <summary>
/// Runs the built Updater.exe under mono as the Schnellstarter starts it: as UpdaterTemp.exe from the
/// application folder, with the update zip's URL and the full path of Schnellstarter.exe. The zip is
/// served on 127.0.0.1.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Single throws if the test assembly has no StarterOutput metadata entry, or more than one.
    /// </summary>
    private static readonly string StarterOutput = typeof(UpdaterTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StarterOutput").Value!;

    /// <summary>
    /// xUnit creates one instance per test, so every test gets its own folder.
    /// </summary>
    private readonly string appDir = Directory.CreateTempSubdirectory().FullName;

    public UpdaterTests()
    {
        File.Copy(Path.Combine(StarterOutput, "Updater.exe"), Path.Combine(appDir, "UpdaterTemp.exe"));
        // old.txt marks the old install: it must be gone after a good update and back after a
        // failed one.
        File.WriteAllText(InApp("old.txt"), "old");
    }

    public void Dispose() => Directory.Delete(appDir, true);

    [Fact]
    public void UpdateReplacesTheApplicationFolderWithTheZip()
    {
        // Plain text, not runnable; the update must swap it for the real build.
        File.WriteAllText(InApp("Schnellstarter.exe"), "old");
        // The zip has no Uninstall.exe, yet the test expects this file to survive unchanged.
        File.WriteAllText(InApp("Uninstall.exe"), "uninstall");
        // Mono's ZipFile drops the run bit, so the new Schnellstarter.exe must be one mono runs itself.
        string newStarter = Path.Combine(StarterOutput, "Schnellstarter.exe");
        var zip = new MemoryStream();
        // The archive must be disposed before ToArray so that all entries are complete in the
        // stream; leaveOpen keeps the MemoryStream usable afterwards.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            archive.CreateEntryFromFile(newStarter, "Schnellstarter.exe");
            using var writer = new StreamWriter(archive.CreateEntry("new.txt").Open());
            writer.Write("new");
        }

        RunUpdater(200, zip.ToArray());

        Assert.Equal(File.ReadAllBytes(newStarter), File.ReadAllBytes(InApp("Schnellstarter.exe")));
        Assert.Equal("new", File.ReadAllText(InApp("new.txt")));
        Assert.False(File.Exists(InApp("old.txt")));
        Assert.True(File.Exists(InApp("UpdaterTemp.exe")));
        Assert.Equal("uninstall", File.ReadAllText(InApp("Uninstall.exe")));
        // Neither the downloaded zip nor the backup folder may be left behind.
        Assert.False(File.Exists(InApp("Schnellstarter.zip")));
        Assert.False(Directory.Exists(InApp("BACKUP")));
    }

    [Fact]
    public void FailedDownloadStartsTheStarterWithTheWholeDownloadError()
    {
        WriteRecordingStarter();

        // A 404 with an empty body, so nothing is extracted.
        RunUpdater(404, []);

        Assert.Equal("old", File.ReadAllText(InApp("old.txt")));
        // The whole line is one bracket pair, so the error text reaches the starter as a single
        // argument.
        Assert.Matches(@"^\[Download des Updates gescheitert\. [^\[\]]+\]$", Assert.Single(StarterStarts()));
    }

    [Fact]
    public void BrokenZipRestoresTheBackupAndStartsTheStarterWithTheWholeUpdateError()
    {
        WriteRecordingStarter();

        RunUpdater(200, Encoding.ASCII.GetBytes("no zip"));

        Assert.Equal("old", File.ReadAllText(InApp("old.txt")));
        Assert.False(Directory.Exists(InApp("BACKUP")));
        Assert.Matches(@"^\[Update gescheitert\. [^\[\]]+\]$", Assert.Single(StarterStarts()));
    }

    [Fact]
    public void ExtractionFailingMidwayPutsTheBackupBackOverTheExtractedFiles()
    {
        WriteRecordingStarter();
        // After WriteRecordingStarter this is the script text, which must be restored.
        string oldStarter = File.ReadAllText(InApp("Schnellstarter.exe"));
        // Uninstall.exe stays in the folder, so extracting it fails after Schnellstarter.exe is out.
        File.WriteAllText(InApp("Uninstall.exe"), "uninstall");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (string name in new[] { "Schnellstarter.exe", "Uninstall.exe" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("new");
            }
        }

        RunUpdater(200, zip.ToArray());

        Assert.Equal(oldStarter, File.ReadAllText(InApp("Schnellstarter.exe")));
        Assert.Equal("old", File.ReadAllText(InApp("old.txt")));
        Assert.False(Directory.Exists(InApp("BACKUP")));
        Assert.Matches(@"^\[Update gescheitert\. [^\[\]]+\]$", Assert.Single(StarterStarts()));
    }

    private string InApp(string name) => Path.Combine(appDir, name);

    /// <summary>A Schnellstarter.exe that writes one line per start, each argument in brackets.</summary>
    private void WriteRecordingStarter()
    {
        // For each argument, printf writes "[arg]". Each start appends one line to starts.log.
        File.WriteAllText(InApp("Schnellstarter.exe"),
            $"#!/bin/sh\necho \"$(printf '[%s]' \"$@\")\" >> '{appDir}/starts.log'\n");
        // Sets the executable bit so that Schnellstarter.exe can be run.
        File.SetUnixFileMode(InApp("Schnellstarter.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private string[] StarterStarts()
    {
        // The Updater does not wait for the Schnellstarter it starts.
        for (int i = 0; i < 100 && !File.Exists(InApp("starts.log")); i++)
        {
            Thread.Sleep(100);
        }
        // The extra wait lets a second start show up, which Assert.Single would then reject.
        Thread.Sleep(500);
        return File.ReadAllLines(InApp("starts.log"));
    }

    /// <summary>Serves one answer to the update download and runs the Updater until it ends.</summary>
    private void RunUpdater(int status, byte[] body)
    {
        int port;
        // Port 0 lets the OS pick a free port; the probe is closed before HttpListener binds it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request and is not awaited; the Updater's exit ends the wait.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var start = new ProcessStartInfo("mono") { WorkingDirectory = appDir };
        start.ArgumentList.Add("UpdaterTemp.exe");
        start.ArgumentList.Add($"http://127.0.0.1:{port}/update.zip");
        start.ArgumentList.Add(InApp("Schnellstarter.exe"));
        start.Environment["MONO_IOMAP"] = "all";
        using var updater = Process.Start(start)!;
        // Exit code 0 is expected even in the failure tests, which report errors through the
        // starter instead.
        Assert.True(updater.WaitForExit(60_000), "the Updater did not end");
        Assert.Equal(0, updater.ExitCode);
    }
}
