using System.Data.Common;

namespace Elladex.Queue.Internal;

/// <summary>Транзиентные ошибки, после которых имеет смысл повторить попытку.</summary>
internal static class QueueTransientErrors
{
    public static bool IsTransient(Exception exception)
        => exception is TimeoutException or DbException { IsTransient: true };
}
