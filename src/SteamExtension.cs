/*
 * Adds two Steam helpers as extension-style static methods: one copies a Steam image into a Unity
 * texture, flipping it vertically, and one fetches matching lobbies asynchronously into a list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace Unity.FPS.Party
{
    public static class SteamExtension
    {
        public static Texture2D GetTextureFromImage(this Image image)
        {
            var texture = new Texture2D((int)image.Width, (int)image.Height);

            // Setup an array to copy values to
            Color32[] pixels = new Color32[image.Width * image.Height];

            // Read texture from Steam
            for (int y = 0; y < image.Height; y++)
            {
                // Steam rows run top-down while Unity textures start at the bottom, so row y is
                // written from the end; with height 4, row 0 starts at offset 3 × width.
                int rowStart = ((int)image.Height - y - 1) * (int)image.Width;
                for (int x = 0; x < image.Width; x++)
                {
                    Steamworks.Data.Color p = image.GetPixel(x, y);
                    pixels[rowStart + x] = new Color32(p.r, p.g, p.b, p.a);
                }
            }

            texture.SetPixels32(pixels);
            // Apply uploads the pixels set above; without it the texture keeps its original
            // contents.
            texture.Apply();

            return texture;
        }

        public static async Task<List<Lobby>> GetLobbies()
        {
            List<Lobby> lobbies = new List<Lobby>();
            // Only lobbies whose "Filter" value is "true" are requested; a null result gives an
            // empty list.
            Lobby[] result = await SteamMatchmaking.LobbyList.WithKeyValue("Filter", "true").RequestAsync();
            if (result != null)
            {
                for (int i = 0; i < result.Length; i++)
                {
                    lobbies.Add(result[i]);
                }
            }

            return lobbies;
        }
    }
}
