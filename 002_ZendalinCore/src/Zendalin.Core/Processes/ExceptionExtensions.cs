/*
 * Walks the InnerException chain, so a TaskCanceledException wrapped in an AggregateException
 * counts, though only that aggregate's first inner exception is followed.
 */
namespace Zendalin.Core.Processes;

public static class ExceptionExtensions
{
    /// <summary>这个异常本身或它包着的某一层是不是取消。</summary>
    public static bool IsCancellation(this Exception exception)
    {
        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            if (e is OperationCanceledException) return true;
        }
        return false;
    }
}
