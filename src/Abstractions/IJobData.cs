using System.Text.Json.Serialization;

namespace Elladex.Queue.Abstractions;

/// <summary>
/// Служебные поля данных джобы. <c>JobKey</c> — тип+параметры, по нему защита от дублей.
/// <c>PartitionKey</c> — ключ партиции.
/// </summary>
public interface IJobData
{
    /// <summary>
    /// Jobs with equal keys count as duplicates, so EnqueueAsync returns null.
    /// </summary>
    [JsonIgnore] string JobKey { get; }

    [JsonIgnore] string PartitionKey { get; }
}
