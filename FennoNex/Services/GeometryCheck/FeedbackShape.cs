namespace FennoNex.Services.GeometryCheck;

/// <summary>
/// How an offense is drawn. The check names the shapes of its feedback and the conduit names the
/// figure it draws; both names stand for one value: an edge is a line, a face a closed polygon,
/// and a tetrahedron's six edges are the segments between four corners.
/// </summary>
public enum FeedbackShape
{
	Edge,
	Face,
	Tetra,
	Line = Edge,
	Poly = Face,
	Plane = Tetra
}
