/*
 * Runs ScientificEngine end to end on the DevelopmentExamples request. The tests cover validation,
 * analysis under the default plan and an "nnls" plan, revision verification, the project codec
 * round trip with tamper rejection, WorkspaceService analysis with HTML report export, and the
 * lambda and two-grid atom selection helpers. Hashes tie these steps together: SourceHash follows
 * the data, PlanHash follows the plan, and ScientificHash must still match when a project is
 * serialized or parsed.
 */
using PelbeTor.Continuum.Application;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;

namespace PelbeTor.Continuum.Tests;

public class ScientificEngineTests
{
    [Fact]
    public void AnalyzingTheExampleRecoversTheDiffusionItWasMadeFrom()
    {
        AnalysisRequest request = DevelopmentExamples.CreateRequest();
        Assert.DoesNotContain(ScientificEngine.Validate(request), d => d.Severity == "error");

        AnalysisRevision revision = ScientificEngine.Analyze(request, CancellationToken.None);

        ScientificEngine.VerifyRevision(revision);
        // 64 diffusion cells have 65 edges, and the first and last edges are the support bounds
        // 1e-11 and 5e-9.
        Assert.Equal(64, revision.DiffusionAxis.Length);
        Assert.Equal(65, revision.CellEdges.Length);
        Assert.Equal(1e-11, revision.CellEdges[0]);
        Assert.Equal(5e-9, revision.CellEdges[^1]);
        SignalResult mono = revision.Signals.Single(s => s.Id == "synthetic-mono");
        Assert.True(mono.Converged, mono.StopReason);
        // The mono signal must give its generating D within ±3 % and leave less than 1 % relative
        // residual.
        Assert.InRange(mono.MeanD!.Value, 5.5e-10 * 0.97, 5.5e-10 * 1.03);
        Assert.True(mono.RelativeResidual < 0.01);
        SignalResult mixture = revision.Signals.Single(s => s.Id == "synthetic-mixture");
        // The mixture's mean D gets a wider ±5 % tolerance.
        Assert.InRange(mixture.MeanD!.Value, 6.195e-10 * 0.95, 6.195e-10 * 1.05);
        // Every integrated amplitude of every signal must be non-negative.
        Assert.All(revision.Signals, s => Assert.All(s.IntegratedAmplitudes, a => Assert.True(a >= 0)));

        // Only the plan is replaced, so the data and its SourceHash stay the same while PlanHash
        // changes, as the last two asserts check. With Lambda 0 the mono fit must be tighter: its
        // mean within 1 % and its residual below 1e-3.
        AnalysisRevision nnls = ScientificEngine.Analyze(request with { Plan = request.Plan with { Method = "nnls", Lambda = 0 } }, CancellationToken.None);
        SignalResult sparse = nnls.Signals.Single(s => s.Id == "synthetic-mono");
        Assert.True(sparse.Converged, sparse.StopReason);
        Assert.InRange(sparse.MeanD!.Value, 5.5e-10 * 0.99, 5.5e-10 * 1.01);
        Assert.True(sparse.RelativeResidual < 1e-3);
        Assert.NotEqual(revision.PlanHash, nnls.PlanHash);
        Assert.Equal(revision.SourceHash, nnls.SourceHash);
    }

    [Fact]
    public void ValidateBlocksUnreviewedOrInconsistentInputAndAnalyzeRefusesIt()
    {
        AnalysisRequest example = DevelopmentExamples.CreateRequest();
        // Each case breaks one rule and names the error code Validate must give for it. Raising
        // MinimumD above MaximumD gives plan.support, a two-point signal gives data.signal-values,
        // and listing the same signal twice gives data.signal-ids.
        var cases = new (AnalysisRequest Request, string Code)[]
        {
            (example with { Data = example.Data with { EncodingReviewed = false } }, "data.encoding-review"),
            (example with { Plan = example.Plan with { Method = "contin" } }, "plan.method"),
            (example with { Plan = example.Plan with { MinimumD = 5e-9, MaximumD = 1e-11 } }, "plan.support"),
            (example with { Data = example.Data with { Signals = [example.Data.Signals[0] with { Values = [1, 0.5] }] } }, "data.signal-values"),
            (example with { Data = example.Data with { Signals = [example.Data.Signals[0], example.Data.Signals[0]] } }, "data.signal-ids"),
        };
        foreach (var (request, code) in cases)
        {
            Assert.Contains(ScientificEngine.Validate(request), d => d.Severity == "error" && d.Code == code);
            // Analyze refuses the same input by throwing instead of returning a revision.
            Assert.Throws<ArgumentException>(() => ScientificEngine.Analyze(request, CancellationToken.None));
        }
        // An all-zero signal is valid input: it yields a revision that says there is no signal.
        var zero = example with { Data = example.Data with { Signals = [new SignalSeries { Id = "blank", Values = new double[example.Data.BValues.Length] }] } };
        // The blank signal's revision marks NoSignal and leaves MeanD null, with no exception.
        SignalResult blank = ScientificEngine.Analyze(zero, CancellationToken.None).Signals.Single();
        Assert.True(blank.NoSignal);
        Assert.Null(blank.MeanD);
    }

    [Fact]
    public void ProjectRoundTripsAndATamperedRevisionIsRejected()
    {
        AnalysisRevision revision = ScientificEngine.Analyze(DevelopmentExamples.CreateRequest(), CancellationToken.None);
        var project = new ProjectDocument { ProjectName = "round trip", Revisions = [revision], ActiveRevisionId = revision.RevisionId };

        // A serialize and parse round trip must keep the revision's ScientificHash.
        ProjectDocument reopened = ProjectCodec.Parse(ProjectCodec.Serialize(project));
        Assert.Equal(revision.ScientificHash, reopened.Revisions.Single().ScientificHash);

        // Scaling amplitudes by 1 % without recomputing hashes makes Serialize throw, and so does
        // replacing the revision id inside the JSON before Parse.
        var changed = revision.Signals[0] with { IntegratedAmplitudes = revision.Signals[0].IntegratedAmplitudes.Select(a => a * 1.01).ToArray() };
        var tampered = project with { Revisions = [revision with { Signals = [changed, .. revision.Signals.Skip(1)] }] };
        Assert.Throws<InvalidDataException>(() => ProjectCodec.Serialize(tampered));
        Assert.Throws<InvalidDataException>(() => ProjectCodec.Parse(ProjectCodec.Serialize(project).Replace(revision.RevisionId, "missing")));
    }

    [Fact]
    public async Task WorkspaceAnalyzesAndExportsTheFrozenReport()
    {
        var workspace = new WorkspaceService();
        // A new workspace starts with no revisions, and AnalyzeAsync adds one, which the export
        // and reload below rely on.
        Assert.Empty(workspace.Project.Revisions);
        AnalysisRevision revision = await workspace.AnalyzeAsync(DevelopmentExamples.CreateRequest());

        string html = workspace.ExportHtml("en");
        Assert.Contains(revision.RevisionId, html);
        Assert.Contains(revision.ScientificHash, html);
        Assert.Contains("synthetic-mixture", html);
        Assert.Contains("<svg", html);
        // Spanish renders a Spanish title, while an unsupported language like "fr" throws
        // InvalidDataException.
        Assert.Contains("Informe de difusión", FrozenReport.Render(workspace.Project, "es"));
        Assert.Throws<InvalidDataException>(() => FrozenReport.Render(workspace.Project, "fr"));

        var reopened = new WorkspaceService();
        // Loading the exported JSON into a second workspace must restore the same active revision.
        reopened.LoadProjectJson(workspace.GetProjectJson());
        Assert.Equal(revision.RevisionId, reopened.Project.ActiveRevisionId);
    }

    [Fact]
    public void ModelChoiceHelpersScoreTheirCandidatesThroughTheEngine()
    {
        AnalysisRequest example = DevelopmentExamples.CreateRequest();
        // Only signal 1 is kept, because Propose throws ArgumentException on the two-signal
        // example.
        var single = example with { Data = example.Data with { Signals = [example.Data.Signals[1]] } };

        LambdaProposal proposal = LambdaSelection.Propose(single);

        Assert.Equal(LambdaSelection.Protocol, proposal.Protocol);
        Assert.Equal(23, proposal.DistinctLevels);
        // The proposed lambda must be one of the eligible candidates.
        Assert.Contains(proposal.Candidates, c => c.Eligible && c.Lambda == proposal.Lambda);
        Assert.Throws<ArgumentException>(() => LambdaSelection.Propose(example));

        PredictiveSelection atoms = TwoGridAtomSelector.Fit(single);
        // The selector's SourceHash must equal the engine's hash of the same data, and it must
        // return one amplitude per cell of the 64-cell axis.
        Assert.Equal(ScientificEngine.ComputeSourceHash(single.Data), atoms.SourceHash);
        Assert.Equal(64, atoms.IntegratedAmplitudes.Length);
        Assert.NotEmpty(atoms.Decision);
    }
}
