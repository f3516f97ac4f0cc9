using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

/// <summary>
/// The game's scene as Unity would load it: prefabs, player, dungeon, managers, menu and canvas,
/// with the scripts' references set. Art is blank: cubes, plain materials and named silent clips.
/// </summary>
public static class GameScene
{
    public static void Build()
    {
        EngineHost.BeginScene();

        // Prefabs. Floors top out at y 0, pools at -1.5 under the water at -0.2, stairs between.
        GameObject floorPrefab = Prefab(Block("Floor", new Vector3(3f, 1.5f, 3f), Vector3.zero, Color.gray));
        GameObject wallPrefab = Prefab(Block("Wall", new Vector3(3f, 3f, 3f), Vector3.zero, Color.white));
        GameObject poolPrefab = Prefab(Block("Pool", new Vector3(3f, 1.5f, 3f), new Vector3(0f, -1.5f, 0f), new Color(0.2f, 0.4f, 0.8f)));
        GameObject stairsPrefab = Prefab(Block("Stairs", new Vector3(3f, 1.5f, 3f), new Vector3(0f, -1f, 0f), Color.gray));

        GameObject lampPrefab = new GameObject("Lamp");
        Light lamp = lampPrefab.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.intensity = 800f;
        lamp.range = 8f;
        lampPrefab.AddComponent<HDAdditionalLightData>();
        Prefab(lampPrefab);

        GameObject waterPrefab = new GameObject("Water") { tag = "Water" };
        waterPrefab.transform.position = new Vector3(0f, -0.2f, 0f);
        waterPrefab.AddComponent<BoxCollider>().isTrigger = true;
        Prefab(waterPrefab);

        GameObject frogPrefab = Character("Frog", false, waterPrefab.transform);
        GameObject ballPrefab = Character("Ball", true, waterPrefab.transform);

        // Player with its camera.
        GameObject player = new GameObject("Player") { tag = "Player" };
        player.transform.position = new Vector3(3f, 0.1f, 3f);
        player.AddComponent<CharacterController>().stepOffset = 0.8f;
        GameObject mainCamera = new GameObject("Main Camera") { tag = "MainCamera" };
        mainCamera.AddComponent<Camera>();
        mainCamera.transform.SetParent(player.transform);
        mainCamera.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        PlayerController controller = player.AddComponent<PlayerController>();
        controller.footstepSound = Clip("Footstep");
        controller.jumpSound = Clip("Jump");
        controller.landSound = Clip("Land");
        controller.waterSound = Clip("WaterStep");
        controller.splashSound = Clip("Splash");
        controller.waterAmbience = Clip("Underwater");

        // Dungeon.
        PlanarReflectionProbe probe = new GameObject("Planar Reflection Probe").AddComponent<PlanarReflectionProbe>();
        GameObject dungeon = new GameObject("Dungeon");
        DungeonGenerator generator = dungeon.AddComponent<DungeonGenerator>();
        generator.floorPrefab = floorPrefab;
        generator.wallPrefab = wallPrefab;
        generator.poolPrefab = poolPrefab;
        generator.stairsPrefab = stairsPrefab;
        generator.lampPrefab = lampPrefab;
        generator.masterWaterPrefab = waterPrefab;
        generator.planarProbe = probe;
        generator.playerObj = player;
        dungeon.AddComponent<DynamicShadowManager>().player = player.transform;

        // Managers.
        GameObject managerObject = new GameObject("GameManager");
        GameManager manager = managerObject.AddComponent<GameManager>();
        managerObject.AddComponent<AudioSource>().playOnAwake = false;
        new GameObject("QualityController").AddComponent<QualityController>();
        new GameObject("EventSystem").AddComponent<EventSystem>();

        // Canvas.
        Transform canvas = new GameObject("Canvas", typeof(RectTransform)).transform;

        // Later siblings draw over earlier ones: the panels show over the white screen.
        GameObject blackScreen = Ui("BlackScreen", canvas);
        blackScreen.AddComponent<Image>().color = Color.black;
        blackScreen.AddComponent<CanvasGroup>();

        GameObject whiteScreen = Ui("WhiteScreen", canvas);
        whiteScreen.AddComponent<Image>();
        whiteScreen.AddComponent<CanvasGroup>();
        whiteScreen.SetActive(false);

        GameObject titlePanel = Ui("TitlePanel", canvas);
        GameObject titleText = Text("TitleText", titlePanel.transform, "Dungeon").gameObject;
        titleText.SetActive(false);
        TitleFadeEffect mainTitleFade = titlePanel.AddComponent<TitleFadeEffect>();
        mainTitleFade.fadeTarget = titleText;

        GameObject clearPanel = Ui("ClearPanel", canvas);
        Text("ClearText", clearPanel.transform, "Stage Clear!");
        Button next = ButtonUi("Next", clearPanel.transform, manager.NextStage);
        ButtonUi("Title", clearPanel.transform, manager.ShowTitle);

        GameObject endingPanel = Ui("EndingPanel", canvas);
        TextMeshProUGUI credits = Text("Credits", endingPanel.transform, "Thank you for playing");
        RectTransform creditsRect = (RectTransform)credits.transform;
        creditsRect.anchoredPosition = new Vector2(0f, 1500f);
        EndRollController endRoll = endingPanel.AddComponent<EndRollController>();
        endRoll.textRectTransform = creditsRect;
        Button endingTitle = ButtonUi("Title", endingPanel.transform, manager.ShowTitle);

        TextMeshProUGUI stageTitle = Text("StageTitle", canvas, "");
        TitleFadeEffect stageTitleFade = stageTitle.gameObject.AddComponent<TitleFadeEffect>();
        stageTitleFade.fadeTarget = stageTitle.gameObject;
        stageTitle.gameObject.SetActive(false);

        GameObject menuPanel = Ui("MenuPanel", canvas);
        Slider volume = SliderUi("Volume", menuPanel.transform);
        Slider quality = SliderUi("Quality", menuPanel.transform);
        TextMeshProUGUI qualityLabel = Text("QualityLabel", menuPanel.transform, "");
        Button returnButton = ButtonUi("Return", menuPanel.transform, null);
        Button quitButton = ButtonUi("Quit", menuPanel.transform, null);

        GameObject debugPanel = Ui("DebugPanel", canvas);
        GameObject passwordObject = Ui("Password", debugPanel.transform);
        passwordObject.AddComponent<Image>();
        TMP_InputField password = passwordObject.AddComponent<TMP_InputField>();
        password.onSubmit.AddListener(manager.OnPasswordSubmit);
        debugPanel.SetActive(false);

        MenuController menu = new GameObject("Menu").AddComponent<MenuController>();
        menu.menuPanel = menuPanel;
        menu.volumeSlider = volume;
        menu.quitButton = quitButton;
        menu.returnButton = returnButton;
        menu.firstSelected = volume.gameObject;
        menu.playerController = controller;
        menu.gameManager = manager;
        menu.qualitySlider = quality;
        menu.qualityLabel = qualityLabel;
        menu.volumeFeedbackClip = Clip("Click");

        manager.stages.Add(Stage("Stage 1", 25, 4, 4, frogPrefab, ballPrefab));
        manager.stages.Add(Stage("Stage 2", 35, 6, 6, frogPrefab, ballPrefab));
        GameManager.StageData final = Stage("Final Stage", 50, 12, 10, frogPrefab, ballPrefab);
        final.isFinalStage = true;
        manager.stages.Add(final);
        manager.titlePanel = titlePanel;
        manager.clearPanel = clearPanel;
        manager.endingPanel = endingPanel;
        manager.blackScreenPanel = blackScreen;
        manager.clearPanelFirstButton = next.gameObject;
        manager.endingPanelFirstButton = endingTitle.gameObject;
        manager.mainTitleFade = mainTitleFade;
        manager.stageTitleFade = stageTitleFade;
        manager.stageTitleTextUI = stageTitle;
        manager.whiteFadeScreen = whiteScreen;
        manager.endRollController = endRoll;
        manager.endingBGM = Clip("Ending");
        manager.debugPasswordPanel = debugPanel;
        manager.passwordInputField = password;
        manager.playerObj = player;

        EngineHost.EndScene();
    }

    static GameObject Prefab(GameObject prefab)
    {
        EngineHost.MakePrefab(prefab);
        return prefab;
    }

    static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

    // A cube of the given size whose box sits at center, in the cube's own units.
    static GameObject Block(string name, Vector3 size, Vector3 center, Color color)
    {
        GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.localScale = size;
        block.GetComponent<BoxCollider>().center = center;
        Material material = new Material(Shader.Find("HDRP/Lit"));
        material.SetColor("_BaseColor", color);
        block.GetComponent<Renderer>().sharedMaterial = material;
        return block;
    }

    static GameObject Character(string name, bool spherical, Transform waterSurface)
    {
        GameObject character = Block(name, Vector3.one, Vector3.zero, Color.red);
        character.AddComponent<Rigidbody>();
        BuoyancyObject buoyancy = character.AddComponent<BuoyancyObject>();
        buoyancy.waterSurface = waterSurface;
        buoyancy.isSpherical = spherical;
        character.AddComponent<CharacterWaterSound>().splashSound = Clip(name + "Splash");
        return Prefab(character);
    }

    static GameManager.StageData Stage(string name, int size, int rooms, int characters, GameObject frog, GameObject ball)
    {
        GameManager.StageData stage = new GameManager.StageData
        {
            stageName = name,
            mapWidth = size,
            mapDepth = size,
            exactRoomCount = rooms,
            totalCharacterCount = characters,
        };
        stage.enemies.Add(new GameManager.EnemySpawnData { prefab = frog, spawnWeight = 3 });
        stage.enemies.Add(new GameManager.EnemySpawnData { prefab = ball, spawnWeight = 1 });
        return stage;
    }

    static GameObject Ui(string name, Transform parent)
    {
        GameObject ui = new GameObject(name, typeof(RectTransform));
        ui.transform.SetParent(parent);
        return ui;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI label = Ui(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Button ButtonUi(string name, Transform parent, UnityAction onClick)
    {
        GameObject ui = Ui(name, parent);
        ui.AddComponent<Image>();
        Button button = ui.AddComponent<Button>();
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    static Slider SliderUi(string name, Transform parent)
    {
        GameObject ui = Ui(name, parent);
        ui.AddComponent<Image>();
        return ui.AddComponent<Slider>();
    }
}
