// Stand-in for the game: inventory items and item grids (written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Core.Items
{
    public class InventoryData { public int quantity = 1; }

    // One item of the inventory: in a grid (ContainingGrid, gridPosition), in a paperdoll slot, or dragged.
    public class InventoryItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public ItemDefinition itemDefinition;
        public ItemStats stats = new ItemStats();
        public int quantity = 1;
        public Image artworkSlot;
        public PaperdollSlot paperdollSlot, draggedFromPaperdollSlot;
        public ItemGrid ContainingGrid;
        public Vector2Int gridPosition = new Vector2Int(-1, -1);
        public bool isBeingDragged, IsRotated, OwnedByPlayer = true;
        public List<EnchantmentDefinition> enchantments = new List<EnchantmentDefinition>();
        public List<ItemDefinition> attachments = new List<ItemDefinition>();
        public List<ItemDefinition> compatibleAttachments = new List<ItemDefinition>();
        public CaliberTypes CurrentCaliber;
        public WorldResources UsesResource;
        ItemGrid originGrid;
        Vector2Int originPos;
        bool originRotated;

        public RectTransform RectTransform => (RectTransform)transform;
        static InventoryUI UI => StaticInstance<UIManager>.Instance != null ? StaticInstance<UIManager>.Instance.InventoryUI : null;
        public Vector2Int BaseSize => ItemGrid.SizeOf(itemDefinition);
        public Vector2Int InventorySize => IsRotated ? new Vector2Int(BaseSize.y, BaseSize.x) : BaseSize;

        public bool IsEnchantment => itemDefinition != null && itemDefinition.IsEnchantment;
        public bool IsAttachment => itemDefinition != null && itemDefinition.slotType == SlotType.Attachment;
        public bool IsCaliberModifier => itemDefinition != null && itemDefinition.modifiesCaliber != CaliberTypes.None;
        public bool IsRepairKit => itemDefinition != null && itemDefinition.useType == UseType.RepairKit;
        public bool IsItemConsumable => itemDefinition != null && itemDefinition.useType == UseType.Consumable;
        public bool IsWeaponUpgrade => IsAttachment || IsEnchantment || IsCaliberModifier;
        public bool HasDurability => DurabilityMax > 0f;
        public float DurabilityMax => stats.GetAttribute(ItemAttributes.MaxDurability);
        public float DurabilityCurrent => stats.GetAttribute(ItemAttributes.Durability);
        public bool IsBroken => HasDurability && DurabilityCurrent <= 0f;
        public bool IsRepairable => HasDurability && DurabilityCurrent < DurabilityMax;
        public bool HasElementalEnchantment => enchantments.Any(e => e != null && e.IsElemental);

        public static InventoryItem Create(ItemDefinition def, InventoryData data = null)
        {
            var go = new GameObject(def.name, typeof(RectTransform));
            go.AddComponent<Image>().color = new Color(0.2f, 0.16f, 0.12f, 0.9f);
            var item = go.AddComponent<InventoryItem>();
            item.itemDefinition = def;
            item.quantity = data != null ? data.quantity : 1;
            item.artworkSlot = GameUiStandIn.Img("Artwork", go.transform, Color.white);
            item.artworkSlot.sprite = def.artwork;
            item.artworkSlot.raycastTarget = false;
            GameUiStandIn.Stretch(item.artworkSlot.rectTransform);
            if (def is WeaponSO ws)
            {
                item.CurrentCaliber = ws.caliber;
                item.UsesResource = ws.usesResource;
                item.compatibleAttachments.AddRange(ws.compatibleAttachments);
            }
            if (def.maxDurability > 0f)
            {
                item.stats.SetAttributeBaseValue(ItemAttributes.MaxDurability, def.maxDurability);
                item.stats.SetAttributeBaseValue(ItemAttributes.Durability, def.maxDurability);
            }
            return item;
        }

        // --- rank and upgrades ---
        public float GetExperience() => stats.GetAttribute(ItemAttributes.Experience);
        public int GetRankLevel()
        {
            float xp = GetExperience();
            int r = 0;
            while (r < 5 && xp >= 50f * Mathf.Pow(2.5f, r)) r++;
            return r;
        }
        public float GetRankLevelProgressNormalized()
        {
            int r = GetRankLevel();
            if (r >= 5) return 1f;
            float lo = r == 0 ? 0f : 50f * Mathf.Pow(2.5f, r - 1), hi = 50f * Mathf.Pow(2.5f, r);
            return Mathf.Clamp01((GetExperience() - lo) / (hi - lo));
        }
        public void AddExperience(float amount)
        {
            int before = GetRankLevel();
            stats.SetAttributeBaseValue(ItemAttributes.Experience, GetExperience() + amount);
            if (GetRankLevel() > before) OnRankUp();
        }
        public void OnRankUp()
        {
            foreach (var hud in PlayerHUD.instances) if (hud != null) hud.RefreshWeaponSlots();
        }
        public int EmptyEnchantmentSlots() => GetRankLevel() - enchantments.Count;
        public bool HasEnchantment(EnchantmentDefinition e) => enchantments.Contains(e);
        public bool IsEnchantmentCompatible(ItemDefinition def)
        {
            var e = def != null ? AssetAccess.GetAsset(def.appliesEnchantment) : null;
            return e != null && itemDefinition.HasRank && EmptyEnchantmentSlots() > 0 && !HasEnchantment(e)
                   && !(e.IsElemental && HasElementalEnchantment);
        }
        public bool HasAttachment(ItemDefinition def) => attachments.Any(a => a != null && a.id == def.id);
        public bool IsAttachmentCompatible(ItemDefinition def) =>
            !HasAttachment(def) && compatibleAttachments.Any(a => a != null && a.id == def.id);
        public bool CanRecieveCaliberMod(CaliberTypes c) => itemDefinition is WeaponSO && c != CaliberTypes.None && CurrentCaliber != c;
        public void OnDurabilityChange(float newValue, float oldValue)
        {
            if (artworkSlot != null) artworkSlot.color = newValue <= 0f ? Color.grey : Color.white;
        }

        // Uses this item up on another one (caliber, repair, enchantment, attachment); false when it can't.
        public bool TryApplyTo(InventoryItem target)
        {
            if (target == null || target == this || !OwnedByPlayer) return false;
            var def = itemDefinition;
            if (IsCaliberModifier && target.CanRecieveCaliberMod(def.modifiesCaliber)) target.CurrentCaliber = def.modifiesCaliber;
            else if (IsRepairKit && target.IsRepairable)
            {
                float old = target.DurabilityCurrent;
                target.stats.SetAttributeBaseValue(ItemAttributes.Durability, target.DurabilityMax);
                target.OnDurabilityChange(target.DurabilityMax, old);
            }
            else if (IsEnchantment && target.IsEnchantmentCompatible(def)) target.enchantments.Add(AssetAccess.GetAsset(def.appliesEnchantment));
            else if (IsAttachment && target.IsAttachmentCompatible(def)) target.attachments.Add(def);
            else return false;
            Remove();
            return true;
        }

        // --- places ---
        public bool InGrid => ContainingGrid != null && ContainingGrid.GetSlotAt(gridPosition)?.ItemInSlot == this;
        bool Placed => paperdollSlot != null || InGrid;

        public bool Fits(PaperdollSlot s) =>
            s != null && !s.lockedSlot && itemDefinition != null &&
            (s.slotType == itemDefinition.slotType || s.slotType == SlotType.Gadget && itemDefinition.useType == UseType.Consumable);

        public void RegisterAtPaperdollSlot(PaperdollSlot s)
        {
            s.itemInSlot = this;
            paperdollSlot = s;
            ContainingGrid = null;
            gridPosition = new Vector2Int(-1, -1);
            transform.SetParent(s.transform, false);
            GameUiStandIn.Stretch(RectTransform);
        }

        public void UnregisterAtPaperdollSlot()
        {
            if (paperdollSlot != null && paperdollSlot.itemInSlot == this) paperdollSlot.itemInSlot = null;
            paperdollSlot = null;
        }

        public void RegisterAtItemGrid(ItemGrid g, Vector2Int p) => g.Place(this, p);

        public void UnregisterAtItemGrid()
        {
            if (ContainingGrid != null) ContainingGrid.Clear(this);
        }

        // Somewhere to go: the slot, else the grid cell, else the first free spot of the bag.
        bool PlaceAt(PaperdollSlot s, ItemGrid g, Vector2Int p)
        {
            if (s != null && s.itemInSlot == null && Fits(s)) { RegisterAtPaperdollSlot(s); return true; }
            if (g != null && p.x >= 0 && g.HasRoomFor(p, InventorySize, this)) { RegisterAtItemGrid(g, p); return true; }
            var bag = UI != null ? UI.bagSpaceItemGrid : null;
            var free = bag != null ? bag.FreeSpot(InventorySize, this) : new Vector2Int(-1, -1);
            if (free.x < 0) return false;
            RegisterAtItemGrid(bag, free);
            return true;
        }

        // --- dragging ---
        public void OnBeginDrag(PointerEventData e)
        {
            var ui = UI;
            if (ui == null || !ui.IsOpened || isBeingDragged || ui.draggingItem != null ||
                e.button != PointerEventData.InputButton.Left || paperdollSlot != null && paperdollSlot.lockedSlot) return;
            ui.SetDraggingItem(this);
            OnNavigateBeginDrag();
            if (paperdollSlot != null) UnregisterAtPaperdollSlot();
            else UnregisterAtItemGrid();
            MoveGhost(e.position);
        }

        public void OnDrag(PointerEventData e)
        {
            if (isBeingDragged) MoveGhost(e.position);
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (!isBeingDragged) return;
            MoveGhost(e.position);
            var ui = UI;
            if (ui.paperdoll != null && ui.paperdoll.hoveredSlot != null) HandleDropOnPaperdollSlot();
            else if (ContainingGrid != null && ContainingGrid.draggingItem == this && ContainingGrid.HoveredSlot != null) HandleDropOnItemGrid(ContainingGrid);
            else if (ui.panel != null && GameUiStandIn.Contains(ui.panel, e.position)) DroppedOnInvalid();
            else HandleDropOutside();
        }

        // The game's own drag step: the ghost to the point, the paperdoll slot or grid cells under it hovered.
        public void MoveGhost(Vector2 screen)
        {
            var ui = UI;
            var top = (RectTransform)ui.topLayer;
            if (transform.parent != top) transform.SetParent(top, true);
            RectTransform.anchorMin = RectTransform.anchorMax = RectTransform.pivot = new Vector2(0.5f, 0.5f);
            RectTransform.sizeDelta = (Vector2)InventorySize * 64f;
            Vector3 world;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(top, screen, GameUiStandIn.Cam(top), out world))
                transform.position = world;
            PaperdollSlot slot = null;
            var doll = ui.paperdoll;
            if (doll != null && doll.isActiveAndEnabled)
                foreach (var s in doll.GetSlots())
                    if (s != null && s.isActiveAndEnabled && GameUiStandIn.Contains(s.RectTransform, screen)) slot = s;
            if (doll != null) doll.SetHoveredSlot(slot);
            ItemGrid over = null;
            if (slot == null)
                foreach (var g in FindObjectsByType<ItemGrid>(FindObjectsSortMode.None))
                    if (g.isActiveAndEnabled && g.gridSetup && GameUiStandIn.Contains(g.RectTransform, screen)) { over = g; break; }
            if (ContainingGrid != null && ContainingGrid != over) ContainingGrid.ClearHover(this);
            if (over == null) return;
            ContainingGrid = over;
            over.draggingItem = this;
            over.Hover(this, screen);
        }

        public void OnNavigateBeginDrag()
        {
            isBeingDragged = true;
            draggedFromPaperdollSlot = paperdollSlot;
            originGrid = paperdollSlot != null ? null : ContainingGrid;
            originPos = gridPosition;
            originRotated = IsRotated;
            var ui = UI;
            if (ui != null && ui.topLayer != null) transform.SetParent(ui.topLayer, true);
        }

        public void OnNavigateEndDrag() => GenericDragEnd();

        public void OnNavigateEnter() { if (artworkSlot != null) artworkSlot.color = new Color(1f, 0.9f, 0.6f); }

        public void OnNavigateExit() { if (artworkSlot != null) artworkSlot.color = Color.white; }

        public void Rotate()
        {
            IsRotated = !IsRotated;
            RectTransform.sizeDelta = (Vector2)InventorySize * 64f;
        }

        public void HandleDropOnPaperdollSlot()
        {
            var ui = UI;
            var slot = ui != null && ui.paperdoll != null ? ui.paperdoll.hoveredSlot : null;
            if (slot == null || slot.lockedSlot) { DroppedOnInvalid(); return; }
            var other = slot.itemInSlot;
            if (Fits(slot))
            {
                if (other != null && other != this)
                {
                    other.UnregisterAtPaperdollSlot();
                    if (!other.PlaceAt(draggedFromPaperdollSlot, originGrid, originPos))
                    {
                        other.RegisterAtPaperdollSlot(slot);
                        DroppedOnInvalid();
                        return;
                    }
                }
                RegisterAtPaperdollSlot(slot);
                EndDrag();
                return;
            }
            if (other == null || !TryApplyTo(other)) DroppedOnInvalid();
        }

        public void HandleDropOnItemGrid(ItemGrid g)
        {
            var s = g.HoveredSlot;
            if (s != null && g.PassesFilter(this) && g.HasRoomFor(s.GridPosition, InventorySize, this))
            {
                RegisterAtItemGrid(g, s.GridPosition);
                EndDrag();
            }
            else if (g.HoveredItem == null || !TryApplyTo(g.HoveredItem)) DroppedOnInvalid();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleDropOutside() => DropFromPlayer();

        // Back where the drag began.
        public void DroppedOnInvalid()
        {
            if (isBeingDragged && IsRotated != originRotated) Rotate();
            if (!Placed && !PlaceAt(draggedFromPaperdollSlot, originGrid, originPos)) { Remove(); return; }
            EndDrag();
        }

        public void GenericDragEnd()
        {
            if (!Placed) DroppedOnInvalid();
            else EndDrag();
        }

        void EndDrag()
        {
            isBeingDragged = false;
            var ui = UI;
            if (ui != null)
            {
                if (ui.draggingItem == this) ui.SetDraggingItem(null);
                if (ui.paperdoll != null) ui.paperdoll.SetHoveredSlot(null);
            }
            foreach (var g in FindObjectsByType<ItemGrid>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (g.draggingItem == this) g.ClearHover(this);
            if (InGrid) ContainingGrid.Layout(this);
        }

        public void DropFromPlayer()
        {
            if (paperdollSlot != null && paperdollSlot.lockedSlot) return;
            if (!OwnedByPlayer) { DroppedOnInvalid(); return; }
            var gm = StaticInstance<GameManager>.Instance;
            var p = gm != null ? gm.PlayerScript : null;
            if (p != null && StaticInstance<InteractionManager>.Instance != null)
                StaticInstance<InteractionManager>.Instance.SpawnPickup(p.transform.position + p.cameraControls.forward + Vector3.up * 0.5f, true,
                    itemDefinition, new InventoryData { quantity = quantity }, null, gm.PlayerUnit, 1f);
            Remove();
        }

        public void GetRemovedByExternalFactor(string reason) => Remove();

        void Remove()
        {
            UnregisterAtPaperdollSlot();
            UnregisterAtItemGrid();
            if (isBeingDragged) EndDrag();
            ContainingGrid = null;
            gridPosition = new Vector2Int(-1, -1);
            Destroy(gameObject);
        }
    }

    // A grid of cells, cell 0,0 at the bottom left of its RectTransform (pivot 0,0), y up.
    public class ItemGrid : MonoBehaviour
    {
        public Vector2Int gridSize;
        public Vector2 tileSize = new Vector2(64f, 64f);
        public bool gridSetup;
        public GridSlot[,] slots;
        public Unit owner;
        public InventoryItem draggingItem, HoveredItem;
        public GridSlot HoveredSlot;

        public RectTransform RectTransform => (RectTransform)transform;

        public static Vector2Int SizeOf(ItemDefinition d) =>
            d == null ? Vector2Int.one : new Vector2Int(Mathf.Max(1, d.inventorySize.x), Mathf.Max(1, d.inventorySize.y));

        public void Setup(Vector2Int size, Vector2 tile)
        {
            gridSize = size;
            tileSize = tile;
            RectTransform.pivot = Vector2.zero;
            RectTransform.sizeDelta = Vector2.Scale(size, tile);
            slots = new GridSlot[size.x, size.y];
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                {
                    var img = GameUiStandIn.Img(x + "," + y, transform, new Color(1f, 1f, 1f, 0.08f));
                    img.raycastTarget = false;
                    GameUiStandIn.Cell(img.rectTransform, new Vector2(x, y), Vector2.one, tile);
                    slots[x, y] = new GridSlot { GridPosition = new Vector2Int(x, y), visual = img.gameObject };
                }
            gridSetup = true;
        }

        public GridSlot GetSlotAt(int x, int y) =>
            slots != null && x >= 0 && y >= 0 && x < gridSize.x && y < gridSize.y ? slots[x, y] : null;
        public GridSlot GetSlotAt(Vector2Int p) => GetSlotAt(p.x, p.y);

        public virtual bool PassesFilter(InventoryItem item) => true;

        public virtual bool HasRoomFor(Vector2Int p, Vector2Int size, InventoryItem ignore)
        {
            if (p.x < 0 || p.y < 0 || p.x + size.x > gridSize.x || p.y + size.y > gridSize.y) return false;
            for (int x = p.x; x < p.x + size.x; x++)
                for (int y = p.y; y < p.y + size.y; y++)
                {
                    var i = slots[x, y].ItemInSlot;
                    if (i != null && i != ignore) return false;
                }
            return true;
        }

        // Rows from the top down, left to right.
        public Vector2Int FreeSpot(Vector2Int size, InventoryItem ignore)
        {
            for (int y = gridSize.y - size.y; y >= 0; y--)
                for (int x = 0; x + size.x <= gridSize.x; x++)
                    if (HasRoomFor(new Vector2Int(x, y), size, ignore)) return new Vector2Int(x, y);
            return new Vector2Int(-1, -1);
        }

        public virtual void Place(InventoryItem item, Vector2Int p)
        {
            item.UnregisterAtPaperdollSlot();
            var size = item.InventorySize;
            for (int x = p.x; x < p.x + size.x; x++)
                for (int y = p.y; y < p.y + size.y; y++)
                    slots[x, y].ItemInSlot = item;
            item.ContainingGrid = this;
            item.gridPosition = p;
            Layout(item);
        }

        public virtual void Layout(InventoryItem item)
        {
            item.transform.SetParent(transform, false);
            GameUiStandIn.Cell(item.RectTransform, item.gridPosition, item.InventorySize, tileSize);
            item.transform.SetAsLastSibling();
        }

        public void Clear(InventoryItem item)
        {
            if (slots == null) return;
            foreach (var s in slots)
                if (s.ItemInSlot == item) s.ItemInSlot = null;
        }

        public void ClearHover(InventoryItem item)
        {
            if (draggingItem == item) draggingItem = null;
            HoveredSlot = null;
            HoveredItem = null;
        }

        // The footprint of the item centred on the point: its bottom-left cell, and the item under its middle.
        public virtual void Hover(InventoryItem item, Vector2 screen)
        {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(RectTransform, screen, GameUiStandIn.Cam(this), out local);
            var size = item.InventorySize;
            Vector2 c = local / tileSize - (Vector2)size * 0.5f;
            var bl = new Vector2Int(Mathf.Clamp(Mathf.FloorToInt(c.x + 0.5f), 0, Mathf.Max(0, gridSize.x - size.x)),
                                    Mathf.Clamp(Mathf.FloorToInt(c.y + 0.5f), 0, Mathf.Max(0, gridSize.y - size.y)));
            HoveredSlot = GetSlotAt(bl);
            var under = GetSlotAt(bl + new Vector2Int(size.x / 2, size.y / 2))?.ItemInSlot;
            HoveredItem = under == item ? null : under;
        }

        public List<InventoryItem> AllItemsInGridOnly()
        {
            var l = new List<InventoryItem>();
            if (slots != null)
                foreach (var s in slots)
                    if (s.ItemInSlot != null && !l.Contains(s.ItemInSlot)) l.Add(s.ItemInSlot);
            return l;
        }

        // A new item: into a free paperdoll slot of its type when equip is asked, else the first free spot.
        public bool AddItem(ItemDefinition def, bool notify = true, bool equip = true, InventoryData data = null)
        {
            if (def == null) return false;
            var ui = StaticInstance<UIManager>.Instance != null ? StaticInstance<UIManager>.Instance.InventoryUI : null;
            PaperdollSlot slot = null;
            if (equip && ui != null && ui.paperdoll != null)
                slot = ui.paperdoll.GetSlots().FirstOrDefault(s => s.slotType == def.slotType && s.itemInSlot == null && !s.lockedSlot);
            var spot = slot != null ? default : FreeSpot(SizeOf(def), null);
            if (slot == null && spot.x < 0) return false;
            var item = InventoryItem.Create(def, data);
            if (slot != null) item.RegisterAtPaperdollSlot(slot);
            else item.RegisterAtItemGrid(this, spot);
            if (notify) PlayPickupNote(def);
            return true;
        }

        public void PlayPickupNote(ItemDefinition def)
        {
            var player = StaticInstance<GameManager>.Instance != null ? StaticInstance<GameManager>.Instance.PlayerScript : null;
            if (player != null) player.recentlyAddedPickups.Enqueue(new Player.PickupNote(def, 0, false));
        }
    }

}
