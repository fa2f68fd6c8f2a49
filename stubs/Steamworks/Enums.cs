// Stand-in for Facepunch.Steamworks (the Steam client): the result codes of Steam calls the lobby API reports.
namespace Steamworks
{
    /// <summary>Outcome of a Steam request (OnLobbyCreated reports it).</summary>
    public enum Result
    {
        None = 0,
        OK = 1,
        Fail = 2,
        NoConnection = 3,
        InvalidParam = 8,
        AccessDenied = 15,
        Timeout = 16,
        LimitExceeded = 25,
    }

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
