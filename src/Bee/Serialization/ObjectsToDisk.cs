using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Bee.Serialization
{
    // The file is one JSON object that holds each object under its type's full name, e.g.
    // {"My.Namespace.Settings": {"Name": "x"}}, so another program can write and read it.
    public class ObjectsToDisk
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        readonly Dictionary<string, JsonElement> _objects = new Dictionary<string, JsonElement>();

        public void Add(Type type, object obj) => _objects[type.FullName] = JsonSerializer.SerializeToElement(obj, type, Options);

        public void Write(string path)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            File.WriteAllText(path, JsonSerializer.Serialize(_objects, Options));
        }
    }

    public class ObjectsFromDisk
    {
        readonly Dictionary<string, JsonElement> _objects;

        public ObjectsFromDisk(string path)
        {
            _objects = path == null ? new Dictionary<string, JsonElement>() : Parse(File.ReadAllText(path));
        }

        ObjectsFromDisk(Dictionary<string, JsonElement> objects)
        {
            _objects = objects;
        }

        public static ObjectsFromDisk FromString(string json) => new ObjectsFromDisk(Parse(json));

        static Dictionary<string, JsonElement> Parse(string json) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, ObjectsToDisk.Options);

        // Null when no object of that type was written.
        public object Get(Type type) => _objects.TryGetValue(type.FullName, out var element) ? element.Deserialize(type, ObjectsToDisk.Options) : null;
    }
}
