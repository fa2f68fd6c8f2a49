using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    // One bindable news row. An inactive template is cloned by
    // MenuNewsFeed for each item that the website API returns.
    public sealed class MenuNewsRow : MonoBehaviour
    {
        public RawImage Thumbnail;
        public TMP_Text Title;
        public TMP_Text Meta;
        public Button Button;
    }
}
