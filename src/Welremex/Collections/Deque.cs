using System.Collections.Generic;

namespace Welremex.Collections
{
    /// <summary>
    /// First-in first-out queue (Enqueue, TryDequeue).
    /// </summary>
    public class Deque<T> : Queue<T>
    {
    }
}
