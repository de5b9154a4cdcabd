// Stand-in for the Firebase Realtime Database (Unity SDK): the same calls, kept in memory in this
// process, and safe to use from a second thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        public static FirebaseDatabase DefaultInstance { get; } = new FirebaseDatabase();
        internal const string url = "https://game-default-rtdb.firebaseio.local";
        internal JsonObject root = new JsonObject();
        public DatabaseReference RootReference => new DatabaseReference(this, new string[0]);
    }

    public class DatabaseReference
    {
        static long lastPushTime;
        static readonly Random random = new Random();
        const string alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        readonly FirebaseDatabase database;
        readonly string[] path;

        internal DatabaseReference(FirebaseDatabase database, string[] path)
        {
            this.database = database;
            this.path = path;
        }

        public string Key => path.Length == 0 ? null : path[path.Length - 1];

        public DatabaseReference Child(string pathString) =>
            new DatabaseReference(database, path.Concat(pathString.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray());

        // A key of 8 characters of time then 12 random ones, in an alphabet that sorts as ASCII, so
        // later keys sort after earlier ones.
        public DatabaseReference Push()
        {
            char[] key = new char[20];
            lock (random)
            {
                // Pushes in the same millisecond stay ordered here by moving the time part on by
                // one; Firebase instead keeps the time and raises the random part.
                long time = lastPushTime = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastPushTime + 1);
                for (int i = 7; i >= 0; i--, time /= 64) key[i] = alphabet[(int)(time % 64)];
                for (int i = 8; i < 20; i++) key[i] = alphabet[random.Next(64)];
            }
            return Child(new string(key));
        }

        public Task<DataSnapshot> GetValueAsync()
        {
            lock (database)
            {
                // The task comes back already complete with a copy of the stored data, where
                // Firebase's read finishes later.
                return Task.FromResult(new DataSnapshot(Key, Find(database.root, path)?.DeepClone()));
            }
        }

        public Task SetValueAsync(object value) => SetRawJsonValueAsync(JsonSerializer.Serialize(value));

        public Task RemoveValueAsync() => SetRawJsonValueAsync("null");

        // Stored as Firebase stores: an array becomes children keyed 0, 1, 2; null and empty objects
        // remove the node, and a parent left empty goes too.
        public Task SetRawJsonValueAsync(string jsonValue)
        {
            JsonNode value = Tidy(JsonNode.Parse(jsonValue));
            lock (database)
            {
                if (path.Length == 0)
                {
                    database.root = value as JsonObject ?? new JsonObject();
                    return Task.CompletedTask;
                }
                JsonObject node = database.root;
                List<JsonObject> parents = new List<JsonObject>();
                foreach (string part in path.Take(path.Length - 1))
                {
                    parents.Add(node);
                    if (!(node[part] is JsonObject next))
                    {
                        if (value == null) return Task.CompletedTask;
                        node[part] = next = new JsonObject();
                    }
                    node = next;
                }
                if (value == null) node.Remove(Key);
                else node[Key] = value;
                for (int i = parents.Count - 1; i >= 0 && node.Count == 0; i--)
                {
                    parents[i].Remove(path[i]);
                    node = parents[i];
                }
            }
            return Task.CompletedTask;
        }

        static JsonNode Tidy(JsonNode node)
        {
            if (node is JsonArray array)
            {
                JsonObject keyed = new JsonObject();
                for (int i = 0; i < array.Count; i++) keyed[i.ToString()] = array[i]?.DeepClone();
                node = keyed;
            }
            if (!(node is JsonObject members)) return node?.DeepClone();
            JsonObject tidy = new JsonObject();
            foreach (KeyValuePair<string, JsonNode> member in members)
            {
                JsonNode value = Tidy(member.Value);
                if (value != null) tidy[member.Key] = value;
            }
            return tidy.Count == 0 ? null : tidy;
        }

        internal static JsonNode Find(JsonNode node, IEnumerable<string> path)
        {
            foreach (string part in path) node = (node as JsonObject)?[part];
            return node;
        }

        public override string ToString() => string.Join("/", path.Prepend(FirebaseDatabase.url));
    }

    public class DataSnapshot
    {
        readonly JsonNode node;

        internal DataSnapshot(string key, JsonNode node)
        {
            Key = key;
            this.node = node;
        }

        public string Key { get; }

        public object Value => Plain(node);

        static object Plain(JsonNode node)
        {
            if (node is JsonObject members) return members.ToDictionary(m => m.Key, m => Plain(m.Value));
            if (!(node is JsonValue value)) return null;
            switch (value.GetValueKind())
            {
                case JsonValueKind.String: return value.GetValue<string>();
                case JsonValueKind.Number: return value.TryGetValue(out long whole) ? whole : value.GetValue<double>();
                default: return value.GetValue<bool>();
            }
        }

        // Firebase's order: integer keys first, numerically, then the others.
        public IEnumerable<DataSnapshot> Children => node is JsonObject members
            ? members.OrderBy(m => int.TryParse(m.Key, out int n) ? n : int.MaxValue).ThenBy(m => m.Key, StringComparer.Ordinal)
                .Select(m => new DataSnapshot(m.Key, m.Value)).ToList()
            : new List<DataSnapshot>();

        public DataSnapshot Child(string path)
        {
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return new DataSnapshot(parts.Last(), DatabaseReference.Find(node, parts));
        }

        public string GetRawJsonValue() => node?.ToJsonString();

        public override string ToString() => "DataSnapshot { key = " + Key + ", value = " + GetRawJsonValue() + " }";
    }
}

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        /// <summary>Runs the continuation on the engine's main loop, on a later frame.</summary>
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            TaskCompletionSource completion = new TaskCompletionSource();
            task.ContinueWith(done => Engine.Post(() =>
            {
                try { continuation(done); completion.SetResult(); }
                catch (Exception e) { completion.SetException(e); }
            }), TaskContinuationOptions.ExecuteSynchronously);
            return completion.Task;
        }
    }
}
