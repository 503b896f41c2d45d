using System;

namespace Quantum.Core {
  using Quantum;

  /// <summary>
  /// A ring buffer that can be used as either FIFO (first in, first out) or FILO (first in, last out) list.
  /// </summary>
  /// <typeparam name="T">The type of the buffered items.</typeparam>
  public class RingBuffer<T> {
    /// <summary>
    /// Capacity of the list.
    /// </summary>
    public int Capacity { get; }

    /// <summary>
    /// Current size of the list.
    /// </summary>
    public int Size { get; private set; }

    /// <summary>
    /// Reading the values from buffer and keeping them in array.
    /// </summary>
    public T[] ToArray { get => array; }

    /// <summary>
    /// True if the list has <see cref="Size"/> equal to <see cref="Capacity"/>.
    /// </summary>
    public bool IsFull { get => Size == Capacity; }

    /// <summary>
    /// True if the list has <see cref="Size"/> equal to 0.
    /// </summary>
    public bool IsEmpty { get => Size == 0; }



    /// <summary>
    /// start points at the first item and end one past the last; when full they are equal.
    /// </summary>
    readonly T[] array;
    int start;
    int end;



    /// <summary>
    /// Initializes a new instance of the <see cref="RingBuffer{T}"/> class.
    /// </summary>
    /// <param name="capacity">The capacity of the list.</param>
    public RingBuffer(int capacity) {
      if (capacity <= 0) throw new System.ArgumentException("Capacity has to be 1 or greater.");
      Capacity = capacity;
      array = new T[capacity];
      System.Array.Clear(array, 0, capacity);
    }

    /// <summary>
    /// Clears the buffer by resetting the position and size.
    /// </summary>
    public void Clear() {
      System.Array.Clear(array, 0, Capacity);
      start = end = Size = 0;
    }

    /// <summary>
    /// Adds item to the end of the list. Overrides beginning of the list if
    /// <see cref="IsFull"/> is true.
    /// </summary>
    /// <param name="item">The item to add.</param>
    public void PushBack(T item) {
      // When full, writing at end overwrites the oldest item, and start moves on with end so Size
      // stays at Capacity.
      array[end] = item;
      end = Increment(end, Capacity);
      if (IsFull) start = end;
      else Size++;
    }

    /// <summary>
    /// Adds item to the start of the list. Overrides end of the list if 
    /// <see cref="IsFull"/> is true.
    /// </summary>
    /// <param name="item">The item to add.</param>
    public void PushFront(T item) {
      // When full, the new item overwrites the slot holding the newest item, and end moves back to
      // match start.
      start = Decrement(start, Capacity);
      array[start] = item;
      if (IsFull) end = start;
      else Size++;
    }

    /// <summary>
    /// Gets and removes item from the end of the list.
    /// </summary>
    /// <returns>The item from the end of the list.</returns>
    /// <exception cref="InvalidOperationException" />
    public T PopBack() {
      if (IsEmpty) throw new System.InvalidOperationException("RingBuffer is empty.");
      end = Decrement(end, Capacity);
      T item = array[end];
      array[end] = default;
      Size--;
      return item;
    }

    /// <summary>
    /// Gets and removes item from the beginning of the list.
    /// </summary>
    /// <returns>The item from the beginning of the list.</returns>
    /// <exception cref="InvalidOperationException" />
    public T PopFront() {
      if (IsEmpty) throw new System.InvalidOperationException("RingBuffer is empty.");
      T item = array[start];
      array[start] = default;
      start = Increment(start, Capacity);
      Size--;
      return item;
    }

    /// <summary>
    /// Reads the value from the end of the RingBuffer.
    /// </summary>
    /// <param name="offset">The offset towards the end of the list
    /// (0 is the last added item).</param>
    /// <returns>Item at the end.</returns>
    /// <exception cref="InvalidOperationException" />
    /// <exception cref="IndexOutOfRangeException"/>
    public T PeekBack(int offset = 0) {
      if (IsEmpty) throw new System.InvalidOperationException("RingBuffer is empty.");
      if (offset >= Size) throw new System.IndexOutOfRangeException("Offset > size.");
      if (offset < 0) throw new System.IndexOutOfRangeException("Offset < 0.");
      // Offset 0 reads the slot just before end, e.g. with end 0 and capacity 4 that is index 3.
      int index = Decrement(end, Capacity, 1 + offset);
      return array[index];
    }

    /// <summary>
    /// Reads the value from the beginning of the RingBuffer.
    /// </summary>
    /// <param name="offset">The offset towards the end of the list
    /// (0 is the first added item).</param>
    /// <returns>Item from the beginning.</returns>
    /// <exception cref="InvalidOperationException" />
    /// <exception cref="IndexOutOfRangeException"/>
    public T PeekFront(int offset = 0) {
      if (IsEmpty) throw new System.InvalidOperationException("RingBuffer is empty.");
      if (offset >= Size) throw new System.IndexOutOfRangeException("Offset > size.");
      if (offset < 0) throw new System.IndexOutOfRangeException("Offset < 0.");
      // The modulo wraps past the array end, e.g. start 3, offset 2 and capacity 4 give index 1.
      int index = (start + offset) % Capacity;
      return array[index];
    }



    static int Increment(int i, int capacity, int count = 1) {
      return (i + count) % capacity;
    }

    /// <summary>
    /// Only a single wrap is added, so count must not exceed capacity.
    /// </summary>
    static int Decrement(int i, int capacity, int count = 1) {
      int result = i - count;
      result = (result < 0) ? result + capacity : result;
      return result;
    }
  }
}
