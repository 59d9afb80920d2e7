using System.Threading;

namespace Welremex.Threading
{
    // Many readers or one writer; spins, so hold it briefly. Use by ref, never copy.
    public struct ReadWriteSpinLock
    {
        // Reader count, or -1 while a writer holds it.
        private int state;

        public void EnterReader()
        {
            SpinWait spin = default;
            while (true)
            {
                int s = Volatile.Read(ref state);
                if (s >= 0 && Interlocked.CompareExchange(ref state, s + 1, s) == s)
                {
                    return;
                }
                spin.SpinOnce();
            }
        }

        public void ExitReader()
        {
            Interlocked.Decrement(ref state);
        }

        public void EnterWriter()
        {
            SpinWait spin = default;
            while (Interlocked.CompareExchange(ref state, -1, 0) != 0)
            {
                spin.SpinOnce();
            }
        }

        public void ExitWriter()
        {
            Volatile.Write(ref state, 0);
        }
    }
}
