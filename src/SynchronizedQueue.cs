/*
 * FIFO queue whose enqueue and dequeue each run under one private lock.
 */
using System.Collections.Generic;

namespace Quantum {
	internal class SynchronizedQueue<T> {
		private object _lock = new object();
		private Queue<T> _queue = new Queue<T>();

		public void Enqueue(T value) {
			lock (_lock) {
				_queue.Enqueue(value);
			}
		}
		
		/// <summary>
		/// Checks the count and dequeues under the same lock, so two threads never remove the same
		/// item.
		/// </summary>
		public bool TryDequeue(out T value) {
			lock (_lock) {
				if (_queue.Count > 0) {
					value = _queue.Dequeue();
					return true;
				}
				value = default;
				return false;
			}
		}
	}
}
