// Stands in for the game client's spreadsheet printer view; it is not rebuilt and draws nothing.
using UnityEngine;

namespace DebugState
{
    public class PrintSpreadsheetOnGUI : MonoBehaviour
    {
    }
}
