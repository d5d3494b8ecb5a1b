using System;
using System.Threading.Tasks;

namespace LanlaZa.Communicate.Http.Synchronous
{
	/// <summary>
	/// Blocks the calling thread until a task ends. The task is started on the thread pool, and
	/// its own exception is rethrown rather than an AggregateException.
	/// </summary>
	public static class SynchronousExecutor
	{
		public static void ExecuteSynchronously(Func<Task> function)
		{
			Task.Run(function).GetAwaiter().GetResult();
		}

		public static T ExecuteSynchronously<T>(Func<Task<T>> function)
		{
			return Task.Run(function).GetAwaiter().GetResult();
		}
	}
}
