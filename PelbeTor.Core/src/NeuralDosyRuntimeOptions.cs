/*
 * Resolves where the neural runner lives by reading runtime.json, two directories above the
 * application base directory, when that file exists. Otherwise it falls back to a bundled runner
 * script, with empty interpreter and source paths.
 */
namespace PelbeTor.Core;

public sealed record NeuralDosyRuntimeOptions(
    string PythonExecutable,
    string RunnerScript,
    string DrectSourceDirectory,
    string DreamSourceDirectory)
{
    public static NeuralDosyRuntimeOptions Discover()
    {
        var configurationPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../runtime/neural-dosy/runtime.json"));
        if (File.Exists(configurationPath))
        {
            // A file holding JSON null deserializes to null and becomes InvalidDataException;
            // malformed JSON throws from the serializer instead.
            return System.Text.Json.JsonSerializer.Deserialize<NeuralDosyRuntimeOptions>(File.ReadAllText(configurationPath))
                ?? throw new InvalidDataException("Empty neural runtime configuration.");
        }

        return new NeuralDosyRuntimeOptions(
            "",
            Path.Combine(AppContext.BaseDirectory, "NeuralDosy/neural_runner.py"),
            "",
            "");
    }
}
