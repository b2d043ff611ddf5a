/*
 * Holds one extension method that can be called on any Task.
 */
using System.Threading.Tasks;

namespace WeighbridgeModule.Utils
{
	static class TaskExtensions
	{
		public static void FireAndForget(this Task task)
		{
		}
	}
}
