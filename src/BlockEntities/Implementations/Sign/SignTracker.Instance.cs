using Welremex;
using Newtonsoft.Json.Linq;

using BlockEntities.Helpers;

using TMPro;

namespace BlockEntities.Implementations.Sign
{
}
