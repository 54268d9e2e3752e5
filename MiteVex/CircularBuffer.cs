using System;

namespace MiteVex
{
    /// <summary>
    /// Circular queue for object of given type (queue of structures can't be null)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CircularBuffer<T>
    {
        /// <summary>
        /// Only RemoveForPlot reads this; when set, an empty plot read returns default(T) instead
        /// of throwing.
        /// </summary>
        public bool NoExceptions;
        public bool AutomaticallyDiscardOldestElements = true;
        protected int maxCapacity;
        protected int numStoredElements;
        /// <summary>
        /// A second cursor over the stored elements: unplotted elements are always the newest
        /// numUnplottedElements of the stored ones, starting at oldestUnplottedPtr.
        /// </summary>
        protected int numUnplottedElements;


        protected T[] dataArray;
        /// <summary>
        /// Only one of dataArray and dataArrayForDouble is allocated, depending on the constructor
        /// flags, so Add and AddDouble each need the matching one.
        /// </summary>
        protected double[] dataArrayForDouble;
        protected int oldestPtr;
        protected int oldestUnplottedPtr;
        protected int nextItemPtr;
        int removeCount;

        public long NumSamplesEverAdded { get; private set; }

        /// <summary>
        /// Create a circular buffer that can hold the specified number of elements of the given type.
        /// </summary>
        public CircularBuffer(int _size, bool useFastArrayForDouble = false)
        {
            maxCapacity = _size;
            if (typeof(T) == typeof(double) && useFastArrayForDouble)
                dataArrayForDouble = new double[maxCapacity];
            else
                dataArray = new T[maxCapacity];
        }

        /// <summary>
        /// Add an element to the circular buffer at the current position. When the buffer is full, the oldest stored elements will be discarded to make room for the newest element.
        /// </summary>
        /// <param name="newData"></param>
        public void Add(T newData)
        {
            lock (this)
            {
                if (numStoredElements == maxCapacity) // full
                {
                    if (!AutomaticallyDiscardOldestElements)
                        throw new Exception("Can't add data to full circular buffer");
                    // When the oldest element is overwritten while still unplotted, the plot
                    // cursor moves forward with it, so it never points at a reused slot.
                    if (oldestPtr == oldestUnplottedPtr && numUnplottedElements > 0)
                    {
                        oldestUnplottedPtr++;
                        if (oldestUnplottedPtr == maxCapacity)
                            oldestUnplottedPtr = 0;
                        numUnplottedElements--;
                    }
                    oldestPtr++;
                    if (oldestPtr >= maxCapacity)
                        oldestPtr = 0;
                    dataArray[nextItemPtr] = newData;
                    nextItemPtr++;
                    if (nextItemPtr >= maxCapacity)
                        nextItemPtr = 0;
                    // When full, the stored count stays at capacity while the unplotted count
                    // grows by one for the new element.
                    numUnplottedElements++;
                    NumSamplesEverAdded++;
                }
                else  // not yet full
                {
                    dataArray[nextItemPtr] = newData;
                    nextItemPtr++;
                    if (nextItemPtr >= maxCapacity)
                        nextItemPtr = 0;
                    numStoredElements++;
                    numUnplottedElements++;
                    NumSamplesEverAdded++;
                }
            }
        }

        public void AddDouble(double newData)
        {
            lock (this)
            {
                if (numStoredElements == maxCapacity) // full
                {
                    if (!AutomaticallyDiscardOldestElements)
                        throw new Exception("Can't add data to full circular buffer");
                    if (oldestPtr == oldestUnplottedPtr && numUnplottedElements > 0)
                    {
                        oldestUnplottedPtr++;
                        if (oldestUnplottedPtr == maxCapacity)
                            oldestUnplottedPtr = 0;
                        numUnplottedElements--;
                    }
                    oldestPtr++;
                    if (oldestPtr >= maxCapacity)
                        oldestPtr = 0;
                    // Only the full branch checks for a null array; the not-full branch writes to
                    // it directly.
                    if (dataArrayForDouble != null)
                        dataArrayForDouble[nextItemPtr] = newData;
                    nextItemPtr++;
                    if (nextItemPtr >= maxCapacity)
                        nextItemPtr = 0;
                    numUnplottedElements++;
                    NumSamplesEverAdded++;
                }
                else  // not yet full
                {
                    dataArrayForDouble[nextItemPtr] = newData;
                    nextItemPtr++;
                    if (nextItemPtr >= maxCapacity)
                        nextItemPtr = 0;
                    numStoredElements++;
                    numUnplottedElements++;
                    NumSamplesEverAdded++;
                }
            }
        }
        /// <summary>
        /// Remove all previously added elements from the buffer.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                // Array contents are left in place; only the pointers and counts are reset.
                oldestPtr = nextItemPtr = numStoredElements = numUnplottedElements = oldestUnplottedPtr = 0;
                NumSamplesEverAdded = 0;
            }
        }

        public T Remove()
        {
            lock (this)
            {
                if (numStoredElements == 0)
                    throw new Exception("Can't remove data from an empty circular buffer");
                T removeMeResult = dataArray[oldestPtr];
                // Removing the oldest element also takes it out of the unplotted set when the two
                // cursors coincide.
                if (oldestPtr == oldestUnplottedPtr && numUnplottedElements > 0)
                {
                    oldestUnplottedPtr++;
                    if (oldestUnplottedPtr >= maxCapacity)
                        oldestUnplottedPtr = 0;
                    numUnplottedElements--;
                }
                oldestPtr++;
                if (oldestPtr >= maxCapacity)
                    oldestPtr = 0;
                numStoredElements--;
                return removeMeResult;
            }
        }

        public T RemoveForPlot()
        {
            lock (this)
            {
                if (numUnplottedElements == 0)
                {
                    if (NoExceptions)
                        return default(T);
                    throw new Exception("No unplotted items remain");
                }
                // Reading for plot leaves the element stored; only the plot cursor moves.
                T removeMeResult = dataArray[oldestUnplottedPtr];
                oldestUnplottedPtr++;
                if (oldestUnplottedPtr >= maxCapacity)
                    oldestUnplottedPtr = 0;
                numUnplottedElements--;
                return removeMeResult;
            }
        }

        /// <summary>
        /// Copies the next n unplotted elements of a buffer made with useFastArrayForDouble, oldest first, to the start
        /// of dest and moves the plot cursor past them; n is cut to the number of unplotted elements.
        /// </summary>
        public void RemoveNForPlot(int n, ref double[] dest)
        {
            lock (this)
            {
                if (numUnplottedElements < n)
                    n = numUnplottedElements;
                int firstPart = Math.Min(n, maxCapacity - oldestUnplottedPtr);
                Array.Copy(dataArrayForDouble, oldestUnplottedPtr, dest, 0, firstPart);
                Array.Copy(dataArrayForDouble, 0, dest, firstPart, n - firstPart);
                oldestUnplottedPtr = (oldestUnplottedPtr + n) % maxCapacity;
                numUnplottedElements -= n;
            }
        }

        public void DiscardForPlot(int n)
        {
            lock (this)
            {
                // Asking for more than remain discards everything left; a single subtraction of
                // maxCapacity is enough because n never exceeds the unplotted count.
                if (numUnplottedElements < n)
                    n = numUnplottedElements;

                oldestUnplottedPtr += n;
                if (oldestUnplottedPtr >= maxCapacity)
                    oldestUnplottedPtr -= maxCapacity;
                numUnplottedElements -= n;
            }
        }

        public void RemoveAllForPlot()
        {
            lock (this)
            {
                if (numUnplottedElements == 0)
                    return;
                // The next write position is the end of the newest data, so the plot cursor jumps
                // there with nothing left unplotted.
                oldestUnplottedPtr = nextItemPtr;
                numUnplottedElements = 0;
            }
        }

        public void RestoreUnplottedStatus()
        {
            lock (this)
            {
                numUnplottedElements = numStoredElements;
                oldestUnplottedPtr = oldestPtr;
            }
        }

        /// <summary>
        /// In cumulative mode, moves the plot cursor back by up to numElementsToRestore older
        /// elements. In noncumulative mode, sets the unplotted total to that many, and makes no
        /// change if it is already larger. Returns how many elements were added back.
        /// </summary>
        public int RestoreUnplottedStatus(int numElementsToRestore, bool cumulative = true)
        {
            lock (this)
            {
                int numElementsRestored;
                if (cumulative)
                {
                    if(numUnplottedElements + numElementsToRestore > numStoredElements)
                        numElementsToRestore = numStoredElements - numUnplottedElements;
                    numUnplottedElements += numElementsToRestore;
                    oldestUnplottedPtr -= numElementsToRestore;
                    if (oldestUnplottedPtr < 0) // assume pointer is at most 1 position preof maxedcapacity
                        oldestUnplottedPtr += maxCapacity;
                    return numElementsToRestore;
                }
                //noncumulative
                if (numElementsToRestore > numStoredElements)// normal case
                    numElementsToRestore = numStoredElements;
                if (numElementsToRestore < numUnplottedElements)//overflow
                    return 0;// no change
                numElementsRestored = numElementsToRestore - numUnplottedElements;
                numUnplottedElements = numElementsToRestore;
                oldestUnplottedPtr -= numElementsRestored;
                if (oldestUnplottedPtr < 0) // assume pointer is at most 1 position preof maxedcapacity
                    oldestUnplottedPtr += maxCapacity;
                return numElementsRestored;
            }
        }
        /// <summary>
        /// Drops the oldest element and returns a 1 kHz sine sample of amplitude 32000 at the given
        /// rate instead of stored data; the phase counter keeps running across calls and is not
        /// reset by Clear.
        /// </summary>
        public double RemoveTest(double sampleRate)
        {
            lock (this)
            {
                if (IsEmpty)
                    throw new Exception("Can't remove data from an empty circular buffer");
                oldestPtr++;
                if (oldestPtr >= maxCapacity)
                    oldestPtr = 0;
                numStoredElements--;
                return (32000.0 * Math.Sin(removeCount++ * 1000.0 * 2.0 * 3.14159 / sampleRate));
            }
        }
        
        

        public bool IsEmpty
        {
            get
            {
                lock (this)
                {
                    return (numStoredElements == 0);
                }
            }
        }

        public bool IsFull
        {
            get
            {
                lock (this)
                {
                    return (numStoredElements == maxCapacity);
                }
            }
        }

        protected int NextLocation(int currentLocation)
        {
            lock (this)
            {
                currentLocation++;
                if (currentLocation == maxCapacity)
                    return 0;
                return currentLocation;
            }
        }

        /// <summary>
        /// Read without the lock, so the value may already be stale when it is used.
        /// </summary>
        public int NumStoredElements
        {
            get
            {
                return numStoredElements;
            }
        }

        public int NumUnplottedElements

        {
            get
            {
                return numUnplottedElements;
            }
        }

        public void MarkAllItemsUnplotted()
        {
            lock (this)
            {
                oldestUnplottedPtr = oldestPtr;
                numUnplottedElements = numStoredElements;
            } 
        }

        /// <summary>
        /// How many elements will fit into the buffer.
        /// </summary>
        public int MaxCapacity
        {
            get
            {
                return maxCapacity;
            }
        }

        /// <summary>
        /// How many more elements can be added to he buffer before it becomes full (so any additional add calls will discard the oldest elements)
        /// </summary>
        public int RemainingCapacity
        {
            get
            {
                return maxCapacity - numStoredElements;
            }
        }

        /// <summary>
        /// Provide direct read-only access to the underlying array. Warning: reading from this array does not ensure serial  
        /// ordering because the storage order changes as new elements are added.
        /// </summary>
        public T[] DataArray
        {
            get
            {
                return dataArray;
            }
        }

        /// <summary>
        /// Read an element without removing it from the queue; peeking at index 0 looks at the
        /// newest element while peeking at the highest possible index looks at the oldest element.
        /// </summary>
        /// <param name="index">Specify 0 to peek at the most-recently-added element, or higher values
        /// for successively older elements.</param>
        /// <returns>The requested element</returns>
        public T PeekFromNewest(int index)
        {
            lock (this)
            {
                // (oldestptr + numStoredElements - 1) is the newest element
                // (newestPtr - numStoredElements + 1) is the oldest element
                if (index >= numStoredElements)
                    throw new Exception("not enough elements in buffer to satisfy request");
                // Adding maxCapacity keeps the index non-negative before wrapping, e.g. capacity
                // 10, nextItemPtr 0, index 0 gives slot 9.
                int newestPtr = nextItemPtr + maxCapacity - 1 - index;
                if (newestPtr >= maxCapacity)
                    newestPtr -= maxCapacity;
                return dataArray[newestPtr];
            }
        }

        public T PeekOldest
        {
            get
            {
                lock (this)
                {
                    if (numStoredElements == 0)
                        throw new Exception("no data to peek");
                    return dataArray[oldestPtr];
                }
            }

        }
    }
}
