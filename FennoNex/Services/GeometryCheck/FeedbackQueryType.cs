namespace FennoNex.Services.GeometryCheck;

/// <summary>
/// Which list of the check's feedback a feedback item shows.
/// </summary>
public enum FeedbackQueryType
{
	None,
	IsolatedEdges,
	NakedEdges,
	ExcludedFaces,
	SmallEdges,
	SmallTetrahedrons
}
