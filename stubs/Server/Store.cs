// Stand-in server: the records it keeps in memory while it runs, in the JSON shapes the plug-in reads.
using System.Collections.Concurrent;

namespace StandInServer;

public record Project(string Id, string Name, string? Description, DateTime CreatedAt, string? CreatedBy)
{
  public string ProjectId => Id;
}

public record Space(Guid Id, string Name, string? Description, string? Tag, string ProjectId);

public record ModelBase(Guid Id, string Name, Guid ProjectId, Guid? SpaceId, DateTimeOffset CreatedAt);

public record Model(Guid Id, string Name, Guid ModelBaseId, DateTimeOffset CreationTime, string? SourceModelSha256,
  long? SourceModelFileUploadId, long ModelUploadId, string? Application, long? ThumbnailUploadId, string? ModelSha256,
  List<Guid>? ExternalIds, string? ApplicationVersion, string? ApplicationPluginVersion);

public record CreateModelRequest(Guid ModelBaseId, List<Guid>? ExternalIds, string ModelName, string SourceModelSha256,
  string Application, string ApplicationVersion, long ModelUploadId, long? ThumbnailUploadId, string? ApplicationPluginVersion,
  long? SourceModelUploadId, string? ModelSha256);

public record User(Guid Id, string? Auth0Id, string? Email, string? FirstName, string? LastName, string? Phone);

public record StoredFile(long Id, string FileName, string UserId, byte[] Bytes);

public record SolveTask(Guid Id, string TaskType, string Status, DateTimeOffset CreatedAt, double? ProgressPercentage,
  string? UserErrorMessage, string? ErrorDetails, string? UserStatusMsg);

public record GeometryCheckTask(Guid Id, string InputModelUploadId, string? OutputModelId, string? FeedbackJsonUploadId,
  DateTimeOffset CreatedAt, SolveTask Task);

/// <summary>A check in progress: its outcome is worked out at the start and shown once its polls have run.</summary>
public class CheckRun
{
  public required Guid Id { get; init; }
  public required long InputUploadId { get; init; }
  public required CheckOutcome Outcome { get; init; }
  public int Polls { get; set; }
  public bool Cancelled { get; set; }
}

public record CheckOutcome(long FeedbackUploadId, long? MeshUploadId);

public class Store
{
  long _nextFileId = 1000;

  public ConcurrentDictionary<string, Project> Projects { get; } = new();
  public ConcurrentDictionary<Guid, Space> Spaces { get; } = new();
  public ConcurrentDictionary<Guid, ModelBase> ModelBases { get; } = new();
  public ConcurrentDictionary<Guid, Model> Models { get; } = new();
  public ConcurrentDictionary<string, User> UsersByAuth0Id { get; } = new();
  public ConcurrentDictionary<long, StoredFile> Files { get; } = new();
  public ConcurrentDictionary<Guid, CheckRun> Checks { get; } = new();

  public StoredFile AddFile(string fileName, string userId, byte[] bytes)
  {
    var file = new StoredFile(Interlocked.Increment(ref _nextFileId), fileName, userId, bytes);
    Files[file.Id] = file;
    return file;
  }
}
