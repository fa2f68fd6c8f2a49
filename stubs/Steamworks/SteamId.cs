// Stand-in for Facepunch.Steamworks (the Steam client): SteamId, the 64-bit id of a Steam user or lobby.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public bool IsValid => Value != 0;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public static implicit operator ulong(SteamId id) => id.Value;

        public static bool operator ==(SteamId left, SteamId right) => left.Value == right.Value;

        public static bool operator !=(SteamId left, SteamId right) => left.Value != right.Value;

        public override bool Equals(object obj) => obj is SteamId other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
