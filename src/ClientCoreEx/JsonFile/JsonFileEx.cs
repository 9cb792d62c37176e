using System.IO;
using Newtonsoft.Json;

namespace ClientCoreEx.JsonFile
{
    /// <summary>
    /// Reads and writes one object of T as a JSON file.
    /// </summary>
    public static class JsonFileEx<T>
    {
        public static T ReadFile(string fileName)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(fileName));
        }

        public static void WriteFile(T value, string fileName)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
