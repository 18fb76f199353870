using System.Reflection;

namespace PelraRio.Common.Extensions
{
    public static class MethodInfoExtensions
    {
        /// <summary>
        /// Invokes an async method and awaits it. The result is the value of a Task&lt;T&gt;, null for
        /// a plain Task, and the return value itself when the method returns no task.
        /// </summary>
        public static async Task<object> InvokeAsync(this MethodInfo self, object target, params object[] arguments)
        {
            object returned = self.Invoke(target, arguments);

            Task task = returned as Task;
            if (task == null)
                return returned;

            await task.ConfigureAwait(false);

            if (!self.ReturnType.IsGenericType)
                return null;

            return task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
        }
    }
}
