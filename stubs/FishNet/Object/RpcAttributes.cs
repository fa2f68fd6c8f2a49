// Stand-in for FishNet (the network library): the RPC attributes. In this one-process stand-in a method
// marked [ServerRpc], [ObserversRpc] or [TargetRpc] runs as a plain call; the attributes only carry options.
using System;
using FishNet.Transporting;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RunLocally;
        public int DataLength = -1;
        public Channel Channel = Channel.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        public bool ExcludeOwner;
        public bool ExcludeServer;
        public bool RunLocally;
        public int DataLength = -1;
        public Channel Channel = Channel.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class TargetRpcAttribute : Attribute
    {
        public bool ExcludeServer;
        public bool RunLocally;
        public int DataLength = -1;
        public Channel Channel = Channel.Reliable;
    }
}
