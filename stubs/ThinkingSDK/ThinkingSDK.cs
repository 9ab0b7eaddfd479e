// Stand-in for the ThinkingSDK.PC analytics SDK (not served on NuGet): nothing is sent over the
// network; every tracked event is appended as one JSON line to logs/track-events.log.
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ThinkingSDK.PC
{
    /// <summary>
    /// One shared recorder. Events tracked before InitThinkingPCSDK are recorded as well.
    /// </summary>
    public class ThinkingPCSDKManager
    {
        private static readonly object instanceLock = new object();
        private static ThinkingPCSDKManager instance;

        private readonly object writeLock = new object();
        private readonly Dictionary<string, object> superProperties = new Dictionary<string, object>();

        public static ThinkingPCSDKManager getInstance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new ThinkingPCSDKManager();
                }
                return instance;
            }
        }

        private ThinkingPCSDKManager()
        {
        }

        /// <summary>
        /// Records the project id, collector address, instance name and flag as a line of its
        /// own ("#init"); the address is never contacted.
        /// </summary>
        public void InitThinkingPCSDK(string appId, string serverUrl, string name, bool flag)
        {
            lock (writeLock)
            {
                Append("#init", new Dictionary<string, object>
                {
                    { "app_id", appId },
                    { "server_url", serverUrl },
                    { "name", name },
                    { "flag", flag },
                });
            }
        }

        /// <summary>
        /// Adds the builder's values to the properties sent with every later event; a key set
        /// again replaces the earlier value.
        /// </summary>
        public void SetSuperPropperties(ProppertiesBuild properties)
        {
            if (properties == null)
            {
                return;
            }
            lock (writeLock)
            {
                foreach (var pair in properties.Properties)
                {
                    superProperties[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Appends {"event", "time", "properties"} as one line; event properties win over super
        /// properties with the same key.
        /// </summary>
        public void TrackEvent(string eventName, Dictionary<string, object> properties)
        {
            lock (writeLock)
            {
                var merged = new Dictionary<string, object>(superProperties);
                if (properties != null)
                {
                    foreach (var pair in properties)
                    {
                        merged[pair.Key] = pair.Value;
                    }
                }
                Append(eventName, merged);
            }
        }

        /// <summary>
        /// Called under writeLock. A failed write is dropped, as analytics must not stop the
        /// caller.
        /// </summary>
        private void Append(string eventName, Dictionary<string, object> properties)
        {
            var record = new Dictionary<string, object>
            {
                { "event", eventName },
                { "time", DateTimeOffset.Now.ToString("o") },
                { "properties", properties },
            };
            try
            {
                string line = JsonConvert.SerializeObject(record, Formatting.None);
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "track-events.log"), line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("track event not recorded: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Builder for the super properties; each call sets one key and returns the builder.
    /// </summary>
    public class ProppertiesBuild
    {
        internal Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public ProppertiesBuild GameId(string value)
        {
            return Set("game_id", value);
        }

        public ProppertiesBuild GameName(string value)
        {
            return Set("game_name", value);
        }

        public ProppertiesBuild GameCode(string value)
        {
            return Set("game_code", value);
        }

        public ProppertiesBuild AppVersion(string value)
        {
            return Set("app_version", value);
        }

        public ProppertiesBuild PackageName(string value)
        {
            return Set("package_name", value);
        }

        public ProppertiesBuild ChannelId(string value)
        {
            return Set("channel_id", value);
        }

        public ProppertiesBuild SubChannelId(string value)
        {
            return Set("sub_channel_id", value);
        }

        public ProppertiesBuild BuildCode(string value)
        {
            return Set("build_code", value);
        }

        private ProppertiesBuild Set(string key, string value)
        {
            Properties[key] = value;
            return this;
        }
    }
}
