namespace PelbeTor.Core;

/// <summary>Moments of a part of a map's molecular distribution (for example one projection band)
/// under the map's own distribution contract: same bins, axis, response basis and geometry, with
/// the part's integrated weights in place of the whole distribution.</summary>
public static class PrimeDistributionContracts
{
    public static DistributionMomentSummary AssignedMoments(DistributionMeasure contract, double[] integratedWeights, double threshold)
    {
        contract.Validate();
        if (integratedWeights.Length != contract.Values.Length)
            throw new InvalidDataException("Los pesos asignados no tienen un valor por celda del contrato de distribución.");
        var assigned = new DistributionMeasure
        {
            Quantity = contract.Quantity, AxisUnit = contract.AxisUnit, AmplitudeUnit = contract.AmplitudeUnit, ResponseBasis = contract.ResponseBasis,
            Representation = "bin-amplitude", Centers = contract.Centers, LowerEdges = contract.LowerEdges, UpperEdges = contract.UpperEdges,
            Values = integratedWeights, Orientation = contract.Orientation, BinGeometryProtocol = contract.BinGeometryProtocol,
            Operation = "assigned part of the integrated distribution; bins and response of the source contract", MomentRelativeThreshold = threshold,
            SourceRevision = contract.Revision, SourceQuantity = contract.SourceQuantity, SourceAxisUnit = contract.SourceAxisUnit
        };
        assigned.Validate();
        return assigned.Moments(threshold);
    }
}
