/*
 * Sets up remoting serialization. The first Init call registers custom byte converters for
 * MetaSettings and ExceptionBundle, both of which are stored as UTF-8 text. Every call then passes
 * the given type, together with the assembly of a resolved type handle, to ContractHelper.Init.
 */
using System;
using System.Reflection;
using Remoting;
using MetaUI;
using MessagePack;
using MessagePack.Resolvers;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using CoreLib;

namespace Seldevel.Common
{
    public static class RemoteHelper
    {
        private static bool _initialized = false;

        public static void Init(ConstructType type)
        {
            if (!_initialized)
            {
                // The instance is not kept.
                new ToolboxDictionary();

                Serializer.RegisterCustomSerializer<MetaSettings>(SerializeMetaSettings, DeserializeMetaSettings);

                Serializer.RegisterCustomSerializer<Seldevel.ExceptionManagement.ExceptionBundle>((obj) =>
                {
                    return Encoding.UTF8.GetBytes(((Seldevel.ExceptionManagement.ExceptionBundle)obj).ToJson(Formatting.None));
                },
                (t, b) =>
                {
                    return JsonConvert.DeserializeObject<Seldevel.ExceptionManagement.ExceptionBundle>(Encoding.UTF8.GetString(b));
                });

                _initialized = true;
            }

            // Runs outside the _initialized guard, so every Init call repeats it.
            ContractHelper.Init(type, new Assembly[] { Type.GetTypeFromHandle(StreamInfo.RegisterCommand()).Assembly });
        }

        public static byte[] SerializeMetaSettings(object obj)
        {
            string str = ((MetaSettings)obj).Serialize(false);
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// The requested type is ignored; the bytes are always read back as MetaSettings.
        /// </summary>
        public static object DeserializeMetaSettings(Type type, byte[] bytes)
        {
            return MetaSettings.Deserialize(Encoding.UTF8.GetString(bytes));
        }
    }
}
