// Stand-in for Facepunch.Steamworks (the Steam client): Steamworks.Data.Color, one RGBA pixel of an Image.
namespace Steamworks.Data
{
    public struct Color
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }
}
