/*
 * Pairs a machine-readable Code string with the message of a prediction failure.
 */
namespace PelbeTor.DesktopUi;

public sealed class StructurePredictionException : Exception
{
    public StructurePredictionException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
