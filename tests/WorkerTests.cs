/*
 * Integration tests that run the built Updater.Worker.exe under mono against a fresh temp folder
 * and check only the files it leaves behind. The constructor fills the worker folder with the
 * worker, DotNetZip.dll, an old App.exe and data.txt. It also prepares a separate new App.exe, a
 * shell script that writes a marker file next to itself. Each test calls Run with an archive path,
 * the new exe path and a target exe name, then asserts on the folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

// Запускают собранный Updater.Worker.exe под Mono так, как его вызывает основное приложение.
public class WorkerTests {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("worker").FullName;
    private string Worker => Path.Combine(_root, "w");
    private string NewExe => Path.Combine(_root, "new", "App.exe");

    public WorkerTests() {
        // Climbs four levels from the test output folder to the worker's net48 Debug build. The
        // worker must be built first, or File.Copy fails.
        string output = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48");
        Directory.CreateDirectory(Worker);
        Directory.CreateDirectory(Path.GetDirectoryName(NewExe)!);
        foreach (string name in new[] { "Updater.Worker.exe", "DotNetZip.dll" })
            File.Copy(Path.Combine(output, name), Path.Combine(Worker, name));
        File.WriteAllText(Path.Combine(Worker, "App.exe"), "old exe");
        File.WriteAllText(Path.Combine(Worker, "data.txt"), "old");
        File.WriteAllText(NewExe, "#!/bin/sh\necho ran > \"$(dirname \"$0\")/marker\"\n");
        // 0b111_101_101 is rwxr-xr-x, so the script can be executed once the worker starts it.
        File.SetUnixFileMode(NewExe, (UnixFileMode)0b111_101_101);
    }

    private void Run(params string[] args) {
        var start = new ProcessStartInfo("mono") { Environment = { ["MONO_IOMAP"] = "all" } };
        start.ArgumentList.Add(Path.Combine(Worker, "Updater.Worker.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Waits at most 60 seconds, so a hang fails the test. The exit code is never checked; the
        // tests judge only by file state.
        Assert.True(process.WaitForExit(60000));
    }

    private string MakeZip() {
        string zip = Path.Combine(_root, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
            // One top-level entry and one in a subfolder show whether unpacking happened: data.txt
            // turns from "old" to "new" and sub/ appears.
            using (var writer = new StreamWriter(archive.CreateEntry("data.txt").Open())) writer.Write("new");
            using (var writer = new StreamWriter(archive.CreateEntry("sub/deep.txt").Open())) writer.Write("deep");
        }
        return zip;
    }

    [Fact]
    public void UpdateReplacesExeUnpacksArchiveAndStartsNewExe() {
        Run(MakeZip(), NewExe, "App.exe");

        // On success the new exe is moved, not copied, so its script content ends up as App.exe in
        // the worker folder.
        Assert.False(File.Exists(NewExe));
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(Worker, "App.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Worker, "data.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(Worker, "sub", "deep.txt")));
        string marker = Path.Combine(Worker, "marker");
        // The started script runs on its own, so this polls up to 100 times at 100 ms, about 10
        // seconds, for the marker.
        for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void StopsWithoutUnpackingWhenNewExeCannotBeMoved() {
        // Папка с именем exe не даёт переместить на её место новый файл, как занятый старый exe.
        Directory.CreateDirectory(Path.Combine(Worker, "Locked.exe"));

        Run(MakeZip(), NewExe, "Locked.exe");

        // The failed move must leave the new exe in place and skip unpacking entirely.
        Assert.True(File.Exists(NewExe));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Worker, "data.txt")));
        Assert.False(Directory.Exists(Path.Combine(Worker, "sub")));
    }

    [Fact]
    public void RefusesBadArgumentsWithoutTouchingAnything() {
        string zip = Path.Combine(_root, "missing.zip");
        // Each call is invalid in a different way: no arguments, a missing target name, a quote in
        // the new exe path, or a target name that escapes the worker folder. The zip also does not
        // exist.
        string[][] calls = {
            new string[0],
            new[] { zip, NewExe },
            new[] { zip, Path.Combine(_root, "new", "App\".exe"), "App.exe" },
            new[] { zip, NewExe, "../App.exe" },
        };
        foreach (string[] args in calls) {
            Run(args);

            Assert.True(File.Exists(NewExe));
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(Worker, "App.exe")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Worker, "data.txt")));
            Assert.False(File.Exists(Path.Combine(_root, "App.exe")));
            // The four entries are the two copied binaries, App.exe and data.txt. Since every call
            // shares one folder, any leftover from an earlier call also fails this check.
            Assert.Equal(4, Directory.GetFileSystemEntries(Worker).Length);
        }
    }
}
