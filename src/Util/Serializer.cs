/*
 * Turns any object into a JSON string through Json.NET's JsonConvert.
 */
using Newtonsoft.Json;

namespace Util {
    public static class Serializer {
        public static string SerializeObject(object value) {
            return JsonConvert.SerializeObject(value);
        }
    }
}
