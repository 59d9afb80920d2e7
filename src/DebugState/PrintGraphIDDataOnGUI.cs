/*
 * Shows a panel listing navmesh graph sizes read from the pathing manager's native context. Update
 * rebuilds the data every frame: it sums all sizes into totalMeshCount, only counts graphs of size
 * 16 or less, and sorts the larger ones by size descending. OnGUI draws the result on a black
 * background with a CLOSE button that deactivates the object. OnEnable creates the background
 * texture and OnDisable destroys it.
 */
using System.Collections.Generic;
using AI;
using Welremex.Collections.Native;
using UnityEngine;

namespace DebugState;

public class PrintGraphIDDataOnGUI : MonoBehaviour
{
    private struct Entry
    {
        public NavMeshGraphID GraphID;
        public int Size;
    }

    private Vector2 scroll;

    private GUIStyle bgStyle;

    private Texture2D bg;

    private List<Entry> list;

    private List<NavMeshGraphID> listTiny;

    private int totalMeshCount;

    private NavMeshGraphID maxID;

    private const int TINY_THRESHOLD = 16;

    private void OnEnable()
    {
        bgStyle = new GUIStyle(GUI.skin.box);
        bg = MakeTex(1, 1, Color.black);
        bgStyle.normal.background = bg;
    }

    private void OnDisable()
    {
        bgStyle = null;
        Object.DestroyImmediate(bg);
    }

    /// <summary>
    /// When no data manager is available, it returns early and the lists keep their previous
    /// contents.
    /// </summary>
    private void Update()
    {
        if (list == null)
        {
            list = new List<Entry>(100);
        }

        if (listTiny == null)
        {
            listTiny = new List<NavMeshGraphID>(100);
        }

        PathingManager.DataManager usedDataManager = ServerManager.PathingManager?.UsedDataManager;
        if (usedDataManager == null)
        {
            return;
        }

        // Ref locals reach the native context and dictionary in place instead of copying them.
        ref NativeContext reference = ref usedDataManager.nativeContext.GetRef();
        ref UnsafeNativeDictionary<int, int, UnsafeIntHasher, UnsafePersistentAllocator> navGraphSizes = ref reference.NavGraphSizes;
        // Shows the ID one below the next ID to be issued.
        maxID = new NavMeshGraphID(reference.NextGraphID - 1);
        list.Clear();
        listTiny.Clear();
        totalMeshCount = 0;
        UnsafeNativeDictionary<int, int, UnsafeIntHasher, UnsafePersistentAllocator>.Enumerator enumerator = navGraphSizes.GetEnumerator();
        while (enumerator.MoveNext())
        {
            NavMeshGraphID graphID = new NavMeshGraphID(enumerator.Current.key);
            int value = enumerator.Current.value;
            totalMeshCount += value;
            // Graphs at or below the threshold still add to totalMeshCount, but only their IDs are
            // kept, and only their count is shown.
            if (value <= TINY_THRESHOLD)
            {
                listTiny.Add(graphID);
                continue;
            }

            list.Add(new Entry
            {
                GraphID = graphID,
                Size = value
            });
        }

        list.Sort((Entry a, Entry b) => b.Size.CompareTo(a.Size));
    }

    private void OnGUI()
    {
        // Covers the screen except a 300-pixel strip on the right.
        GUI.Box(new Rect(0f, 0f, Screen.width - 300, Screen.height), "GraphID data", bgStyle);
        using GUILayout.ScrollViewScope scrollViewScope = new GUILayout.ScrollViewScope(scroll, GUILayout.Width(Screen.width - 300));
        scroll = scrollViewScope.scrollPosition;
        GUILayout.Space(30f);
        if (GUILayout.Button("CLOSE"))
        {
            base.gameObject.SetActive(false);
        }

        GUILayout.Label($"Max ID: {maxID.ID}, graph count: {list.Count} + {listTiny.Count}, navmesh count: {totalMeshCount}");
        for (int i = 0; i < list.Count; i++)
        {
            Entry entry = list[i];
            GUILayout.Label($"ID #{entry.GraphID.ID} size {entry.Size}");
        }

        GUILayout.Label($"Size <= {TINY_THRESHOLD} entries: {listTiny.Count}");
    }

    /// <summary>
    /// Builds a solid-colour texture; Apply uploads the SetPixels data so the texture can be drawn.
    /// </summary>
    private static Texture2D MakeTex(int width, int height, Color col)
    {
        Color[] array = new Color[width * height];
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = col;
        }

        Texture2D texture2D = new Texture2D(width, height);
        texture2D.SetPixels(array);
        texture2D.Apply();
        return texture2D;
    }
}
