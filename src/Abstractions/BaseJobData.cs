/*
 * Base job payload whose key properties default to null and are left out of serialized JSON.
 */
using System.Text.Json.Serialization;

namespace Elladex.Queue.Abstractions;

public abstract class BaseJobData : IJobData
{
    [JsonIgnore]
    public virtual string? JobKey => null;

    [JsonIgnore]
    public virtual string? PartitionKey => null;
}
