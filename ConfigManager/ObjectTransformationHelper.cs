using Newtonsoft.Json;

namespace ConfigManager
{
    public static class ObjectTransformationHelper
    {
        /// <summary>
        /// Copies every public setting through JSON, so the copy shares no collection with the source.
        /// </summary>
        public static T DeepClone<T>(T source)
        {
            return source == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }
}
