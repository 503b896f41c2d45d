using System.Collections.Generic;

namespace Quantum {
	/// <summary>
	/// Queue whose every operation takes one lock, so assets can be queued for disposal from any
	/// thread.
	/// </summary>
	internal class SynchronizedQueue<T> {
		private object _lock = new object();
		private Queue<T> _r = new Queue<T>();

		public void Enqueue(T value) {
			lock (_lock) {
				_r.Enqueue(value);
			}
		}
		
		public bool TryDequeue(out T value) {
			lock (_lock) {
				if (_r.Count > 0) {
					value = _r.Dequeue();
					return true;
				}
				value = default;
				return false;
			}
		}
	}
}
