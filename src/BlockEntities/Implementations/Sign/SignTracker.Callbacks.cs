using Welremex;
using Newtonsoft.Json.Linq;

using BlockEntities.Helpers;

using NetworkUI;
using static NetworkUI.SignText;
using NetworkUI.Items;

using Shared;

namespace BlockEntities.Implementations.Sign
{
}
