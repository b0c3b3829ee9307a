/*
 * Runs the updater's Main in-process against a temporary program folder, using a zip the
 * constructor builds from a package folder, then compares file contents. ArgsFile writes the
 * three-line args file that Main reads. FolderState captures every file path with its contents, so
 * a failed run can be shown to leave the folder unchanged.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using UpdaterProgram = GalmeRel.Updater.Program;

namespace GalmeRel.Tests.Updater;

/// <summary>
/// The updater as the update dialog launches it (App.xaml.cs, LaunchUpdaterAction): an args file
/// with the process id, the zip and the program folder, one a line.
/// </summary>
public class UpdaterTests
{
    private readonly string _dir = Path.Combine(TestData.Dir, "updater-" + Guid.NewGuid().ToString("N"));
    private readonly string _appDir;
    private readonly string _zip;

    public UpdaterTests()
    {
        // The program folder as the App's BaseDirectory gives it (trailing separator).
        _appDir = Path.Combine(_dir, "app") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(_appDir);
        // The old core dll must be overwritten, while dokumentace.html, which is absent from the
        // zip, must survive extraction.
        File.WriteAllText(Path.Combine(_appDir, "GalmeRel.Core.dll"), "stará");
        File.WriteAllText(Path.Combine(_appDir, "dokumentace.html"), "zůstane");

        var src = Path.Combine(_dir, "balicek");
        Directory.CreateDirectory(Path.Combine(src, "tools", "updater"));
        File.WriteAllText(Path.Combine(src, "GalmeRel.Core.dll"), "nová");
        File.WriteAllText(Path.Combine(src, "tools", "updater", "GalmeRel.Updater.dll"), "nový");
        _zip = Path.Combine(_dir, "GalmeRel-9.9.9.zip");
        // CreateFromDirectory stores entries relative to src, so tools/updater becomes a subfolder
        // of the program folder.
        ZipFile.CreateFromDirectory(src, _zip);
    }

    private string ArgsFile(string pid, string zip)
    {
        var path = Path.Combine(_dir, "update-args.txt");
        File.WriteAllText(path, $"{pid}\n{zip}\n{_appDir}", Encoding.UTF8);
        return path;
    }

    private string FolderState() => string.Join("|", Directory
        .GetFiles(_appDir, "*", SearchOption.AllDirectories).Order()
        .Select(f => f + "=" + File.ReadAllText(f)));

    [Fact]
    public void Update_AfterTheAppHasEnded_ExtractsTheZipOverTheProgramFolder()
    {
        // Supplies the id of a process known to have ended, as the updater finds it once the App
        // has closed.
        using var ended = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        ended.WaitForExit();

        // No GalmeRel.App.exe in the folder: reported, the update still counts as done.
        Assert.Equal(0, UpdaterProgram.Main(["--argsfile", ArgsFile(ended.Id.ToString(), _zip)]));

        Assert.Equal("nová", File.ReadAllText(Path.Combine(_appDir, "GalmeRel.Core.dll")));
        Assert.Equal("nový", File.ReadAllText(Path.Combine(_appDir, "tools", "updater", "GalmeRel.Updater.dll")));
        Assert.Equal("zůstane", File.ReadAllText(Path.Combine(_appDir, "dokumentace.html")));
    }

    [Theory]
    [InlineData("missing zip", 2)]
    [InlineData("unreadable process id", 1)]
    [InlineData("missing args file", 1)]
    public void Update_WithoutZipOrReadableArgs_FailsAndLeavesTheFolder(string fault, int exitCode)
    {
        var before = FolderState();
        // Only the fault differs between cases: a zip path that does not exist, a non-numeric
        // process id, or an args file path that does not exist.
        var argsFile = fault switch
        {
            "missing zip" => ArgsFile("1", Path.Combine(_dir, "neni.zip")),
            "unreadable process id" => ArgsFile("PID", _zip),
            _ => Path.Combine(_dir, "neni.txt"),
        };

        Assert.Equal(exitCode, UpdaterProgram.Main(["--argsfile", argsFile]));
        // The state must match the one taken before the run exactly, so even a partial extraction
        // fails this check.
        Assert.Equal(before, FolderState());
    }
}
