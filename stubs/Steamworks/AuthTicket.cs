// Stand-in for Facepunch.Steamworks (the Steam client): AuthTicket, an auth session ticket to hand to a backend.
using System;

namespace Steamworks
{
    public class AuthTicket : IDisposable
    {
        public byte[] Data;
        public uint Handle;

        internal AuthTicket(byte[] data, uint handle)
        {
            Data = data;
            Handle = handle;
        }

        /// <summary>Revokes the ticket; it no longer carries data.</summary>
        public void Cancel()
        {
            // This only clears the fields, while Facepunch also cancels the ticket with Steam.
            Handle = 0;
            Data = null;
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
