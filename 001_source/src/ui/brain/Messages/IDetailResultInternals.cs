/*
 * Lets a result object be filled from a Json.NET JObject.
 */
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
    public interface IDetailResultInternals
    {
        void SetResult(JObject result);
    }
}
