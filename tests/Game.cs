using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Boots the engine stand-in, builds the start's scene and runs the start's typed commands.
public class Game
{
    readonly StringWriter log = new StringWriter();

    public Game(int seed = 1)
    {
        UnityEngine.Random.InitState(seed);
        EngineHost.Output = log;
        EngineHost.Boot(typeof(GameManager).Assembly);
        GameScene.Build();
    }

    public string Log => log.ToString();

    // What the commands printed.
    public string Run(params string[] commands)
    {
        int start = log.GetStringBuilder().Length;
        foreach (string command in commands) Commands.Run(command);
        return log.ToString().Substring(start);
    }

    public GameManager Manager => Object.FindFirstObjectByType<GameManager>();
    public PlayerController Player => Manager.playerObj.GetComponent<PlayerController>();
    public Transform PlayerAt => Manager.playerObj.transform;
    public DungeonGenerator Generator => Object.FindFirstObjectByType<DungeonGenerator>();

    // The map grid of a look, top row first.
    public static List<string> Grid(string look) =>
        look.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 8 && l.All(c => "^*e!#=~.".Contains(c))).ToList();

    // Cells reachable from the bottom-left start through anything but walls.
    public static HashSet<(int, int)> Reachable(List<string> grid)
    {
        var seen = new HashSet<(int, int)>();
        var queue = new Queue<(int, int)>();
        (int, int) start = (grid.Count - 2, 1);
        queue.Enqueue(start);
        seen.Add(start);
        while (queue.Count > 0)
        {
            (int r, int c) = queue.Dequeue();
            foreach ((int dr, int dc) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                (int, int) next = (r + dr, c + dc);
                if (next.Item1 < 0 || next.Item1 >= grid.Count || next.Item2 < 0 || next.Item2 >= grid[0].Length) continue;
                if ("#!".Contains(grid[next.Item1][next.Item2]) || !seen.Add(next)) continue;
                queue.Enqueue(next);
            }
        }
        return seen;
    }

    public Vector3 Goal => Object.FindFirstObjectByType<GoalTrigger>().transform.position;

    // The debug jump to the last stage, then into its goal.
    public void ReachFinalGoal()
    {
        Run("wait 12", "press p", "type 111", "wait 0.5");
        Place(Goal);
    }

    // Moves the player as the scripts do when they place it.
    public void Place(Vector3 position)
    {
        CharacterController controller = PlayerAt.GetComponent<CharacterController>();
        controller.enabled = false;
        PlayerAt.position = position;
        controller.enabled = true;
    }
}
