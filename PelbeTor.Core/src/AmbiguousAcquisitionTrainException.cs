/*
 * Exception for a range of experiments that repeats a gradient level within one acquisition train;
 * it keeps both experiment numbers and puts them in its message.
 */
namespace PelbeTor.Core;

public sealed class AmbiguousAcquisitionTrainException : InvalidOperationException
{
    public int FirstExperiment { get; }
    public int LastExperiment { get; }

    public AmbiguousAcquisitionTrainException(int firstExperiment, int lastExperiment)
        : base($"Experiments {firstExperiment}–{lastExperiment} repeat a gradient level inside one acquisition train; split the train explicitly.")
    {
        FirstExperiment = firstExperiment;
        LastExperiment = lastExperiment;
    }
}
