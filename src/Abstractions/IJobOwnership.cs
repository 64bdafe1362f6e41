namespace Elladex.Queue.Abstractions;

/// <summary>
/// Опциональный контракт для jobData: владелец фоновой задачи.<para/>
/// <c>CompanyId</c> — владелец;
/// <c>OwnerUserId</c> — конкретный инициатор.
/// </summary>
public interface IJobOwnership
{
    /// <summary>
    /// Both owner fields may be null when no owner is set.
    /// </summary>
    Guid? CompanyId { get; }

    Guid? OwnerUserId { get; }
}
