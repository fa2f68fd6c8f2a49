// Stand-in for Facepunch.Steamworks (the Steam client): Steamworks.Data.Image, an RGBA avatar picture.
namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;

        internal Image(uint width, uint height)
        {
            Width = width;
            Height = height;
            Data = new byte[width * height * 4];
        }

        /// <summary>The pixel at column x, row y (row 0 at the top).</summary>
        public Color GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height || Data == null)
                throw new System.ArgumentException("Pixel is outside the image");
            int offset = (int)((y * Width + x) * 4);
            return new Color { r = Data[offset], g = Data[offset + 1], b = Data[offset + 2], a = Data[offset + 3] };
        }

        public override string ToString() => $"{Width}x{Height}";
    }
}
