using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Does Unity's part for the game's scene: boots, builds the scene, runs frames, feeds the devices
/// from typed commands and prints the screen. The optional argument seeds Random.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0) UnityEngine.Random.InitState(int.Parse(args[0]));
        EngineHost.Boot(typeof(GameManager).Assembly);
        GameScene.Build();
        string line;
        while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null && line.Trim() != "quit")
            Commands.Run(line);
    }
}

public static class Commands
{
    static readonly string[] None = new string[0];

    public static void Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "wait":
                Frames(Seconds(words[1]), None);
                break;
            case "hold":
                Frames(Seconds(words[2]), words[1].Split('+'));
                break;
            case "press":
                Frames(1, words[1].Split('+'));
                Frames(1, None);
                break;
            case "mouse":
                EngineHost.SetInput(None, new Vector2(Number(words[1]), Number(words[2])));
                EngineHost.Step();
                break;
            case "click":
                if (words.Length == 1) Run("press mouse/leftButton");
                else UiEvent(Active<Button>(words[1]), button => Press(button).onClick.Invoke());
                break;
            case "slide":
                UiEvent(Active<Slider>(words[1]), slider => Press(slider).value = Number(words[2]));
                break;
            case "type":
                string text = line.Trim().Substring(4).Trim();
                UiEvent(UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.isFocused), field =>
                {
                    field.text = text;
                    field.onSubmit.Invoke(text);
                });
                break;
            case "look":
                Look();
                break;
            default:
                EngineHost.Print("Unknown command: " + words[0]);
                break;
        }
    }

    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    static int Seconds(string word) => (int)Math.Round(Number(word) / EngineHost.FrameTime);

    static void Frames(int count, string[] held)
    {
        EngineHost.SetInput(held, Vector2.zero);
        for (int i = 0; i < count && !EngineHost.QuitRequested; i++) EngineHost.Step();
    }

    // The event system acts on a control within a frame, as in Unity.
    static void UiEvent<T>(T control, Action<T> act) where T : Component
    {
        if (control == null) return;
        EngineHost.SetInput(None, Vector2.zero);
        EngineHost.Step(() => act(control));
    }

    // A pointer press selects its control before the click or the drag acts, as in uGUI.
    static T Press<T>(T control) where T : Component
    {
        EventSystem.current.SetSelectedGameObject(control.gameObject);
        return control;
    }

    static T Active<T>(string name) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);

    public static void Look()
    {
        EngineHost.Print($"Screen: {Screen.width}x{Screen.height} {Screen.fullScreenMode}, render scale {EngineHost.RenderScale:0}%");
        EngineHost.Print($"Cursor: {Cursor.lockState}{(Cursor.visible ? ", visible" : "")}");
        Camera map = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.orthographic);
        Camera main = Camera.main;
        if (map != null) EngineHost.Print($"Camera: {map.name}, orthographic, size {map.orthographicSize:0.0}");
        else if (main != null) EngineHost.Print($"Camera: {main.name} at {main.transform.position} facing {main.transform.forward}");
        Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        EngineHost.Print($"Lights: {lights.Length}, {lights.Count(l => l.shadows != LightShadows.None)} casting shadows");
        GameObject canvas = GameObject.Find("Canvas");
        for (int i = 0; canvas != null && i < canvas.transform.childCount; i++) PrintUi(canvas.transform.GetChild(i), 1);
        if (map != null) PrintGrid();
    }

    static void PrintUi(Transform ui, int depth)
    {
        GameObject g = ui.gameObject;
        if (!g.activeSelf) return;
        List<string> parts = new List<string> { g.name };
        CanvasGroup group = g.GetComponent<CanvasGroup>();
        if (group != null) parts.Add($"alpha {group.alpha:0.00}");
        TMP_Text text = g.GetComponent<TMP_Text>();
        if (text != null) parts.Add($"\"{text.text}\"");
        if (ui.localScale != Vector3.one) parts.Add($"scale {ui.localScale.x:0.00}");
        if (ui is RectTransform rect && rect.anchoredPosition != Vector2.zero) parts.Add($"at {rect.anchoredPosition}");
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == g) parts.Add("selected");
        EngineHost.Print(new string(' ', depth * 2) + string.Join(", ", parts));
        for (int i = 0; i < ui.childCount; i++) PrintUi(ui.GetChild(i), depth + 1);
    }

    // Top-down, north up, a character a 3-unit cell: the first of these that the cell holds.
    static void PrintGrid()
    {
        const string order = "^*e!#=~.";
        Dictionary<(int, int), char> cells = new Dictionary<(int, int), char>();
        void Mark(Transform t, char symbol)
        {
            (int, int) key = (Mathf.RoundToInt(t.position.x / 3f), Mathf.RoundToInt(t.position.z / 3f));
            if (!cells.TryGetValue(key, out char old) || order.IndexOf(symbol) < order.IndexOf(old)) cells[key] = symbol;
        }
        void MarkChildren(string parent, Func<Transform, char> symbol)
        {
            GameObject g = GameObject.Find(parent);
            for (int i = 0; g != null && i < g.transform.childCount; i++)
            {
                Transform child = g.transform.GetChild(i);
                char c = symbol(child);
                if (c != ' ') Mark(child, c);
            }
        }
        MarkChildren("Procedural_Maze", t => t.name switch
        {
            "Wall(Clone)" => t.GetComponent<Renderer>().sharedMaterial.shader.name == "HDRP/Unlit" ? '!' : '#',
            "Floor(Clone)" => '.',
            "Pool(Clone)" => '~',
            "Stairs(Clone)" => '=',
            _ => ' ',
        });
        MarkChildren("Dungeon_Characters", t => 'e');
        foreach (string icon in new[] { "Start_Map_Icon", "Player_Map_Icon" })
        {
            GameObject g = GameObject.Find(icon);
            if (g != null) Mark(g.transform, icon[0] == 'S' ? '*' : '^');
        }
        if (cells.Count == 0) return;
        int minX = cells.Keys.Min(k => k.Item1), maxX = cells.Keys.Max(k => k.Item1);
        int minZ = cells.Keys.Min(k => k.Item2), maxZ = cells.Keys.Max(k => k.Item2);
        for (int z = maxZ; z >= minZ; z--)
        {
            char[] row = new char[maxX - minX + 1];
            for (int x = minX; x <= maxX; x++) row[x - minX] = cells.TryGetValue((x, z), out char c) ? c : ' ';
            EngineHost.Print(new string(row));
        }
    }
}
