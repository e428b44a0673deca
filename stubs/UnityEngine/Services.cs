// Stand-ins for the engine's networking, addressable assets and events (UnityEngine.Networking,
// UnityEngine.AddressableAssets, UnityEngine.ResourceManagement.AsyncOperations,
// UnityEngine.Events). There is no network: the host flag is set by whoever plays the game's part,
// and the asset registry is filled by it.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// This stub makes the flag settable and true from the start, whereas in UNet it is
        /// read-only and true only while a server is running.
        /// </summary>
        public static bool active { get; set; } = true;
    }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;

        public NetworkWriter() => writer = new BinaryWriter(stream);

        public void Write(string value) => writer.Write(value ?? "");
        public void Write(int value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));

        public string ReadString() => reader.ReadString();
        public int ReadInt32() => reader.ReadInt32();
        public bool ReadBoolean() => reader.ReadBoolean();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result) => Result = result;

        public TObject Result { get; }

        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new();

        // What the game holds at an address; the game's part fills it.
        public static void Register(string address, Object asset) => assets[address] = asset;

        public static void Clear() => assets.Clear();

        /// <summary>
        /// An address that was never registered gives a handle whose result is default (null for
        /// assets), where Addressables fails the operation with an invalid-key error.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new(assets.TryGetValue(key as string ?? "", out var asset) && asset is TObject found ? found : default);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToArray()) listener(arg0);
        }
    }
}
