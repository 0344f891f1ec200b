// Stand-in for the host program's CECommon library: process-wide state and the deep copy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CECommon
{
    public enum ExecutingAssembly
    {
        Designer,
        CEConverter
    }

    public static class Global
    {
        public static ExecutingAssembly ExecutingAssembly { get; set; }
        public static Guid LoadedConfigId { get; set; }
        public static string LoadedProjectFolder { get; set; }
        public static Dictionary<Guid, Guid> UpdatedStoredIds { get; set; } = new Dictionary<Guid, Guid>();
    }

    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
