// Stand-in for the UnityEngine.Animations namespace: the game only imports it, so it holds one inert type.
namespace UnityEngine.Animations
{
    /// <summary>
    /// This has no sources or weights, unlike Unity's.
    /// </summary>
    public sealed class ParentConstraint : Behaviour
    {
    }
}
