/*
 * Exposes the window's field and projection options through properties that validate each incoming
 * value, then store and return AnalysisRunner.Clone results rather than the caller's object.
 */
using PelbeTor.Core;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow : Window
{
    public DosyFieldOptions FieldOptions
    {
        get => AnalysisRunner.Clone(fieldOptions);
        set
        {
            // Validation runs before storing, so if Validate throws, the previous options stay in
            // place.
            value.Validate();
            fieldOptions = AnalysisRunner.Clone(value);
            // Only the field options are echoed into the JSON text box; the projection setter
            // updates no display.
            fieldJson.Text = JsonSerializer.Serialize(fieldOptions, JsonDefaults.Options);
        }
    }

    public DosyProjectionOptions ProjectionOptions
    {
        get => AnalysisRunner.Clone(projectionOptions);
        set
        {
            value.Validate();
            projectionOptions = AnalysisRunner.Clone(value);
        }
    }
}
