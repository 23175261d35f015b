namespace PelbeTor.Core.IO;

/// <summary>Progress of an import: completed and total steps, current stage and source path.</summary>
public sealed record BrukerImportProgress(int Completed,int Total,string Stage,string SourcePath)
{
    /// <summary>
    /// A zero or negative total reports 0 rather than dividing by zero; overshoot is capped, e.g.
    /// 12 of 10 gives 100.
    /// </summary>
    public double Percent => Total <= 0 ? 0 : Math.Clamp(Completed * 100d / Total, 0, 100);
}
