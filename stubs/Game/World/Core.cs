// Stand-in for the game (PerfectRandom.Sulfur.Core): the game manager, its states, levels and boot (written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay.Input;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PerfectRandom.Sulfur.Core
{
    // One live instance per type, registered on Awake or found on first use.
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) instance = FindFirstObjectByType<T>();
                return instance;
            }
        }
        protected virtual void Awake() => instance = (T)this;
    }

    public enum GameState { MainMenu, Loading, PauseMenu, Playing, Inventory, WorkBench, Cutscene, ReadFile, MenuInUI }
    public enum WorldEnvironmentIds { None, Church, Forest, Caves }
    public enum LoadingMode { False, Fast }

    public class WorldEnvironment
    {
        public WorldEnvironmentIds id;
        public override string ToString() => id.ToString();
    }

    public class GameManager : StaticInstance<GameManager>
    {
        public enum PlayerLocks { Movement, WeaponStowed }

        public GameState gameState = GameState.MainMenu;
        public Player PlayerScript;
        public Unit PlayerUnit => PlayerScript != null ? PlayerScript.playerUnit : null;
        public EquipmentManager EquipmentManager => PlayerScript != null ? PlayerScript.equipmentManager : null;
        public WorldEnvironment currentEnvironment;
        public int currentLevelIndex;
        public LayerMask geometryLayer, geometryMask, enemyOcclusionLayers;
        public List<Npc> npcs = new List<Npc>(), aliveNpcs = new List<Npc>();
        public Camera currentCamera;
        public Transform effectRoot;
        public bool awaitingStartLevel, transitionExitAllowed, IsOnboarding, IsOnboardingLoopAround, inDialog;
        public PlayerInputActions InputActions;
        public InputReader InputReader;
        public readonly HashSet<PlayerLocks> locks = new HashSet<PlayerLocks>();
        public Stats.Stats playerStats = new Stats.Stats();
        GameState beforePause = GameState.Playing;

        protected override void Awake()
        {
            base.Awake();
            InputActions = new PlayerInputActions();
            InputReader = new InputReader();
            InputActions.OnFoot.Enable();
            InputActions.UI.Enable();
            geometryLayer = geometryMask = LayerMask.GetMask("Default");
            enemyOcclusionLayers = LayerMask.GetMask("StaticDoodad");
            Engine.SceneContent += s => { if (this == null || s.name != pendingScene) return; pendingScene = null; LevelLoaded(); };
        }

        public bool HasLock(PlayerLocks l) => locks.Contains(l);
        public bool PlayerControllerLocked => locks.Contains(PlayerLocks.Movement) || inDialog;

        public void PauseGame(bool pause)
        {
            if (pause && gameState != GameState.PauseMenu)
            {
                beforePause = gameState;
                gameState = GameState.PauseMenu;
                Time.timeScale = 0f;
            }
            else if (!pause && gameState == GameState.PauseMenu) ResumeGame();
        }

        public void ResumeGame()
        {
            if (gameState != GameState.PauseMenu) return;
            gameState = beforePause;
            Time.timeScale = 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInDialog(bool state)
        {
            inDialog = state;
            gameState = state ? GameState.MenuInUI : GameState.Playing;
        }

        public void SetMusicLowPassCutoff(float hz) { }

        // The main menu's launch: a new game starts in the church hub with the starting kit.
        public void LaunchGame(int slot, bool newGame)
        {
            freshGame = newGame;
            GoToChurchHub(LoadingMode.Fast);
        }

        public void GoToChurchHub(LoadingMode mode = LoadingMode.False, string spawnPoint = "") => GoToLevel(WorldEnvironmentIds.Church, 0, mode, spawnPoint);

        // Loads the level's scene; the level is built when it loads and waits on the transition screen.
        public void GoToLevel(WorldEnvironmentIds environment, int levelIndex, LoadingMode mode, string spawnPoint = "")
        {
            Time.timeScale = 1f;
            gameState = GameState.Loading;
            currentEnvironment = new WorldEnvironment { id = environment };
            currentLevelIndex = levelIndex;
            awaitingStartLevel = false;
            PlayerScript = null;
            npcs.Clear();
            aliveNpcs.Clear();
            InputActions.OnFoot.Disable();
            pendingScene = environment + "_" + levelIndex;
            SceneManager.LoadScene(pendingScene);
        }

        string pendingScene;
        bool freshGame;
        static bool kitGiven;

        void LevelLoaded()
        {
            var level = new GameObject("Level");
            effectRoot = new GameObject("Effects").transform;
            GameLevel.Build(this, level.transform);
            GameLevel.BuildContent(this, level.transform);
            GameUiStandIn.BuildLevelUi();
            PlayerScript.dialogController = FindFirstObjectByType<DialogController>();
            if (freshGame || !kitGiven) GameLevel.GiveStartingKit(this);
            kitGiven = true;
            freshGame = false;
            PlayerScript.equipmentManager.EquipFirst();
            awaitingStartLevel = transitionExitAllowed = true;
            InputActions.Loading.Enable();
        }

        // The transition screen's continue: play starts.
        public void ContinueFromTransition()
        {
            if (!awaitingStartLevel) return;
            awaitingStartLevel = transitionExitAllowed = false;
            InputActions.Loading.Disable();
            InputActions.OnFoot.Enable();
            gameState = GameState.Playing;
        }

        // The transition screen's save and exit: back to the main menu.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveAndExitFromTransition()
        {
            if (!transitionExitAllowed) return;
            awaitingStartLevel = transitionExitAllowed = false;
            InputActions.Loading.Disable();
            PlayerScript = null;
            currentEnvironment = null;
            gameState = GameState.MainMenu;
            SceneManager.LoadScene("MainMenu");
            GameUiStandIn.BuildMenu();
        }

        void Update()
        {
            if (!awaitingStartLevel) return;
            if (InputActions.Loading.Continue.WasPressedThisFrame()) ContinueFromTransition();
            else if (InputActions.Loading.SaveAndExit.WasPressedThisFrame()) SaveAndExitFromTransition();
        }
    }

    // The host's entry: the game's managers, its item database and the main menu.
    public static class GameBoot
    {
        public static GameManager Boot()
        {
            var existing = StaticInstance<GameManager>.Instance;
            if (existing != null) return existing;
            var root = new GameObject("GameManager");
            UnityEngine.Object.DontDestroyOnLoad(root);
            var assets = root.AddComponent<AsyncAssetLoading>();
            assets.itemDatabase = GameLevel.BuildDatabase(assets);
            // The controller prompt icon fonts and their style sheets, loaded as the game loads them at start.
            UnityEngine.AddressableAssets.AssetReference Ref<T>(string name) where T : ScriptableObject
            {
                // The reference holds a new, empty asset made in memory under the given name,
                // whereas an Addressables AssetReference names a catalogued asset by its GUID and
                // gives the asset only once it has been loaded.
                var a = ScriptableObject.CreateInstance<T>();
                a.name = name;
                return new UnityEngine.AddressableAssets.AssetReference { Asset = a };
            }
            assets.xBoxIconSetRef = Ref<TMPro.TMP_FontAsset>("XboxIcons");
            assets.ps5IconSetRef = Ref<TMPro.TMP_FontAsset>("PS5Icons");
            assets.xboxIconStyleSheetRef = Ref<TMPro.TMP_StyleSheet>("XboxIconStyles");
            assets.playstationIconStyleSheetRef = Ref<TMPro.TMP_StyleSheet>("PlayStationIconStyles");
            var gm = root.AddComponent<GameManager>();
            root.AddComponent<ProjectileSystem>();
            root.AddComponent<RailgunSystem>();
            root.AddComponent<DistanceLODManager>();
            root.AddComponent<UnitManager>();
            root.AddComponent<InteractionManager>();
            root.AddComponent<DevToolsManager>();
            SulfurCustomRendering.instance = ScriptableObject.CreateInstance<SulfurCustomRendering>();
            FullscreenEffects.instance = ScriptableObject.CreateInstance<FullscreenEffects>();
            GameLevel.SetupPipeline();
            GameUiStandIn.BuildMenu();
            return gm;
        }
    }
}
