/*
 * Plays the game through typed commands, one xUnit fact per behaviour, each on a fresh Game that
 * seeds Random with 1. Commands run one after another on one clock, so every wait or hold adds to
 * the time already passed. A test checks the text Run returns, the whole Log, objects found by
 * name or type, and static state such as Screen, Time, Cursor, AudioListener and MenuController.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One test a job of the design sheet, run as a user runs the start.
public class JobTests
{
    [Fact]
    public void StartFadesInTheFirstStage()
    {
        // The waits add up, so the looks are taken at 1 s, 5 s, 15 s and 20 s: black and silent
        // with the player off, then the title, then Stage 1 with control and volume back, then the
        // name gone.
        Game game = new Game();
        Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));
        Assert.Contains("BlackScreen, alpha 1.00", game.Run("wait 1", "look"));
        Assert.NotNull(GameObject.Find("Procedural_Maze"));
        Assert.False(game.Player.enabled);
        Assert.Equal(0f, AudioListener.volume);
        string title = game.Run("wait 4", "look");
        Assert.DoesNotContain("BlackScreen", title);
        Assert.Contains("TitleText, alpha", title);
        string stage = game.Run("wait 10", "look");
        Assert.DoesNotContain("TitlePanel", stage);
        Assert.Contains("StageTitle, alpha 1.00, \"Stage 1\"", stage);
        Assert.True(game.Player.enabled);
        Assert.Equal(1f, AudioListener.volume);
        Assert.DoesNotContain("StageTitle", game.Run("wait 5", "look"));
        // Log holds every line since the Game was made, so an exception printed at any point fails
        // the test.
        Assert.DoesNotContain("Exception", game.Log);
    }

    [Fact]
    public void DungeonHasCornerRoomsAMazeASealedBorderAndAReachableGoal()
    {
        Game game = new Game();
        var grid = Game.Grid(game.Run("wait 12", "press m", "look"));
        Assert.Equal(25, grid.Count);
        Assert.All(new[] { grid[0], grid[24] }, row => Assert.Equal(new string('#', 25), row));
        Assert.All(grid, row => Assert.True(row[0] == '#' && row[24] == '#'));
        Assert.All(new[] { grid[22][2], grid[2][2], grid[22][18], grid[2][18] }, cell => Assert.Contains(cell, "~=e"));
        Assert.Equal(1, grid.Sum(row => row.Count(c => c == '!')));
        var reachable = Game.Reachable(grid);
        int goalRow = grid.FindIndex(row => row.Contains('!')), goalColumn = grid[goalRow].IndexOf('!');
        // Reachable treats ! like # and never steps onto it, so the goal counts as reachable
        // through its left neighbour: a goal at row 5, column 12 needs (5, 11) in the set.
        Assert.Contains((goalRow, goalColumn - 1), reachable);
        // Every ~, =, e and . cell must be reachable from (23, 1), the start Reachable takes for a
        // 25-row grid, so no open pocket is sealed off.
        Assert.All(Enumerable.Range(0, 25).SelectMany(r => Enumerable.Range(0, 25).Select(c => (r, c)))
            .Where(p => "~=e.".Contains(grid[p.r][p.c])), p => Assert.Contains(p, reachable));
        Assert.Single(Object.FindObjectsByType<GoalTrigger>(FindObjectsSortMode.None));
        Assert.Equal(new Vector3(85f, 2f, 85f), game.Generator.planarProbe.influenceVolume.boxSize);
        Rigidbody[] characters = GameObject.Find("Dungeon_Characters").GetComponentsInChildren<Rigidbody>();
        Assert.Equal(4, characters.Length);
        Assert.DoesNotContain(characters, c => c.transform.position.x < 22.5f && c.transform.position.z < 16.5f);
    }

    [Fact]
    public void MapTogglesWithMAndTheGamepadNorthButton()
    {
        Game game = new Game();
        game.Run("wait 12");
        // Fetched before the map opens and kept, so its activeSelf can still be read once the map
        // hides it.
        GameObject ceiling = GameObject.Find("Global_Ceiling_Plate");
        string map = game.Run("press m", "look");
        Assert.Contains("Camera: Map_Overview_Camera, orthographic", map);
        Assert.False(ceiling.activeSelf);
        Assert.NotNull(GameObject.Find("Player_Map_Icon"));
        Assert.NotNull(GameObject.Find("Start_Map_Icon"));
        Assert.False(game.Player.enabled);
        string back = game.Run("press gamepad/buttonNorth", "look");
        Assert.Contains("Camera: Main Camera", back);
        Assert.True(ceiling.activeSelf);
        Assert.Null(GameObject.Find("Player_Map_Icon"));
        Assert.True(game.Player.enabled);
    }

    [Fact]
    public void PlayerLooksWalksSprintsJumpsCrouchesAndStopsAtWalls()
    {
        Game game = new Game();
        // The click locks the cursor; the mouse move of -22.5 must leave the player facing +z,
        // which the distances along z below rely on.
        game.Run("wait 12", "click");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        game.Run("mouse -22.5 0", "wait 0.5");
        Assert.True(game.PlayerAt.forward.z > 0.99f);
        float z = game.PlayerAt.position.z;
        Assert.Contains("Sound: Footstep at 0.50", game.Run("hold w 1"));
        float walked = game.PlayerAt.position.z - z;
        z = game.PlayerAt.position.z;
        game.Run("hold leftShift+w 1");
        // Sprinting for the same second must cover over 1.4 times the walk: a 3-unit walk needs
        // more than 4.2.
        Assert.True(game.PlayerAt.position.z - z > walked * 1.4f);
        game.Run("hold w 3");
        // Three more seconds of walking must stop near z 16, between 15.9 and 16.01, instead of
        // carrying on.
        Assert.InRange(game.PlayerAt.position.z, 15.9f, 16.01f);
        string jump = game.Run("press space", "wait 1.5");
        Assert.Contains("Sound: Jump", jump);
        Assert.Contains("Sound: Land", jump);
        Assert.Equal(0f, game.PlayerAt.position.y, 3);
        Transform view = Camera.main.transform;
        game.Run("hold c 1");
        // Holding c brings the camera's local height below 0.6; one second after release it is
        // back above 1.4.
        Assert.True(view.localPosition.y < 0.6f);
        game.Run("wait 1");
        Assert.True(view.localPosition.y > 1.4f);
        float x = game.PlayerAt.position.x;
        game.Run("hold d 1");
        Assert.True(game.PlayerAt.forward.z > 0.99f);
        Assert.True(game.PlayerAt.position.x - x > 2f);
    }

    [Fact]
    public void WaterSplashesSlowsAndPlaysTheUnderwaterLoop()
    {
        Game game = new Game();
        game.Run("wait 12", "click");
        Assert.Contains("Sound: Splash", game.Run("hold w 2"));
        Assert.True(game.PlayerAt.position.y < -1f);
        Vector3 from = game.PlayerAt.position;
        Assert.Contains("Sound: WaterStep", game.Run("hold d 2"));
        // Two seconds of strafing in water must play water steps and cover only 1 to 3.2 units.
        Assert.InRange(Vector3.Distance(from, game.PlayerAt.position), 1f, 3.2f);
        Assert.Contains("Play: Underwater at 0.40, looping", game.Run("hold c 1"));
        Assert.Contains("Stop: Underwater", game.Run("wait 1"));
    }

    [Fact]
    public void EscapeAndStartOpenAndCloseThePauseMenu()
    {
        Game game = new Game();
        game.Run("wait 12");
        string open = game.Run("press escape", "look");
        Assert.Contains("Volume, scale 1.15, selected", open);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(MenuController.IsPaused);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Vector3 at = game.PlayerAt.position;
        game.Run("hold w 1");
        // The menu has set the time scale to 0, so a second of holding w must leave the position
        // exactly unchanged.
        Assert.Equal(at, game.PlayerAt.position);
        string closed = game.Run("press gamepad/startButton", "look");
        Assert.DoesNotContain("MenuPanel", closed);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void VolumeSliderSetsTheVolumeWithAThrottledClick()
    {
        Game game = new Game();
        game.Run("wait 12", "press escape");
        Assert.Contains("Sound: Click at 0.30", game.Run("slide Volume 0.3"));
        Assert.Equal(0.3f, AudioListener.volume);
        Assert.Equal(0.3f, MenuController.MasterVolume);
        // A second slide straight after the first gives no click; after a 0.1 s wait the next
        // slide clicks again, at its own volume 0.80.
        Assert.DoesNotContain("Click", game.Run("slide Volume 0.5"));
        Assert.Contains("Sound: Click at 0.80", game.Run("wait 0.1", "slide Volume 0.8"));
    }

    [Fact]
    public void QualitySliderSetsTheRenderScaleAndLabel()
    {
        Game game = new Game();
        // Render scale starts at 80%; the slider's value 0 gives 60% labelled Low and 2 gives 100%
        // labelled High.
        Assert.Contains("render scale 80%", game.Run("wait 12", "press escape", "look"));
        string low = game.Run("slide Quality 0", "look");
        Assert.Contains("render scale 60%", low);
        Assert.Contains("QualityLabel, \"Low\"", low);
        string high = game.Run("slide Quality 2", "look");
        Assert.Contains("render scale 100%", high);
        Assert.Contains("QualityLabel, \"High\"", high);
    }

    [Fact]
    public void QuitButtonResumesTimeAndQuits()
    {
        Game game = new Game();
        Assert.Contains("Application.Quit", game.Run("wait 12", "press escape", "click Quit"));
        Assert.True(EngineHost.QuitRequested);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void GoalStopsControlFadesToWhiteAndShowsTheClearPanel()
    {
        Game game = new Game();
        game.Run("wait 12");
        game.Place(game.Goal - new Vector3(1.5f, 0.5f, 0f));
        string fading = game.Run("wait 0.5", "look");
        Assert.False(game.Player.enabled);
        // The text alpha 0.4 matches 0.40 to 0.49, so half a second after the goal the white fade
        // must be part way; a second later it is full and Next is selected.
        Assert.Contains("WhiteScreen, alpha 0.4", fading);
        string clear = game.Run("wait 1", "look");
        Assert.Contains("WhiteScreen, alpha 1.00", clear);
        Assert.Contains("ClearPanel", clear);
        Assert.Contains("Next, scale 1.15, selected", clear);
    }

    [Fact]
    public void NextBuildsTheNextStageAndFadesTheWhiteAway()
    {
        Game game = new Game();
        game.Run("wait 20");
        game.Place(game.Goal);
        game.Run("wait 2", "click Next");
        // Three seconds after Next the white is still fading while the map width is already 35;
        // three more and the white and clear panel are gone with Stage 2 named.
        Assert.Contains("WhiteScreen, alpha 0.", game.Run("wait 3", "look"));
        Assert.Equal(35, game.Generator.mapWidth);
        string named = game.Run("wait 3", "look");
        Assert.DoesNotContain("WhiteScreen", named);
        Assert.DoesNotContain("ClearPanel", named);
        Assert.Contains("\"Stage 2\"", named);
    }

    [Fact]
    public void FinalStageShowsTheEndingWithMusicAndCredits()
    {
        Game game = new Game();
        game.ReachFinalGoal();
        string ending = game.Run("wait 1", "look");
        Assert.Contains("EndingPanel", ending);
        Assert.Contains("WhiteScreen, alpha 0.", ending);
        // The white fade must be the last child of its canvas, and in uGUI later siblings draw
        // over earlier ones.
        Transform canvas = game.Manager.whiteFadeScreen.transform.parent;
        Assert.Equal(game.Manager.whiteFadeScreen.transform, canvas.GetChild(canvas.childCount - 1));
        Assert.Contains("Play: Ending at 0.50, looping", game.Run("wait 4"));
        Assert.Contains("Title, scale 1.15, selected", game.Run("look"));
        Assert.Contains("Credits, \"Thank you for playing\", at (0.00, 2000", game.Run("wait 11", "look"));
    }

    [Fact]
    public void TitleGoesBackToTheFirstLaunchWithTheMusicStopped()
    {
        Game game = new Game();
        game.ReachFinalGoal();
        game.Run("wait 6");
        string title = game.Run("click Title", "wait 0.5", "look");
        Assert.Contains("Stop: Ending", title);
        Assert.Contains("BlackScreen, alpha 1.00", title);
        Assert.Equal(0f, AudioListener.volume);
        Assert.Equal(25, Game.Grid(game.Run("wait 12", "press m", "look")).Count);
    }

    [Fact]
    public void DebugPanelJumpsToAStage()
    {
        Game game = new Game();
        game.Run("wait 12");
        // Old text goes in first so the test can see that opening the panel with p clears the
        // field and focuses it.
        game.Manager.passwordInputField.text = "old";
        Assert.Contains("DebugPanel", game.Run("press p", "look"));
        Assert.Equal("", game.Manager.passwordInputField.text);
        Assert.True(game.Manager.passwordInputField.isFocused);
        Assert.DoesNotContain("DebugPanel", game.Run("press p", "look"));
        Assert.Contains("\"Stage 2\"", game.Run("press p", "type 2", "wait 3", "look"));
        Assert.Equal(35, Game.Grid(game.Run("press m", "look")).Count);
        // The map is closed first; typing 111 then sets the player 6 units short of the goal's x
        // at the goal's z, in a stage whose goal lies past x 100.
        game.Run("press m", "press p", "type 111", "wait 0.5");
        Vector3 goal = game.Goal;
        Assert.Equal(goal.x - 6f, game.PlayerAt.position.x, 3);
        Assert.Equal(goal.z, game.PlayerAt.position.z, 3);
        Assert.True(goal.x > 100f);
        Assert.True(game.Player.enabled);
    }

    [Fact]
    public void CharactersFloatSteadilyAtTheWaterSurface()
    {
        Game game = new Game();
        game.Run("wait 12");
        Transform[] floating = GameObject.Find("Dungeon_Characters").GetComponentsInChildren<Rigidbody>().Select(b => b.transform).Where(t => t.position.y < -0.3f).ToArray();
        Assert.NotEmpty(floating);
        float[] heights = floating.Select(t => t.position.y).ToArray();
        game.Run("wait 2");
        for (int i = 0; i < floating.Length; i++)
        {
            Assert.InRange(floating[i].position.y, -0.95f, -0.75f);
            // Two seconds later each floater stays between -0.95 and -0.75 and, to one decimal
            // place, at its earlier height.
            Assert.Equal(heights[i], floating[i].position.y, 1);
        }
    }

    [Fact]
    public void CharactersSplashIntoWaterOnceTheirSoundsAreOn()
    {
        Game game = new Game();
        Assert.DoesNotContain("Splash", game.Run("wait 11"));
        game.Run("wait 1");
        Transform character = GameObject.Find("Dungeon_Characters").GetComponentsInChildren<Rigidbody>().First(b => b.transform.position.y < -0.3f).transform;
        character.position += new Vector3(0f, 2f, 0f);
        string splashes = game.Run("wait 1.5");
        // Within 1.5 s exactly two splash lines must name the lifted character, its (Clone) suffix
        // cut, at volume 1.00.
        Assert.Equal(2, splashes.Split('\n').Count(l => l.StartsWith("Sound: " + character.name.Replace("(Clone)", "") + "Splash at 1.00")));
    }

    [Fact]
    public void OnlyLightsNearThePlayerCastShadows()
    {
        Game game = new Game();
        game.Run("wait 12");
        Light[] lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        // Comparing two booleans makes hard shadows required within 15 units of the player and
        // forbidden beyond, so a near light without them or a far light with them fails.
        Assert.Contains(lights, l => l.shadows == LightShadows.None);
        Assert.All(lights, l => Assert.Equal(Vector3.Distance(l.transform.position, game.PlayerAt.position) <= 15f, l.shadows == LightShadows.Hard));
    }

    [Fact]
    public void SelectionEnlargesAndColoursAndDeselectionRestores()
    {
        Game game = new Game();
        game.Run("wait 12", "press escape");
        MenuController menu = Object.FindFirstObjectByType<MenuController>();
        Image volume = menu.volumeSlider.GetComponent<Image>(), quality = menu.qualitySlider.GetComponent<Image>();
        // Volume opens selected and gray; sliding Quality moves the selection there, so Volume
        // returns to white at scale 1 and Quality turns gray at 1.15.
        Assert.Equal(Color.gray, volume.color);
        game.Run("slide Quality 0");
        Assert.Equal((Color.white, 1f), (volume.color, volume.transform.localScale.x));
        Assert.Equal((Color.gray, 1.15f), (quality.color, quality.transform.localScale.x));
        game.Run("press escape");
        Assert.Equal((Color.white, 1f), (quality.color, quality.transform.localScale.x));
    }

    [Fact]
    public void WhiteScreenFadeFadesItsOwnObjectWithoutATarget()
    {
        Game game = new Game();
        game.Run("wait 1");
        GameObject white = new GameObject("White");
        white.SetActive(false);
        // The object is inactive and has no target; InitializeFade fades the object itself,
        // turning it on with its CanvasGroup at alpha 1, then 0.45 to 0.55 at 1.5 s and 0 with the
        // object off by 2.6 s.
        white.AddComponent<WhiteScreenFade>().InitializeFade();
        CanvasGroup group = white.GetComponent<CanvasGroup>();
        Assert.Equal((1f, true), (group.alpha, white.activeSelf));
        game.Run("wait 1.5");
        Assert.InRange(group.alpha, 0.45f, 0.55f);
        game.Run("wait 1.1");
        Assert.Equal((0f, false), (group.alpha, white.activeSelf));
    }
}
