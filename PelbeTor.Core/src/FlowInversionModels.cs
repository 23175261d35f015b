/*
 * Two positional records with value equality carry a request (signal, model, measured-D range, bin
 * count, note) and a result (directory, report path, checks).
 */
using System.IO;

namespace PelbeTor.Core;

public sealed record FlowInversionRequest(
    string Signal,
    string Model,
    double MinimumMeasuredD,
    double MaximumMeasuredD,
    int Bins,
    string ReviewNote);

public sealed record FlowInversionResult(
    string Directory,
    string ReportPath,
    string[] Checks);
