/*
 * Records for admin views of queued jobs: a filter with paging, a summary row per job, a page with
 * a total count, and a detail view that adds key, payload and result reference.
 */
namespace Elladex.Queue.Abstractions;

/// <summary>
/// Page defaults to 1 and PageSize to 50; this record itself does not validate either value.
/// </summary>
public sealed record JobAdminQuery(
    IReadOnlyCollection<string>? JobTypes = null,
    IReadOnlyCollection<QueueJobProcessingStatus>? ProcessingStatuses = null,
    Guid? CompanyId = null,
    DateTimeOffset? CreatedFrom = null,
    DateTimeOffset? CreatedTo = null,
    int Page = 1,
    int PageSize = 50);

public sealed record JobAdminItem(
    Guid Id,
    string JobType,
    QueueJobProcessingStatus ProcessingStatus,
    JobStatus? Status,
    string? Stage,
    int? Progress,
    Guid? CompanyId,
    string? PartitionKey,
    int ExecuteCounter,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ModifiedAt,
    DateTimeOffset? ProcessedAt);

public sealed record JobAdminPage(
    int Total,
    IReadOnlyList<JobAdminItem> Items);

public sealed record JobAdminDetails(
    JobAdminItem Item,
    string? JobKey,
    string? JobDataJson,
    string? ResultRef,
    DateTimeOffset? StatusUpdatedAt);
