/*
 * Checks IllustratorSessionManager's rules while a user's Illustrator is already running. An
 * unattended export throws SessionUnavailableException with code WAITING_USER, while a preset read
 * goes ahead, and in neither case is a process launched.
 */
using VectorForge.Services;

namespace VectorForge.Tests;

public class SessionRulesTests
{
    /// <summary>
    /// Reports one running Illustrator process and counts calls to Launch, which returns null.
    /// </summary>
    static (IllustratorSessionManager, Func<int>) UserIllustratorRunning()
    {
        int launches = 0;
        var m = new IllustratorSessionManager(new AppLogger())
        {
            EnumerateProcesses = () => [new IllustratorIdentity { ProcessId = 4242 }],
            ResolveExecutable = () => "Illustrator.exe",
            Launch = _ => { launches++; return null; },
        };
        // The closure lets a test read the launch count after Prepare has run.
        return (m, () => launches);
    }

    /// <summary>
    /// ReadPdfPresets is the only field that differs between the two tests.
    /// </summary>
    static ExportRequest Request(bool presets) => new()
    {
        Kind = ExportKind.Pdf, SourcePath = "a.ai", WorkingPrefix = "a_work", OwnershipFile = "",
        SessionMode = IllustratorSessionMode.Unattended, ReadPdfPresets = presets,
    };

    [Fact]
    public void UnattendedExportWaitsForUsersIllustrator()
    {
        var (m, launches) = UserIllustratorRunning();
        var ex = Assert.Throws<SessionUnavailableException>(() => m.Prepare(Request(false)));
        Assert.Equal("WAITING_USER", ex.Code);
        Assert.Equal(0, launches());
    }

    [Fact]
    public void PresetReadProceedsWithoutLaunching()
    {
        var (m, launches) = UserIllustratorRunning();
        var r = Request(true);
        m.Prepare(r);
        Assert.Equal(0, launches());
        // No owned process ID is set when nothing was launched.
        Assert.Equal(0, r.OwnedProcessId);
    }
}
