// Stand-in for Facepunch.Steamworks (the Steam client): the result codes of entering a lobby.
namespace Steamworks
{
    /// <summary>Outcome of entering a lobby (Lobby.Join).</summary>
    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
        NotAllowed = 3,
        Full = 4,
        Error = 5,
        Banned = 6,
        Limited = 7,
    }
}
