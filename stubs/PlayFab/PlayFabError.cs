// Stand-in for the PlayFab Unity SDK: the error a failed call hands to its error callback.
namespace PlayFab
{
    public enum PlayFabErrorCode
    {
        Unknown,
        ServiceUnavailable,
        InternalServerError,
        InvalidParams,
        InvalidTitleId,
        NotAuthenticated,
        InvalidSessionTicket,
        AccountNotFound,
        PlayerCreationDisabled,
        EntityNotFound,
        EntityProfileVersionMismatch,
        ConcurrentEditError,
        MatchmakingQueueNotFound,
        MatchmakingTicketNotFound,
        MatchmakingPlayerAlreadyInTicket,
        MatchmakingNotTicketMember,
        MatchNotFound
    }

    public class PlayFabError
    {
        public PlayFabErrorCode Error;
        public string ErrorMessage;

        public override string ToString() => Error + ": " + ErrorMessage;
    }
}
