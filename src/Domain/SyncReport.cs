namespace Nop.Plugin.Misc.BrariNor.Domain;

/// <summary>
/// Outcome of one sync run: counts of products pushed, deletes sent and products or deletes that failed.
/// </summary>
public class SyncReport
{
    public int Pushed { get; set; }

    public int Deleted { get; set; }

    public int Failed { get; set; }

    /// <summary>
    /// True while a full catalogue pass has pages left for the next tick.
    /// </summary>
    public bool FullSyncPending { get; set; }

    /// <summary>
    /// Null on success; "already_running" when another full pass holds the guard.
    /// </summary>
    public string Error { get; set; }

    public override string ToString()
        => $"pushed {Pushed}, deleted {Deleted}, failed {Failed}"
           + (FullSyncPending ? ", full sync pending" : string.Empty)
           + (Error is null ? string.Empty : $", error: {Error}");
}
