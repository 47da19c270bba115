// Stand-in for the game: the inventory screen, its paperdoll and gamepad frame (written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PerfectRandom.Sulfur.Core.UI.Inventory
{
    public class GridSlot
    {
        public Vector2Int GridPosition;
        public InventoryItem ItemInSlot;
        public GameObject visual;
    }

    // One item per cell, whatever its size; the cell's visual holds it.
    public class SingleItemPerSlotGrid : ItemGrid
    {
        public List<SlotType> filter = new List<SlotType>();

        public override bool PassesFilter(InventoryItem item) =>
            filter.Count == 0 || item.itemDefinition != null && filter.Contains(item.itemDefinition.slotType);

        public override bool HasRoomFor(Vector2Int p, Vector2Int size, InventoryItem ignore)
        {
            var s = GetSlotAt(p);
            return s != null && (s.ItemInSlot == null || s.ItemInSlot == ignore);
        }

        public override void Place(InventoryItem item, Vector2Int p)
        {
            item.UnregisterAtPaperdollSlot();
            GetSlotAt(p).ItemInSlot = item;
            item.ContainingGrid = this;
            item.gridPosition = p;
            Layout(item);
        }

        public override void Layout(InventoryItem item)
        {
            item.transform.SetParent(GetSlotAt(item.gridPosition).visual.transform, false);
            GameUiStandIn.Stretch(item.RectTransform);
        }

        public override void Hover(InventoryItem item, Vector2 screen)
        {
            HoveredSlot = null;
            foreach (var s in slots)
                if (GameUiStandIn.Contains((RectTransform)s.visual.transform, screen)) HoveredSlot = s;
            HoveredItem = HoveredSlot != null && HoveredSlot.ItemInSlot != item ? HoveredSlot.ItemInSlot : null;
        }
    }

    public class PaperdollSlot : MonoBehaviour
    {
        public InventorySlot exactSlot;
        public SlotType slotType;
        public InventoryItem itemInSlot;
        public bool lockedSlot;
        public RectTransform RectTransform => (RectTransform)transform;
    }

    public class Paperdoll : MonoBehaviour
    {
        public List<PaperdollSlot> slots = new List<PaperdollSlot>();
        public PaperdollSlot hoveredSlot;

        public PaperdollSlot GetSlot(InventorySlot s) => slots.Find(x => x != null && x.exactSlot == s);
        public List<PaperdollSlot> GetSlots() => slots;
        public PaperdollSlot GetSlotOfType(SlotType t) =>
            slots.Find(x => x != null && x.slotType == t && x.itemInSlot == null) ?? slots.Find(x => x != null && x.slotType == t);
        public void SetHoveredSlot(PaperdollSlot s) => hoveredSlot = s;
    }

    // A shop, stash or crafting station beside the bag.
    public class ServiceStation : MonoBehaviour
    {
        public bool DisableItemDrop;
        public ItemGrid Grid;
        public void OnNavigateAway() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); }
    }

    public class ResourceEntry : MonoBehaviour
    {
        public void OnNavigateExit() { transform.localScale = Vector3.one; }
    }

    public class InventoryUI : MonoBehaviour
    {
        public RectTransform panel, navigationIndicator;
        public Transform topLayer;
        public GameObject gamepadLegend;
        public Paperdoll paperdoll;
        public ItemGrid bagSpaceItemGrid, NavigationCurrentGrid, StashInventoryItemGrid;
        public InventoryItem draggingItem, NavigationItemHovered, NavigatedCurrentItem;
        public PaperdollSlot NavigationPointerPaperdoll;
        public Vector2Int NavigationPointerGrid;
        public bool IsOpened, InspectGamepadLock, InStashUI, IsNavigating, NavigatingPaperdoll,
            NavigatingRecipeBook, NavigatingInfoTab, NavigatingResources, legendShown;
        public ResourceEntry CurrentResource;
        public GameObject serviceButtonSelected;
        public ServiceStation currentServiceStation;
        public ServiceStation CurrentServiceStation => currentServiceStation;

        static GameManager Gm => StaticInstance<GameManager>.Instance;

        public void Open()
        {
            var gm = Gm;
            IsOpened = true;
            panel.gameObject.SetActive(true);
            if (gm == null) return;
            bagSpaceItemGrid.owner = gm.PlayerUnit;
            gm.gameState = GameState.Inventory;
            if (gm.InputActions != null) { gm.InputActions.OnFoot.Disable(); gm.InputActions.Inventory.Enable(); }
            if (NavigationCurrentGrid == null) NavigationCurrentGrid = bagSpaceItemGrid;
        }

        public void Close()
        {
            var gm = Gm;
            if (draggingItem != null) draggingItem.DroppedOnInvalid();
            if (NavigatedCurrentItem != null) NavigatedCurrentItem.OnNavigateExit();
            NavigatedCurrentItem = NavigationItemHovered = null;
            IsOpened = IsNavigating = InspectGamepadLock = false;
            panel.gameObject.SetActive(false);
            if (gm == null) return;
            if (gm.gameState == GameState.Inventory) gm.gameState = GameState.Playing;
            if (gm.InputActions != null) { gm.InputActions.Inventory.Disable(); gm.InputActions.OnFoot.Enable(); }
        }

        void Update()
        {
            var gm = Gm;
            var a = gm != null ? gm.InputActions : null;
            if (a == null) return;
            if (!IsOpened)
            {
                if (gm.gameState == GameState.Playing && a.OnFoot.OpenInventory.WasPressedThisFrame()) Open();
                return;
            }
            var inv = a.Inventory;
            bool pad = gm.InputReader != null && gm.InputReader.GamepadUsed;
            if (pad != legendShown) ToggleGamepadLegend(pad);
            if (inv.CloseInventory.WasPressedThisFrame()) { Close(); return; }
            if (inv.Cancel.WasPressedThisFrame()) NavigateCancel();
            else if (inv.Use.WasPressedThisFrame()) NavigateUse();
            else if (inv.DropOrAlternativeUse.WasPressedThisFrame()) NavigateDropOrAlternativeUse();
            else if (inv.MoveItem.WasPressedThisFrame()) NavigateSubmit();
            else if (inv.RotateItem.WasPressedThisFrame() || inv.RotateItemAlternative.WasPressedThisFrame()) RotateDragged();
            else if (inv.Navigate.WasPressedThisFrame()) Navigate(inv.Navigate.ReadValue<Vector2>());
        }

        public void SetDraggingItem(InventoryItem item) => draggingItem = item;

        public void ReportGamepadUse()
        {
            var r = Gm != null ? Gm.InputReader : null;
            if (r != null) r.GamepadUsed = true;
        }

        public void ToggleLockItemDescription() => InspectGamepadLock = !InspectGamepadLock;

        void RotateDragged()
        {
            if (draggingItem == null) return;
            draggingItem.Rotate();
            FollowFrame();
        }

        public void SetPointerOnGridPosition(Vector2Int p)
        {
            var g = NavigationCurrentGrid != null ? NavigationCurrentGrid : bagSpaceItemGrid;
            if (g == null) return;
            NavigationPointerGrid = new Vector2Int(Mathf.Clamp(p.x, 0, g.gridSize.x - 1), Mathf.Clamp(p.y, 0, g.gridSize.y - 1));
            var item = g.GetSlotAt(NavigationPointerGrid)?.ItemInSlot;
            if (item != NavigatedCurrentItem)
            {
                if (NavigatedCurrentItem != null) NavigatedCurrentItem.OnNavigateExit();
                NavigatedCurrentItem = item;
                if (item != null) item.OnNavigateEnter();
            }
            NavigationItemHovered = item;
            UpdateNavigationIndicator();
            FollowFrame();
        }

        // The frame: over the paperdoll slot or the grid cell it stands on.
        public void UpdateNavigationIndicator()
        {
            if (navigationIndicator == null) return;
            bool on = IsOpened && IsNavigating;
            navigationIndicator.gameObject.SetActive(on);
            if (!on) return;
            if (NavigatingPaperdoll && NavigationPointerPaperdoll != null)
            {
                navigationIndicator.position = NavigationPointerPaperdoll.RectTransform.TransformPoint(NavigationPointerPaperdoll.RectTransform.rect.center);
                navigationIndicator.sizeDelta = NavigationPointerPaperdoll.RectTransform.rect.size;
            }
            else if (NavigationCurrentGrid != null)
            {
                var g = NavigationCurrentGrid;
                navigationIndicator.position = g.RectTransform.TransformPoint(Vector2.Scale(NavigationPointerGrid + new Vector2(0.5f, 0.5f), g.tileSize));
                navigationIndicator.sizeDelta = g.tileSize;
            }
        }

        // A frame-dragged item stands where the frame is.
        void FollowFrame()
        {
            if (draggingItem == null || navigationIndicator == null) return;
            Vector3 world = navigationIndicator.position;
            if (!NavigatingPaperdoll && NavigationCurrentGrid != null)
            {
                var g = NavigationCurrentGrid;
                world = g.RectTransform.TransformPoint(Vector2.Scale(NavigationPointerGrid + (Vector2)draggingItem.InventorySize * 0.5f, g.tileSize));
            }
            draggingItem.MoveGhost(RectTransformUtility.WorldToScreenPoint(GameUiStandIn.Cam(this), world));
        }

        // The move button: takes the item under the frame, or places the dragged one there.
        public void NavigateSubmit()
        {
            var item = draggingItem;
            if (item == null)
            {
                item = NavigationItemHovered;
                if (item == null || item.paperdollSlot != null && item.paperdollSlot.lockedSlot) return;
                SetDraggingItem(item);
                item.OnNavigateBeginDrag();
                if (item.paperdollSlot != null) item.UnregisterAtPaperdollSlot();
                else item.UnregisterAtItemGrid();
                NavigationItemHovered = null;
                FollowFrame();
                return;
            }
            if (NavigatingPaperdoll && NavigationPointerPaperdoll != null)
            {
                paperdoll.SetHoveredSlot(NavigationPointerPaperdoll);
                item.HandleDropOnPaperdollSlot();
                return;
            }
            var g = NavigationCurrentGrid;
            if (g == null) return;
            if (g.HasRoomFor(NavigationPointerGrid, item.InventorySize, item) && g.PassesFilter(item))
            {
                item.RegisterAtItemGrid(g, NavigationPointerGrid);
                item.OnNavigateEndDrag();
            }
            else
            {
                var under = g.GetSlotAt(NavigationPointerGrid + new Vector2Int(item.InventorySize.x / 2, item.InventorySize.y / 2))?.ItemInSlot;
                if (under != null) item.TryApplyTo(under);
            }
            SetPointerOnGridPosition(NavigationPointerGrid);
        }

        // Cross: equips the item under the frame in a free slot of its kind.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateUse()
        {
            if (draggingItem != null) { NavigateSubmit(); return; }
            var item = NavigationItemHovered;
            if (item == null || item.paperdollSlot != null || paperdoll == null) return;
            var slot = paperdoll.GetSlots().Find(s => s != null && s.itemInSlot == null && item.Fits(s));
            if (slot == null) return;
            item.UnregisterAtItemGrid();
            item.RegisterAtPaperdollSlot(slot);
            SetPointerOnGridPosition(NavigationPointerGrid);
        }

        // Triangle: the item leaves the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateDropOrAlternativeUse()
        {
            var item = draggingItem != null ? draggingItem : NavigationItemHovered;
            if (item == null || CurrentServiceStation != null && CurrentServiceStation.DisableItemDrop) return;
            item.DropFromPlayer();
            NavigationItemHovered = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateCancel()
        {
            if (draggingItem != null) draggingItem.DroppedOnInvalid();
            else Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Navigate(Vector2 direction)
        {
            var step = new Vector2Int(direction.x > 0.5f ? 1 : direction.x < -0.5f ? -1 : 0, direction.y > 0.5f ? 1 : direction.y < -0.5f ? -1 : 0);
            IsNavigating = true;
            NavigatingPaperdoll = false;
            SetPointerOnGridPosition(NavigationPointerGrid + step);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleGamepadLegend(bool state)
        {
            legendShown = state;
            if (gamepadLegend != null) gamepadLegend.SetActive(state);
        }

        public void SpawnItemInSlot(ItemDefinition def, InventorySlot slot, InventoryData data = null)
        {
            var s = paperdoll.GetSlot(slot);
            if (s == null || def == null) return;
            var old = s.itemInSlot;
            if (old != null)
            {
                old.UnregisterAtPaperdollSlot();
                var free = bagSpaceItemGrid.FreeSpot(old.InventorySize, old);
                if (free.x >= 0) old.RegisterAtItemGrid(bagSpaceItemGrid, free);
                else old.GetRemovedByExternalFactor("replaced");
            }
            InventoryItem.Create(def, data).RegisterAtPaperdollSlot(s);
        }
    }
}
