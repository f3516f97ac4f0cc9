/*
 * Xunit tests that drive a Game harness with scripted commands such as wait, press, hold, type,
 * click and mouse, then check its log, scene objects, camera, time scale and component state.
 * DungeonRules calls the generator's BuildDungeon directly with width, height, room count,
 * character count and a spawn list. ControlRules checks input gating, debug stage selection, goal
 * clearing, crouching and pushing. Every test builds its own Game and waits before acting.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The rules, branches and error paths that the jobs rest on.
public class DungeonRules
{
    /// <summary>
    /// A new empty list is returned on each access, so no test shares or mutates another's spawn
    /// list.
    /// </summary>
    static List<GameManager.EnemySpawnData> None => new List<GameManager.EnemySpawnData>();

    [Fact]
    public void RoomCountThatCannotBePlacedIsLoweredWithAWarning()
    {
        Game game = new Game();
        game.Run("wait 12");
        // A 25 by 25 map cannot hold 12 rooms, so the generator lowers the count and retries
        // instead of failing; the map view afterwards still yields 25 entries.
        game.Generator.BuildDungeon(25, 25, 12, 0, None);
        Assert.Contains("Warning: 【生成リトライ】部屋数 12 で生成できず、11 に減らして再試行します。", game.Log);
        Assert.DoesNotContain("Error", game.Log);
        Assert.True(game.Generator.roomCount < 12);
        Assert.Equal(25, Game.Grid(game.Run("press m", "look")).Count);
    }

    [Fact]
    public void MapTooSmallForTwoRoomsLogsAnErrorAndBuildsNothing()
    {
        Game game = new Game();
        game.Run("wait 12");
        // At 12 by 12 even the two-room minimum fails, and the wait lets the scene settle before
        // the Find checks confirm nothing was built.
        game.Generator.BuildDungeon(12, 12, 4, 3, None);
        Assert.Contains("Error: 【生成失敗】最低部屋数(2)でも生成できませんでした。", game.Log);
        game.Run("wait 0.1");
        Assert.Null(GameObject.Find("Procedural_Maze"));
        Assert.Null(GameObject.Find("Global_Master_Water"));
    }

    [Fact]
    public void CharactersOfWeightZeroNeverSpawn()
    {
        Game game = new Game();
        game.Run("wait 1");
        List<GameManager.EnemySpawnData> enemies = game.Manager.stages[0].enemies;
        // With the first entry's weight at zero, all 40 spawned characters must come from another
        // entry.
        enemies[0].spawnWeight = 0;
        game.Generator.BuildDungeon(50, 50, 12, 40, enemies);
        game.Run("wait 0.1");
        Rigidbody[] characters = GameObject.Find("Dungeon_Characters").GetComponentsInChildren<Rigidbody>();
        Assert.Equal(40, characters.Length);
        Assert.All(characters, c => Assert.Equal("Ball(Clone)", c.name));
    }
}

public class ControlRules
{
    [Fact]
    public void MapAndMenuAreRefusedWhileControlIsOff()
    {
        Game game = new Game();
        // At five seconds control is still off, so m and escape change nothing: the main camera
        // stays, no menu appears and time is not paused.
        string look = game.Run("wait 5", "press m", "press escape", "look");
        Assert.Contains("Camera: Main Camera", look);
        Assert.DoesNotContain("MenuPanel", look);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void MapIsRefusedWhileTheMenuIsOpen()
    {
        Game game = new Game();
        Assert.DoesNotContain("Map_Overview_Camera", game.Run("wait 12", "press escape", "press m", "look"));
    }

    [Fact]
    public void UnknownStageNumberOnlyWarns()
    {
        Game game = new Game();
        // Stage 9 of 3 only logs a warning; the debug panel stays open, the player stays enabled
        // and the 25-wide map is kept.
        string typed = game.Run("wait 12", "press p", "type 9", "wait 1", "look");
        Assert.Contains("Warning: 【デバッグ】入力されたステージ番号 9 は存在しません。総ステージ数: 3", typed);
        Assert.Contains("DebugPanel", typed);
        Assert.True(game.Player.enabled);
        Assert.Equal(25, game.Generator.mapWidth);
    }

    [Fact]
    public void GoalClearsOnlyOnce()
    {
        Game game = new Game();
        game.Run("wait 12");
        // Entering the goal, stepping 9 units away and re-entering must not start a second clear,
        // so the fade stays full and the clear panel stays open.
        Vector3 goal = game.Goal;
        game.Place(goal);
        game.Run("wait 2");
        game.Place(goal - new Vector3(9f, 0f, 0f));
        game.Run("wait 0.5");
        game.Place(goal);
        game.Run("wait 0.5");
        Assert.Equal(1f, game.Manager.whiteFadeScreen.GetComponent<CanvasGroup>().alpha);
        Assert.True(game.Manager.clearPanel.activeSelf);
    }

    [Fact]
    public void CrouchedPlayerStaysDownUnderALowCeiling()
    {
        Game game = new Game();
        game.Run("wait 12", "hold c 1");
        // A cube 1.8 above the crouched player keeps the camera below 0.6; once it is destroyed,
        // the camera rises above 1.4.
        GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
        beam.transform.position = game.PlayerAt.position + new Vector3(0f, 1.8f, 0f);
        game.Run("wait 1");
        Assert.True(Camera.main.transform.localPosition.y < 0.6f);
        Object.Destroy(beam);
        game.Run("wait 1");
        Assert.True(Camera.main.transform.localPosition.y > 1.4f);
    }

    [Fact]
    public void PlayerPushesBodiesItWalksInto()
    {
        Game game = new Game();
        game.Run("wait 12", "click", "mouse -22.5 0", "wait 0.5");
        // The frog starts at z 7, and walking forward for two seconds must push it past 7.5 while
        // the player stays behind it.
        GameObject frog = Object.Instantiate(game.Manager.stages[0].enemies[0].prefab, new Vector3(3f, 0.5f, 7f), Quaternion.identity);
        game.Run("hold w 2");
        Assert.True(frog.transform.position.z > 7.5f);
        Assert.True(game.PlayerAt.position.z < frog.transform.position.z);
    }
}
