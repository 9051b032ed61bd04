using System.Collections.Generic;

namespace FennoNex.Services.GeometryCheck;

/// <summary>
/// One row in the geometry-check feedback list. Only IsSelected can change, and it raises
/// PropertyChanged so a bound list can follow the selection.
/// </summary>
public class FeedbackItem : System.ComponentModel.INotifyPropertyChanged
{
	private bool _isSelected;

	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Original FEEDBACK code (e.g., "1", "2", "3").
	/// </summary>
	public string Code { get; }

	/// <summary>
	/// Represents the title of a piece of feedback.
	/// </summary>
	public string Title
	{
		get;
	}

	/// <summary>
	/// Tooltip text for display.
	/// </summary>
	public string Tooltip
	{
		get;
	}

	/// <summary>
	/// Longer description text.
	/// </summary>
	public string Description
	{
		get;
	}

	/// <summary>
	/// Severity level: error, warning, or info.
	/// </summary>
	public string Level
	{
		get;
	}

	/// <summary>
	/// Query type for backend lookup.
	/// </summary>
	public FeedbackQueryType QueryType
	{
		get;
	}

	/// <summary>
	/// Feedback shape type (Edge or Face) determines highlighting method.
	/// </summary>
	public FeedbackShape Shape
	{
		get;
	}

	/// <summary>
	/// Geometry data for fallback highlighting (Arc/circle or Polyline points).
	/// </summary>
	public List<object>? GeometryData
	{
		get;
	}

	/// <summary>
	/// Indicates whether this item is selected in the UI list.
	/// </summary>
	public bool IsSelected
	{
		get => _isSelected;
		set
		{
			// The event fires only on an actual change, so setting the same value twice does not
			// notify listeners again.
			if (_isSelected != value)
			{
				_isSelected = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
			}
		}
	}

	/// <summary>
	/// Indicates whether this item represents an error.
	/// </summary>
	public bool IsError => Level == "error";

	/// <summary>
	/// Indicates whether this item represents a warning.
	/// </summary>
	public bool IsWarning => Level == "warning";

	/// <summary>
	/// Indicates whether this item represents an informational message.
	/// </summary>
	public bool IsInfo => Level == "info";

	/// <summary>
	/// Defaults apply when the source gives no lookup or shape: no query, Edge shape and no
	/// fallback geometry, so GeometryData can be null.
	/// </summary>
	public FeedbackItem(
		string code,
		string title,
		string tooltip,
		string description,
		string level,
		FeedbackQueryType queryType = FeedbackQueryType.None,
		FeedbackShape shape = FeedbackShape.Edge,
		List<object>? geometryData = null)
	{
		Code = code;
		Title = title;
		Tooltip = tooltip;
		Description = description;
		Level = level;
		QueryType = queryType;
		Shape = shape;
		GeometryData = geometryData;
	}
}
