// Stand-in for FishNet (the network library): the client-side prediction namespace (FishNet.Object.Prediction).
// Nothing in this project predicts; only the state enum a replicate method would receive is declared.
namespace FishNet.Object.Prediction
{
    public enum ReplicateState : byte
    {
        Invalid = 0,
        Ticked = 1,
        Created = 2,
        Future = 4,
        Replayed = 8,
    }
}
