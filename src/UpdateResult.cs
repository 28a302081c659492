namespace Fenviria.Launcher;

public enum UpdateOutcome { UpToDate, Updated, UpdatedRestart, Repaired, NoManifest, Offline, Refused, Failed }

/// <summary>Result of <see cref="ClientUpdater.RunAsync"/>; Blocking: the installed version is below the list's
/// min_version and the update did not finish.</summary>
public sealed record UpdateResult(UpdateOutcome Outcome, string Message, string Version, bool Blocking,
                                  bool Verified, int Repaired)
{
    /// <summary>Exit code of --update-only and --verify-files.</summary>
    public int ExitCode => Outcome switch
    {
        UpdateOutcome.UpToDate or UpdateOutcome.Updated or UpdateOutcome.UpdatedRestart or UpdateOutcome.Repaired => 0,
        UpdateOutcome.Refused => 1,
        UpdateOutcome.Offline or UpdateOutcome.NoManifest => 2,
        _ => 3,
    };
}

public enum ListCheck { Same, Older, Newer, Unreached, Unavailable }

/// <summary>Result of <see cref="ClientUpdater.CheckListAsync"/>; Server is null when no signed list was read.</summary>
public sealed record ListCheckResult(ListCheck Kind, string Local, string? Server, string Message);
