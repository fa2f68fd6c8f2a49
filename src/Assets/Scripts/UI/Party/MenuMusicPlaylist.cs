using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Ordered menu tracks, generated from Assets/Songs by Window > PitchFire > Rebuild Menu Music.
    /// </summary>
    public class MenuMusicPlaylist : ScriptableObject
    {
        public const string ResourcePath = "Music/MenuMusicPlaylist";

        [System.Serializable]
        public class Track
        {
            public string Title;
            public string Artist;
            public AudioClip Clip;
            public Sprite Cover;
        }

        public Track[] Tracks = System.Array.Empty<Track>();

        public static MenuMusicPlaylist Load()
            => Resources.Load<MenuMusicPlaylist>(ResourcePath);
    }
}
