// Stand-in for the game: the player's HUD (health, money, weapon slots, ammo, pickup lines) (written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Gameplay
{
    public class PickupNotification : MonoBehaviour
    {
        public float endTime;
        public new TMP_Text name;
        public TMP_Text amount;
    }

    public class WeaponSlot : MonoBehaviour
    {
        public TMP_Text rankText;
        public Image rankProgress;

        public void Show(InventoryItem item)
        {
            bool rank = item != null && item.itemDefinition != null && item.itemDefinition.HasRank;
            rankText.text = rank ? "Rank " + item.GetRankLevel() : "";
            rankProgress.fillAmount = rank ? item.GetRankLevelProgressNormalized() : 0f;
        }
    }

    public class AmmoCounter : MonoBehaviour
    {
        public TMP_Text storageText;
        public Image ammoTypeIcon;
        public List<Image> bullets = new List<Image>();
        public RectTransform bulletRoot;

        // One bullet per round of the magazine, lit while loaded; the reserve in storageText.
        public void Show(Weapon w)
        {
            int max = Mathf.Min(w.iAmmoMax, 60);
            while (bullets.Count < max)
            {
                var b = GameUiStandIn.Img("Bullet", bulletRoot, new Color(0.9f, 0.75f, 0.4f));
                GameUiStandIn.Place(b.rectTransform, new Vector2(-8f * bullets.Count, 0f), new Vector2(6f, 24f), new Vector2(1f, 0.5f));
                bullets.Add(b);
            }
            for (int i = 0; i < bullets.Count; i++)
            {
                bullets[i].gameObject.SetActive(i < max);
                bullets[i].enabled = i < w.iAmmoCurrent;
            }
            storageText.text = w.GetStoredAmmo().ToString();
        }
    }

    public class PlayerHUD : MonoBehaviour
    {
        public static Stack<PlayerHUD> instances = new Stack<PlayerHUD>();
        public TMP_Text moneyAmount;
        public RectTransform crosshair, pickupNotificationRoot;
        public Image newHealthBarPrimary;
        public WeaponSlot weaponSlot0, weaponSlot1;
        public CanvasGroup canvasGroup;
        public GameObject moneyPopup;
        public float notificationDuration = 4f;
        public AmmoCounter ammoCounter, _lastActiveAmmoCounter;
        public PickupNotification notificationTemplate;
        int money = int.MinValue;
        float popUntil;

        void Awake() => instances.Push(this);

        void OnDestroy()
        {
            var keep = new List<PlayerHUD>(instances);
            keep.Remove(this);
            keep.Reverse();
            instances = new Stack<PlayerHUD>(keep);
        }

        void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var unit = gm != null ? gm.PlayerUnit : null;
            if (unit != null && unit.Stats != null)
            {
                float max = unit.Stats.GetAttribute(EntityAttributes.Max_Health);
                newHealthBarPrimary.fillAmount = max > 0f ? Mathf.Clamp01(unit.GetCurrentHealth() / max) : 0f;
                int now = unit.Stats.GetWorldResource(WorldResources.Money);
                if (money != int.MinValue && now > money) popUntil = Time.time + 1.5f;
                money = now;
                moneyAmount.text = now.ToString();
            }
            moneyPopup.SetActive(Time.time < popUntil);
            var player = gm != null ? gm.PlayerScript : null;
            while (player != null && player.recentlyAddedPickups.Count > 0) Note(player.recentlyAddedPickups.Dequeue());
            for (int i = pickupNotificationRoot.childCount - 1; i >= 0; i--)
            {
                var n = pickupNotificationRoot.GetChild(i).GetComponent<PickupNotification>();
                if (n != null && n != notificationTemplate && n.gameObject.activeSelf && Time.time >= n.endTime) Destroy(n.gameObject);
            }
            RefreshWeaponSlots();
            var w = gm != null && gm.EquipmentManager != null ? gm.EquipmentManager.CurrentHoldable as Weapon : null;
            bool shown = w != null && !w.IsMelee && w.iAmmoMax > 0;
            if (ammoCounter.gameObject.activeSelf != shown) ammoCounter.gameObject.SetActive(shown);
            if (shown)
            {
                ammoCounter.Show(w);
                _lastActiveAmmoCounter = ammoCounter;
            }
        }

        void Note(Player.PickupNote note)
        {
            var n = Instantiate(notificationTemplate, pickupNotificationRoot, false);
            n.gameObject.SetActive(true);
            n.name.text = note.item != null ? note.item.displayName : "?";
            n.amount.text = note.amount > 1 ? "+" + note.amount : "";
            n.endTime = Time.time + notificationDuration;
            n.transform.SetAsFirstSibling();
            for (int i = 0; i < pickupNotificationRoot.childCount; i++)
                ((RectTransform)pickupNotificationRoot.GetChild(i)).anchoredPosition = new Vector2(0f, 40f * i);
        }

        public void RefreshWeaponSlots()
        {
            var em = StaticInstance<GameManager>.Instance != null ? StaticInstance<GameManager>.Instance.EquipmentManager : null;
            weaponSlot0.Show(em != null ? em.GetItemAtSlot(InventorySlot.Weapon1) : null);
            weaponSlot1.Show(em != null ? em.GetItemAtSlot(InventorySlot.Weapon2) : null);
        }
    }
}
