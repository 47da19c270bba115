// Stand-in for the game: UI manager, hints, main and pause menus, options screen (written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.UI
{
    public class UIManager : StaticInstance<UIManager>
    {
        public Inventory.InventoryUI InventoryUI;
        public List<UiHint> uiHints = new List<UiHint>();
        public List<GameObject> informationDialogsActive = new List<GameObject>();
        public Vector2 inventoryCanvasConversionRatio = Vector2.one;

        public Inventory.Paperdoll Paperdoll => InventoryUI != null ? InventoryUI.paperdoll : null;
        public ItemGrid PlayerBackpackGrid => InventoryUI != null ? InventoryUI.bagSpaceItemGrid : null;

        public void UpdateMousePosition(Vector2 screen) { }
    }

    // A hint box: one line per term, each naming its action by a style tag that shows the button's icon.
    public class UiHint : MonoBehaviour
    {
        [Serializable]
        public class Term
        {
            public string inputActionName, description;
        }

        public GameObject panelObject;
        public TMP_Text textInstance;
        public Term[] terms = new Term[0];

        void OnEnable() => UpdateText();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            if (textInstance == null) return;
            var sb = new StringBuilder();
            foreach (var t in terms)
            {
                if (t == null) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<style=font/").Append(t.inputActionName).Append("> ").Append(t.description);
            }
            textInstance.text = sb.ToString();
        }
    }

    public class MenuManager : MonoBehaviour
    {
        public GameObject mainMenu;

        // Leaves the main menu for the save slot's game.
        public void LaunchGameForSlot(int slot, bool newGame, string saveName, Action onLaunched)
        {
            mainMenu.SetActive(false);
            var gm = StaticInstance<GameManager>.Instance;
            if (gm != null) gm.LaunchGame(slot, newGame);
            onLaunched?.Invoke();
        }
    }
}

namespace PerfectRandom.Sulfur.Core
{
    public class OptionsScreen : MonoBehaviour
    {
        public GameObject rebindContent;

        public void Open()
        {
            gameObject.SetActive(true);
            ShowRebindContent(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowRebindContent(bool state)
        {
            if (rebindContent != null) rebindContent.SetActive(state);
        }
    }
}

namespace PerfectRandom.Sulfur.Gameplay
{
    public class PauseMenu : MonoBehaviour
    {
        public GameObject optionsButton;
    }

    // Shows the pause menu while the game is paused; the pause button pauses and resumes.
    public class CanvasManager : StaticInstance<CanvasManager>
    {
        public PauseMenu pauseMenu;
        bool wasPaused;

        void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || pauseMenu == null) return;
            var a = gm.InputActions;
            bool paused = gm.gameState == GameState.PauseMenu;
            if (a != null)
            {
                if (gm.gameState == GameState.Playing && a.OnFoot.TogglePause.WasPressedThisFrame()) gm.PauseGame(true);
                else if (paused && (a.UI.Cancel.WasPressedThisFrame() || a.OnFoot.TogglePause.WasPressedThisFrame())) gm.PauseGame(false);
                paused = gm.gameState == GameState.PauseMenu;
            }
            // Shown and hidden as the pause begins and ends; a menu opened over it may hide it meanwhile.
            if (paused != wasPaused) pauseMenu.gameObject.SetActive(wasPaused = paused);
        }
    }
}
