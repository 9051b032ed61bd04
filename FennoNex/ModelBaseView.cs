/*
 * Pairs a model base record with facts about its latest model for display: FromBase copies the
 * base's fields, adds the latest model's id, name and application, and turns that application
 * string into a readable source label. ApplicationLabel and FormatSource both read the raw
 * application string, but they map it differently: the heading picks one of two labels, while the
 * source label covers several tools.
 */
using System;
using FennoNex.Services.TrebleApp;

namespace FennoNex;

public class ModelBaseView: ModelBaseDto
{
    public string? Url { get; set; }
    public Guid LatestModelId { get; set; }
    /// <summary>
    /// Set from the latest model's name by FromBase.
    /// </summary>
    public string LatestModelName { get; set; } = null!;
    /// <summary>
    /// FromBase does not set this, so it stays false until the caller sets it.
    /// </summary>
    public bool IsCurrentGeometry { get; set; }
    public string? Source { get; set; }
    public string? LatestModelApplication { get; set; }

    /// <summary>
    ///     Heading label for the card: "Rhino" or "Space Picker".
    /// </summary>
    public string ApplicationLabel =>
        string.Equals(LatestModelApplication, "spacepicker", StringComparison.OrdinalIgnoreCase)
            ? "Space Picker"
            : "Rhino";

    public static ModelBaseView FromBase(ModelBaseDto modelBase, ModelDto latestModel, string? thumbnailUrl = null)
    {
        return new ModelBaseView()
        {
            Id = modelBase.Id,
            Name = modelBase.Name,
            ProjectId = modelBase.ProjectId,
            SpaceId = modelBase.SpaceId,
            CreatedAt = modelBase.CreatedAt,
            Url = thumbnailUrl,
            LatestModelId = latestModel.Id,
            LatestModelName = latestModel.Name,
            Source = FormatSource(latestModel.Application),
            LatestModelApplication = latestModel.Application
        };
    }

    private static string FormatSource(string? application)
    {
        if (string.IsNullOrWhiteSpace(application))
            return "Unknown";

        application = application.Trim();

        // For example, "WebClient|viewer" gives "VIEWER", and "WebClient| " gives "Unknown".
        if (application.StartsWith("WebClient|", StringComparison.OrdinalIgnoreCase))
        {
            var mode = application.Substring("WebClient|".Length).Trim().ToUpperInvariant();
            return !string.IsNullOrEmpty(mode) ? mode : "Unknown";
        }

        // Known names map case-insensitively to fixed labels. Anything else has its first letter
        // uppercased, so "blender" becomes "Blender". The earlier blank check and Trim ensure
        // index 0 exists.
        return application switch
        {
            _ when application.Equals("rhino", StringComparison.OrdinalIgnoreCase) => "Rhino",
            _ when application.Equals("revit", StringComparison.OrdinalIgnoreCase) => "Revit",
            _ when application.Equals("sketchup", StringComparison.OrdinalIgnoreCase) => "SketchUp",
            _ when application.Equals("spacepicker", StringComparison.OrdinalIgnoreCase) => "Space Picker",
            _ when application.Equals("webapp", StringComparison.OrdinalIgnoreCase) => "Web App",
            _ => char.ToUpper(application[0]) + application.Substring(1)
        };
    }
}
