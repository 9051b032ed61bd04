/*
 * Reads the geometry checker's JSON feedback through snake_case property names and turns its error
 * and warning codes into feedback items for display. BuildFeedbackItems maps each error code to
 * one item. It then adds items for known warnings and for non-empty detail lists, attaching the
 * matching list so the item can highlight it. A watertightness flag set while reading errors holds
 * back the isolated-edge and short-edge items once a geometry error has been seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using FennoNex.Services.GeometryCheck;

namespace FennoNex.Services.TrebleApp
{
    public class GeometryCheckFeedbackDto
    {
        /// <summary>
        /// Compared both in IsInvalidGeometry and in the switch of BuildFeedbackItems, so changing
        /// it changes both.
        /// </summary>
        public const string InvalidGeometryError = "invalid_geometry";

        [JsonPropertyName("errors")]
        public List<string> Errors { get; set; } = new();

        [JsonPropertyName("warnings")]
        public List<string> Warnings { get; set; } = new();

        [JsonPropertyName("user_message")]
        public string UserMessage { get; set; } = "";

        [JsonPropertyName("face_count")]
        public int FaceCount { get; set; }

        /// <summary>
        /// These detail collections have no initializer and stay null when the JSON omits them,
        /// which is why the lists are read with ?. below.
        /// </summary>
        [JsonPropertyName("volumes")]
        public Dictionary<string, object> Volumes { get; set; }

        [JsonPropertyName("excluded_faces")]
        public List<object> ExcludedFaces { get; set; }

        [JsonPropertyName("isolated_edges")]
        public List<object> IsolatedEdges { get; set; }

        [JsonPropertyName("naked_edges")]
        public List<object> NakedEdges { get; set; }

        [JsonPropertyName("small_edges")]
        public List<object> SmallEdges { get; set; }

        [JsonPropertyName("problem_areas")]
        public List<object> ProblemAreas { get; set; }

        [JsonPropertyName("small_tetrahedrons")]
        public List<object> SmallTetrahedrons { get; set; }

        /// <summary>
        /// True if the feedback has any errors or warnings worth surfacing to the user.
        /// </summary>
        public bool HasIssues => Errors.Count > 0 || Warnings.Count > 0;

        /// <summary>
        /// Exact, case-sensitive match against the error codes.
        /// </summary>
        public bool IsInvalidGeometry => Errors.Contains(InvalidGeometryError);

        /// <summary>
        /// Falls back to fixed text when no user message was sent; this is the detail text of the
        /// invalid-geometry item.
        /// </summary>
        public string InvalidGeometryMessage =>
            !string.IsNullOrWhiteSpace(UserMessage)
                ? UserMessage
                : "The geometry is invalid but no additional details were returned.";

        /// <summary>
        /// A one-line summary of the geometry check result, suitable for the UI.
        /// </summary>
        public string Summary
        {
            get
            {
                // Any error or warning leads to the warnings text, even errors alone; only
                // feedback with both lists empty counts as passed.
                if (!HasIssues)
                {
                    return "Geometry check passed with no issues.";
                }
                return "Geometry check completed with warnings.";
            }
        }

        public List<FeedbackItem> BuildFeedbackItems()
        {
            var items = new List<FeedbackItem>();
            // Set false by invalid_geometry, not_watertight and any unknown code; no_folder and
            // empty leave it true. Later checks read it to suppress the isolated-edge and
            // short-edge items.
            bool isWatertight = true;

            foreach (var error in Errors)
            {
                // Each error code adds one item, so a repeated code adds a repeated item.
                switch (error)
                {
                    case "no_folder":
                        items.Add(new FeedbackItem("FH", "Unexpected tag folder hierarchy",
                            "Click on Create Treble Folder or drag back the Geometry tag folder into the Treble tag folder if it got dragged out.",
                            "Only faces having a tag inside the tag folder Treble > Geometry are uploaded to Treble.",
                            "error", FeedbackQueryType.None, FeedbackShape.Edge));
                        break;
                    case InvalidGeometryError:
                        items.Add(new FeedbackItem("IG", "Invalid geometry",
                            "The input geometry did not pass validity checks.",
                            InvalidGeometryMessage,
                            "error", FeedbackQueryType.None, FeedbackShape.Edge));
                        isWatertight = false;
                        break;
                    case "empty":
                        items.Add(new FeedbackItem("EG", "Empty geometry",
                            "You can add entities by including existing tags with entities by dragging them into the Treble > Geometry tag folder, tag entities with an included tag, or draw new entities with an included tag.",
                            "There are no entities to be found inside the Treble > Geometry tag folder.",
                            "error", FeedbackQueryType.None, FeedbackShape.Edge));
                        break;
                    case "not_watertight":
                        // Isolated edges take precedence: with 3 isolated and 5 naked edges the
                        // item queries isolated edges and carries that list; with neither, the
                        // query is None and the list null.
                        var query = IsolatedEdges?.Count > 0 ? FeedbackQueryType.IsolatedEdges
                            : NakedEdges?.Count > 0 ? FeedbackQueryType.NakedEdges
                            : FeedbackQueryType.None;
                        items.Add(new FeedbackItem("GW", "Geometry not watertight",
                            "Use the toggle to highlight isolated, open edges of geometry, which are likely to be holes.",
                            "Suitable for geometrical acoustic solver only: Treble wave solver needs a watertight geometry.",
                            "warning", query, FeedbackShape.Edge,
                            query == FeedbackQueryType.NakedEdges ? NakedEdges
                            : query == FeedbackQueryType.IsolatedEdges ? IsolatedEdges
                            : null));
                        isWatertight = false;
                        break;
                    default:
                        // Unknown codes are passed verbatim for both text arguments.
                        items.Add(new FeedbackItem("ER", "Checking service error", error, error, "error", FeedbackQueryType.None, FeedbackShape.Edge));
                        isWatertight = false;
                        break;
                }
            }

            // Warnings are looked up by known code, so an unrecognised warning adds no item,
            // though HasIssues still counts it.
            if (Warnings.Contains("exclusions"))
            {
                items.Add(new FeedbackItem("EX", "Exclusions",
                    "Use the toggle to highlight the faces that are tagged but not included in the largest manifold. They might be overlapping with or (partly) outside of the largest manifold.",
                    "Some of the entities included in Treble Geometry tag folder are excluded.",
                    "warning", FeedbackQueryType.ExcludedFaces, FeedbackShape.Face, ExcludedFaces));
            }

            // This item gets no query type and no list.
            if (Warnings.Contains("invalid_faces"))
            {
                items.Add(new FeedbackItem("IF", "Invalid faces",
                    "Use the toggle to highlight the faces that were invalid — either warped or too small. Might cause leak in the geometry down the line.",
                    "Some of the faces cannot be imported.",
                    "info", FeedbackQueryType.None, FeedbackShape.Edge));
            }

            bool hasIsolatedEdges = IsolatedEdges?.Count > 0;
            // Only when no geometry error was seen, so it never sits beside the not-watertight
            // item.
            if (isWatertight && hasIsolatedEdges)
            {
                items.Add(new FeedbackItem("IE", "Isolated edges detected",
                    "Use the toggle to highlight isolated open edges, which may display a hole for instance.",
                    "You might want to close the geometry.",
                    "info", FeedbackQueryType.IsolatedEdges, FeedbackShape.Edge, IsolatedEdges));
            }

            // Independent of the watertightness flag.
            if (SmallTetrahedrons?.Count > 0)
            {
                items.Add(new FeedbackItem("SG", "Small gaps detected",
                    "Use the toggle to show the small gaps between two elements that will impact the performance of the wave-based solver.",
                    "Potential small gaps between faces or edges detected.",
                    "info", FeedbackQueryType.SmallTetrahedrons, FeedbackShape.Tetra, SmallTetrahedrons));
            }

            // Needs the small_edges warning; SmallEdges is passed even when null.
            if (isWatertight && Warnings.Contains("small_edges"))
            {
                items.Add(new FeedbackItem("SE", "Short edges detected",
                    "Use the toggle to highlight short edges that may affect the runtime of your simulation.",
                    "Consider simplifying your geometry by removing unnecessary details.",
                    "info", FeedbackQueryType.SmallEdges, FeedbackShape.Edge, SmallEdges));
            }

            // Order: error items in Errors order, then exclusions, invalid faces, isolated edges,
            // small gaps, short edges.
            return items;
        }
    }
}
