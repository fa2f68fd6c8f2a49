// Stand-in for FishNet (the network library): the serializing namespace (FishNet.Serializing). Messages never
// leave this process, so only the packing option enum of the writers is declared.
namespace FishNet.Serializing
{
    public enum AutoPackType : byte
    {
        Unpacked = 0,
        Packed = 1,
        PackedLess = 2,
    }
}
