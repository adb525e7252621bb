namespace Extentions;

public static class TaskExtentions
{
    /// <summary>
    /// Blocks until the task completes; its exception reaches the caller unwrapped.
    /// </summary>
    public static T RunSync<T>(this Task<T> task) => task.GetAwaiter().GetResult();

    public static void RunSync(this Task task) => task.GetAwaiter().GetResult();

    public static T ThrowIfNull<T>(this T? value) where T : class =>
        value ?? throw new ArgumentNullException(nameof(value));

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }
}
