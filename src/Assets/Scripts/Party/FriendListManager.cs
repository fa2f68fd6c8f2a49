/*
 * Rebuilds a Steam friends list on demand. It first destroys the rows and avatar textures of the
 * last build, then creates one row per friend from the current row prefab, with name, activity
 * text and an invite button. Avatars are filled in afterwards, one friend at a time. Changing the
 * prefab through SetRowPrefab triggers a full rebuild.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Steam friends list: one row per friend (Name, Status, Avatar, Invite button) from a swappable row prefab.
    /// </summary>
    public class FriendListManager : MonoBehaviour
    {
        [SerializeField] private Transform _content;
        [SerializeField] private GameObject _rowPrefab;

        private readonly List<GameObject> m_Rows = new List<GameObject>();
        /// <summary>
        /// Textures made from avatar images, tracked so each rebuild can Destroy them along with
        /// the rows.
        /// </summary>
        private readonly List<Texture2D> m_Avatars = new List<Texture2D>();

        public void SetRowPrefab(GameObject prefab)
        {
            if (prefab == null || prefab == _rowPrefab)
                return;
            _rowPrefab = prefab;
            ReloadFriendsListAsync();
        }

        public async Task ReloadFriendsListAsync()
        {
            foreach (GameObject row in m_Rows)
                if (row != null)
                    Destroy(row);
            m_Rows.Clear();
            foreach (Texture2D avatar in m_Avatars)
                Destroy(avatar);
            m_Avatars.Clear();

            // Without a running Steam client or a row prefab, the list stays empty after the
            // clear.
            if (!SteamClient.IsValid || _rowPrefab == null)
                return;

            var pending = new List<(GameObject row, Friend friend)>();
            foreach (Friend friend in SteamFriends.GetFriends())
            {
                SteamFriendPresenceRefresh.Request(friend);
                GameObject row = Instantiate(_rowPrefab, _content != null ? _content : transform);
                row.name = friend.Name;
                SetLabel(row, "Name", friend.Name);
                SetLabel(row, "Status", PitchFirePresence.Activity(friend));
                Button invite = row.GetComponentInChildren<Button>(true);
                // Copied to a local so that each button's listener invites its own friend.
                SteamId id = friend.Id;
                if (invite != null)
                    invite.onClick.AddListener(() => Invite(id));
                row.SetActive(true);
                m_Rows.Add(row);
                pending.Add((row, friend));
            }

            // All rows are created before any avatar is awaited, so names appear at once. The null
            // check skips rows that a rebuild destroyed during an await.
            foreach (var (row, friend) in pending)
            {
                Steamworks.Data.Image? avatar = await SteamFriends.GetMediumAvatarAsync(friend.Id);
                RawImage picture = row != null ? row.GetComponentInChildren<RawImage>(true) : null;
                if (picture != null && avatar.HasValue)
                {
                    Texture2D texture = avatar.Value.GetTextureFromImage();
                    m_Avatars.Add(texture);
                    picture.texture = texture;
                }
            }
        }

        static void SetLabel(GameObject row, string child, string text)
        {
            // Find matches only a direct child with that name. A row without that child, or
            // without a TMP_Text on it, keeps its prefab text.
            TMP_Text label = row.transform.Find(child)?.GetComponent<TMP_Text>();
            if (label != null)
                label.text = text;
        }

        static void Invite(SteamId friend)
        {
            // Logs only when Steam reports that the invite was sent.
            if (SteamLobby.CurrentLobby.InviteFriend(friend))
                Debug.Log($"[Party] Invited {new Friend(friend).Name} to lobby {SteamLobby.CurrentLobby.Id}.");
        }
    }
}
