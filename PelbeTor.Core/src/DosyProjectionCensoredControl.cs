namespace PelbeTor.Core;

/// <summary>Observed endpoint and interior crossing of the active inverse projection.</summary>
public sealed record DosyProjectionCensoredControl(string Id, string Source, int EndpointAxisIndex, int ValleyAxisIndex, double EndpointLog, double ValleyLog, double HalfHeightLog, double EndpointDensity, double ValleyDensity, bool MonotoneDecline, bool ProminenceSupported, bool InteriorHalfHeightClosed, bool ValleyMatched);
