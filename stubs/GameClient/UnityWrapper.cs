// Stands in for the game client's UnityWrapper (its developer tools); it is not rebuilt and its tools do nothing here.
using UnityEngine;

public class UnityWrapper : MonoBehaviour
{
    public static UnityWrapper Instance;

    public void FullGCCollect()
    {
    }

    public void DumpHeapMemory()
    {
    }

    public void GenCallbackDocs()
    {
    }

    public void CheckLocale()
    {
    }

    public void CheckDataReachability()
    {
    }
}
