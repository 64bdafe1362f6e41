namespace Elladex.Queue.Abstractions;

/// <summary>
/// Минимальный набор полей тенанта, нужный фоновым задачам. <c>PartitionKey</c> — ключ партиции тенанта.
/// <c>TimeZoneId</c> — идентификатор таймзоны для <see cref="TimeZoneInfo.FindSystemTimeZoneById(System.String)"/>.
/// </summary>
public interface ITenantSchedulingInfo
{
    string PartitionKey { get; }

    /// <summary>
    /// May be null. TimeZoneOffsetSeconds is given separately, for example 10800 for +03:00.
    /// </summary>
    string? TimeZoneId { get; }

    /// <summary>Смещение таймзоны тенанта в секундах.</summary>
    int? TimeZoneOffsetSeconds { get; }
}
