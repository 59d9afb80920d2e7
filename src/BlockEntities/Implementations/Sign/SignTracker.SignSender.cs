using BlockEntities.Helpers;

using Welremex;
using Welremex.Collections;

using Newtonsoft.Json.Linq;

using NetworkUI;
using static NetworkUI.SignText;
using NetworkUI.Items;

using UnityEngine;

namespace BlockEntities.Implementations.Sign
{
}
