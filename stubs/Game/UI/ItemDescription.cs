// Stand-in for the game: the item description panel beside the inventory frame (written from the plug-in's calls; not the game's code).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.UI.ItemDescription
{
    public class ItemDescription : MonoBehaviour
    {
        public float currentScale = 1f;
        public GameObject panelObject;
        public TMP_Text title;

        // Follows the item under the frame, its left edge at the item's right edge.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            var ui = StaticInstance<UIManager>.Instance != null ? StaticInstance<UIManager>.Instance.InventoryUI : null;
            var item = ui != null && ui.IsOpened ? ui.NavigatedCurrentItem : null;
            if (panelObject != null && panelObject.activeSelf != (item != null)) panelObject.SetActive(item != null);
            if (item == null) return;
            var r = item.RectTransform;
            transform.position = r.TransformPoint(new Vector3(r.rect.xMax, r.rect.center.y, 0f));
            transform.localScale = Vector3.one * currentScale;
            if (title != null && item.itemDefinition != null) title.text = item.itemDefinition.displayName;
        }
    }
}
