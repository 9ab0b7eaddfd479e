/*
 * Pairs an action name with a typed, nullable payload.
 */
namespace Rennevex.Launcher.Bean
{
    internal class WebActionInfo<T>
    {
        public string? actionName { get; set; }
        public T? actionData { get; set; }
    }
}
