// Stand-in for the CC-ure client library and its server (not served by any registry): only the
// members that src/ calls. The "server" is the JSON data file ccure-server.json next to the
// program: connecting loads it, lookups read it, and every change is saved back to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SoftwareHouse.CrossFire.Common.ClientInterfaceLayer;
using SoftwareHouse.CrossFire.Common.Core;
using SoftwareHouse.CrossFire.Common.ObjectDefinitions;
using SoftwareHouse.CrossFire.Common.Objects;
using SoftwareHouse.NextGen.Common.SecurityObjects;

namespace SoftwareHouse.CrossFire.Common.ClientInterfaceLayer
{
    public enum ClientServerConnectedStatus { NotConnected, Connected, Connected_ChangedUri }
}

namespace SoftwareHouse.CrossFire.Common.Core
{
    public class ServerFault
    {
        public string ResourceId { get; set; }
        public int FaultCode { get; set; }
        public string Message { get; set; }
    }

    public class ServerResult
    {
        public ServerFault Fault { get; set; }
        public Exception Exception { get; set; }
    }

    public static class CoreEnvironment
    {
        public static string MachineName => Environment.MachineName;
    }
}

namespace SoftwareHouse.CrossFire.Common.ObjectDefinitions
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum JournalPartitionRule { Server }
}

namespace SoftwareHouse.CrossFire.Common.Objects
{
    public class CrossFireObject
    {
        public int ObjectID { get; set; }
        [JsonIgnore] public int ObjectKey => ObjectID;
        public Guid GUID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A journal entry; Send appends it, with all that was set on it, to the server's Journal.</summary>
    public class Journaling2
    {
        public Journaling2(Type messageFormat) { MessageFormat = messageFormat.Name; }

        public string MessageFormat { get; }
        public string MessageType { get; set; }
        public JournalPartitionRule PartitionIDRule { get; set; }
        public DateTime MessageUTC { get; set; }
        public DateTime MessageDateTime { get; set; }
        public DateTime ServerUTC { get; set; }
        public DateTime ServerDateTime { get; set; }
        public int MessageLocaleOffset { get; set; }
        public object PrimaryObject { get; set; }
        public string PrimaryObjectName { get; set; }
        public object SecondaryObject { get; set; }
        public string SecondaryObjectName { get; set; }
        public string ApplicationServer { get; set; }
        public List<string> MessageItems { get; } = new List<string>();
        public List<string> XmlTags { get; } = new List<string>();
        public List<JObject> Objects { get; } = new List<JObject>();
        public Dictionary<string, JObject> MessageCodes { get; } = new Dictionary<string, JObject>();

        public void AddMessageItem(string xml) => MessageItems.Add(xml);
        public void AddMessageItem(string name, string value) =>
            MessageItems.Add("<" + name + ">" + System.Security.SecurityElement.Escape(value) + "</" + name + ">");
        public void AddXmlTag(string tag) => XmlTags.Add(tag);
        public void AddObject(Guid guid, string name) => Objects.Add(new JObject { ["GUID"] = guid, ["Name"] = name });
        public void SetMessageCode(string name, string text, int code) =>
            MessageCodes[name] = new JObject { ["Text"] = text, ["Code"] = code };

        public ServerResult Send() =>
            SoftwareHouse.CrossFire.Client.Core.ClientServerConnection.Instance.Change(db => ((JArray)db["Journal"]).Add(JObject.FromObject(this)));
    }
}

namespace SoftwareHouse.NextGen.Common.SecurityObjectDefinitions
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DoorAdmitStatus { Normal, OnceAdmit, OnceReject }
}

namespace SoftwareHouse.NextGen.Common.SecurityObjects
{
    public class Personnel : CrossFireObject
    {
        public int AreaKey { get; set; }
        public DateTime AreaAccessTime { get; set; }
    }

    public class Area : CrossFireObject { }

    public class Door : CrossFireObject
    {
        public SoftwareHouse.NextGen.Common.SecurityObjectDefinitions.DoorAdmitStatus AdmitStatus { get; set; }
    }
}

namespace SoftwareHouse.NextGen.Common.LogMessageFormats
{
    public class CardAdmitted { }
    public class CardRejected { }
}

namespace SoftwareHouse.CrossFire.Client.Core
{
    /// <summary>The object types that the server's lists hold, by name.</summary>
    public class DataTypeService
    {
        public static DataTypeService Instance { get; } = new DataTypeService();
        internal HashSet<Type> Types { get; } = new HashSet<Type>();

        public void RegisterTypeDescriptors()
        {
            Types.UnionWith(new[] { typeof(Personnel), typeof(Area), typeof(Door) });
        }
    }

    public static class ClientComponentsManager
    {
        public static void UnloadClientComponents() => DataTypeService.Instance.Types.Clear();
    }

    public class ClientServerConnection : IDisposable
    {
        public static ClientServerConnection Instance { get; } = new ClientServerConnection();
        private static readonly string DataFile = Path.Combine(Path.GetDirectoryName(typeof(ClientServerConnection).Assembly.Location), "ccure-server.json");
        private JObject db;

        public static ClientServerConnectedStatus IsChannelWired(Uri uri) =>
            Instance.db != null ? ClientServerConnectedStatus.Connected : ClientServerConnectedStatus.NotConnected;

        /// <summary>Connects when the server's data file can be loaded.</summary>
        public bool ChangeUriAndConnect(Uri uri)
        {
            try
            {
                db = JObject.Parse(File.ReadAllText(DataFile));
            }
            catch (Exception)
            {
                db = null;
            }
            return db != null;
        }

        public void Dispose() => db = null;

        /// <summary>The object of that type whose property, named before "=?", equals args[0]; else null.</summary>
        public object FindObject(Type type, string where, object[] args)
        {
            if (db == null) return NotConnected();
            if (!DataTypeService.Instance.Types.Contains(type))
                return new ServerResult { Exception = new InvalidOperationException("No type descriptor for " + type + ".") };
            string property = where.Substring(0, where.IndexOf('='));
            JToken row = db[type.Name]?.FirstOrDefault(o => o[property]?.ToString() == args[0].ToString());
            return row?.ToObject(type);
        }

        public ServerResult PersistObject(object obj, object context) => Change(db =>
        {
            JToken row = Row(db[obj.GetType().Name], ((CrossFireObject)obj).ObjectID);
            row.Replace(JObject.FromObject(obj));
        });

        public ServerResult UpdateObject(int objectKey, string[] propertyNames, object[] values) => Change(db =>
        {
            JToken row = Row(db["Personnel"].Concat(db["Area"]).Concat(db["Door"]), objectKey);
            for (int i = 0; i < propertyNames.Length; i++)
            {
                row[propertyNames[i]] = JToken.FromObject(values[i]);
                ((JArray)db["Changes"]).Add(new JObject { ["ObjectID"] = objectKey, [propertyNames[i]] = row[propertyNames[i]] });
            }
        });

        private static JToken Row(IEnumerable<JToken> rows, int objectId) =>
            rows.FirstOrDefault(o => (int)o["ObjectID"] == objectId) ?? throw new KeyNotFoundException("No object with ObjectID " + objectId + ".");

        /// <summary>Applies a change to the server's data and saves its file.</summary>
        internal ServerResult Change(Action<JObject> change)
        {
            if (db == null) return NotConnected();
            try
            {
                change(db);
                File.WriteAllText(DataFile, db.ToString());
                return new ServerResult();
            }
            catch (Exception e)
            {
                return new ServerResult { Exception = e };
            }
        }

        private static ServerResult NotConnected() => new ServerResult
        {
            Fault = new ServerFault { ResourceId = "COMMUNICATION_ERROR_OCCURED", FaultCode = 0, Message = "Not connected to the server." }
        };
    }
}
