/*
 * Builds a grid dungeon in the scene. Rooms are placed on an odd-cell lattice, the gaps are filled
 * with a randomized depth-first maze, and rooms and maze regions are joined by a shuffled
 * union-find pass; dead ends are then trimmed, a sealed goal cell is carved outside one room, and
 * reachability from the first room is checked. The int grid map (0 wall, 1 floor, 2 pool, 3
 * stairs, 4 goal) and the parallel region grid are the shared state that every generation step
 * reads and rewrites, and a failed attempt is simply regenerated from scratch. Once a grid passes,
 * BuildDungeon turns it into prefabs, lights, water, a ceiling, enemies and map icons, in an order
 * where later steps rely on earlier ones. At runtime Update toggles an overhead orthographic map
 * view that disables player control and hides the ceiling.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.InputSystem; // 🎯 新しい入力システム用

public class DungeonGenerator : MonoBehaviour
{
    [Header("Map Settings (マス数単位)")]
    public int mapWidth = 50; 
    public int mapDepth = 50; 
    /// <summary>
    /// Target for one generation pass; BuildDungeon overwrites it and lowers it step by step when a
    /// count cannot be generated, so after a build it holds the count actually used.
    /// </summary>
    public int roomCount = 12; 
    /// <summary>
    /// Sizes are drawn from this inclusive range and then bumped to odd, so 5..9 yields 5, 7 or 9,
    /// with 6 and 8 becoming 7 and 9.
    /// </summary>
    public int minRoomSize = 5; 
    public int maxRoomSize = 9;

    [Header("Prefabs (素材ブロック)")]
    public GameObject floorPrefab; 
    public GameObject wallPrefab;  
    public GameObject poolPrefab;
    public GameObject stairsPrefab;
    public GameObject lampPrefab;
    public GameObject masterWaterPrefab; 

    [Header("Lighting Settings")]
    [Range(0f, 1f)] public float lampProbability = 0.2f; 

    [Header("System ＆ Player")]
    public PlanarReflectionProbe planarProbe; 
    /// <summary>
    /// Its PlayerController is switched off in map mode, its CharacterController is paused while it
    /// is teleported, and the red map icon is parented to it.
    /// </summary>
    public GameObject playerObj; 

    [Header("Goal Light Tuning")]
    public float goalWallGlowMultiplier = 50f;
    public float goalLightIntensity = 5000f;
    public float goalLightRange = 20f;
    [Range(0f, 179f)] public float goalLightAngle = 140f;

    [Header("Goal Settings")]
    public GameObject goalText; 

    [Header("Maze Settings")]
    // 領域同士を接続したあと, 残った境界の壁を追加で開けてループを作る確率.
    // 0 = 完全な迷路 (ループなし), 大きい値 = ループが増え回り道が短くなる.
    [Range(0f, 0.3f)] public float extraLoopChance = 0.05f;

    // 行き止まりの刈り込み度合い (0〜1). 値 × 40 回まで, 行き止まりの通路を1マスずつ削る.
    // 0 だと刈り込まれない.
    [Range(0f, 1f)] public float deadEndTrim = 0.7f;

    // ゴール候補に求めるくねくね度の下限 (windiness = スタートからの最短経路長 / マンハッタン距離).
    // 直線なら1.0. 2部屋目にゴールを置けなかったとき, 残りの部屋からこの線以上の部屋だけを候補にする.
    public float minWindiness = 1.6f;

    [Header("Maze Settings")]
    // 部屋ごとの出入口の最大数. 全体をつなぐために必要な場合だけ超えることがある.
    public int maxDoorsPerRoom = 2;

    // ==========================================
    // 部屋の定義
    // ==========================================
    private struct Room {
        public int x, z, w, d;  // 左下隅の座標とサイズ
        /// <summary>
        /// Integer division picks the middle cell of an odd size: x=1, w=7 gives 4, the middle of
        /// cells 1..7.
        /// </summary>
        public int CenterX => x + w / 2;
        public int CenterZ => z + d / 2;
    }

    /// <summary>
    /// World units per cell; cell (x, z) is centred at (x*3, z*3).
    /// </summary>
    private const float GRID = 3f;

    /// <summary>
    /// Rooms in placement order; index 0 is the start room, index 1 the first goal candidate, and
    /// the index doubles as the room's region ID.
    /// </summary>
    private List<Room> rooms = new List<Room>();
    /// <summary>
    /// Cell codes: 0 wall, 1 floor, 2 pool, 3 stairs, 4 goal.
    /// </summary>
    private int[,] map; 
    /// <summary>
    /// Kept from BuildDungeon so SpawnCharactersInRooms can pick prefabs by their spawn weights.
    /// </summary>
    private List<GameManager.EnemySpawnData> currentStageEnemies;
    private GameObject ceilingObj; 
    /// <summary>
    /// Null until the first successful build; ApplyCameraAndCeilingMode does nothing while it is
    /// null.
    /// </summary>
    private Camera mapCamera;      
    private bool isMapMode = false;
    private GameObject mapIconObj; 
    private GameObject startIconObj; 
    /// <summary>
    /// Requested enemy total, raised later so each non-start room gets at least one.
    /// </summary>
    private int currentTotalCharacters;
    /// <summary>
    /// Outward direction from the goal's room through the goal cell (x, then z stored in y), set by
    /// a successful TryCarveSealedGoal and read when the trigger, glowing wall and spotlight are
    /// placed.
    /// </summary>
    private Vector2Int goalDir;

    // ==========================================
    // 全体のスタート (生成できなければ部屋数を減らして再試行)
    // ==========================================
    public void BuildDungeon(int newWidth, int newDepth, int exactRoomCount, int totalCharacters, List<GameManager.EnemySpawnData> stageEnemies)
             {
                 // Old objects are only scheduled for removal here, so this runs before anything
                 // new is named the same.
                 ClearDungeon();
                 isMapMode = false;
         
                 // 1. 引数を変数にしっかり紐付ける
                 mapWidth = newWidth;
                 mapDepth = newDepth;
                 currentTotalCharacters = totalCharacters;
                 currentStageEnemies = stageEnemies;

        bool generated = false;
        int requestedCount = exactRoomCount;
        int floorCount = 2;                       // 部屋数の下限
        int retriesPerCount = 30;                 // 1部屋数あたりのリトライ回数

        // Example: a request of 12 tries up to 30 times at 12, then 30 at 11, down to 2, so at
        // most 330 attempts; the first success stops both loops.
        for (int candidate = requestedCount; candidate >= floorCount && !generated; candidate--)
        {
            roomCount = candidate;
            for (int attempt = 0; attempt < retriesPerCount && !generated; attempt++)
            {
                if (TryGenerateMapGrid()) { generated = true; break; }
            }
            if (!generated && candidate > floorCount)
            {
                Debug.LogWarning($"【生成リトライ】部屋数 {candidate} で生成できず、{candidate - 1} に減らして再試行します。");
            }
        }

        // On total failure nothing is built and the previous dungeon has already been cleared.
        if (!generated)
                     {
                         Debug.LogError($"【生成失敗】最低部屋数({floorCount})でも生成できませんでした。mapWidth/mapDepth を見直してください（現在 {mapWidth}x{mapDepth}）。");
                 return;
             }
                 // Structures come first because SetupStartAndGoal raycasts against their floor
                 // colliders; the map camera and icons must exist before
                 // ApplyCameraAndCeilingMode, which then disables the camera, hides the icons,
                 // shows the ceiling and enables the player.
                 InstantiateDungeonStructures();
             SetupStartAndGoal();
                 CreateGlobalWater();
                 
                 SpawnCharactersInRooms(); 
         
                 CreateCeiling();
                 FitPlanarReflection();
                 SetupMapCamera();
                 CreateMapIcon(); 
                 CreateStartMapIcon(); 
                 ApplyCameraAndCeilingMode();
         
                 // Requires a DynamicShadowManager on this same GameObject; it runs last so every
                 // light created above is included.
                 GetComponent<DynamicShadowManager>().RefreshLightList();
             }
    
    private void ClearDungeon()
    {
        // Each root is found by the fixed names this class gives them; Destroy takes effect at the
        // end of the frame.
        if (GameObject.Find("Procedural_Maze")) Destroy(GameObject.Find("Procedural_Maze"));
        if (GameObject.Find("Global_Master_Water")) Destroy(GameObject.Find("Global_Master_Water"));
        if (GameObject.Find("Global_Ceiling_Plate")) Destroy(GameObject.Find("Global_Ceiling_Plate")); 
        if (GameObject.Find("Dungeon_Characters")) Destroy(GameObject.Find("Dungeon_Characters"));
        if (GameObject.Find("Map_Overview_Camera")) Destroy(GameObject.Find("Map_Overview_Camera"));   
        if (mapIconObj != null) Destroy(mapIconObj); 
        if (startIconObj != null) Destroy(startIconObj); 
        GameObject[] allObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        // Catches ceiling lamps by name wherever they sit in the hierarchy.
        foreach(GameObject g in allObjects) { if (g.name == "Ceiling_Light_Source") Destroy(g); }
    }

    void Update()
{
    // No toggling while the game is paused.
    if (MenuController.IsPaused) return;

    // 🎯 1. キーボードの M キー（キーボードがつながっているかを安全に確かめる）
    bool keyboardMPressed = Keyboard.current != null && Keyboard.current.mKey.wasPressedThisFrame;
    
    // 🎯 2. コントローラー（Xboxの Y ボタン = PSの △ ボタンに相当する北ボタン）
    bool gamepadButtonNorthPressed = Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame;

    // マップモードの切り替え判定（どちらも押されていない場合は何もせず帰る）
    if (!keyboardMPressed && !gamepadButtonNorthPressed) return;

    // マップを開く前に、プレイヤーが操作可能かチェック
    if (!isMapMode && playerObj != null)
    {
        PlayerController pc = playerObj.GetComponent<PlayerController>();
        // 🎯 移動が許可されていなかったら、マップ切り替えキー自体を受け付けない
        if (pc == null || !pc.enabled) return;
    }

    isMapMode = !isMapMode;
    ApplyCameraAndCeilingMode();
}

    // ==========================================
    // 🧱 迷路生成コア
    // ==========================================
    private int[,] region;       // 各マスの属する部屋/領域ID（部屋は0..rooms.Count-1、迷路は以降に割り当て）
    /// <summary>
    /// Also the size of the union-find array in ConnectRegions.
    /// </summary>
    private int mazeRegionCount; // 通路の領域ID = rooms.Count..mazeRegionCount-1

    /// <summary>
    /// Runs one full attempt on fresh arrays; returns false when fewer than roomCount rooms fit in
    /// 1000 tries or no valid goal can be sealed, and the caller retries with new random numbers.
    /// </summary>
    private bool TryGenerateMapGrid()
    {
        map = new int[mapWidth, mapDepth];
        region = new int[mapWidth, mapDepth];
        for (int x = 0; x < mapWidth; x++)
            for (int z = 0; z < mapDepth; z++)
                region[x, z] = -1;
        rooms.Clear();

        int roomAttempts = 0;
        int maxRoomAttempts = 1000;

        // 🎯 最初の4部屋はマップの四隅に配置する (1部屋目 = スタート, 2部屋目 = 対角の隅).
        int mapWidthLimit = mapWidth - 4;
        
        while (rooms.Count < roomCount && roomAttempts < maxRoomAttempts)
        {
            roomAttempts++;
            Room newRoom = new Room();
            newRoom.w = UnityEngine.Random.Range(minRoomSize, maxRoomSize + 1);
            newRoom.d = UnityEngine.Random.Range(minRoomSize, maxRoomSize + 1);

            // Sizes are forced odd, and the rounding below forces positions odd, so both room edges
            // land on odd cells. That matches the maze lattice in GrowMaze, which carves odd cells
            // and opens the even cells between them. Example: w=6 becomes 7, so a room at x=1
            // covers cells 1..7.
            if (newRoom.w % 2 == 0) newRoom.w++;
            if (newRoom.d % 2 == 0) newRoom.d++;

            // 配置できる範囲
            int minX = 1, maxX = mapWidthLimit - newRoom.w;
            int minZ = 1, maxZ = mapDepth - newRoom.d - 1;

            // Rooms 0 to 3 get fixed corner positions, so only their sizes vary; if corner rooms
            // keep colliding on a small map, the attempts run out and the pass fails.
            if (rooms.Count == 0)
            {
                minX = 1; maxX = 1; minZ = 1; maxZ = 1;
            }
            else if (rooms.Count == 1)
            {
                // Example on a 50x50 map with w=7, d=9: room 1 starts at (39, 40); the parity step
                // below makes z 41, which overruns, so it drops back to 39 and covers z 39..47.
                minX = mapWidthLimit - newRoom.w; maxX = minX;
                minZ = mapDepth - newRoom.d - 1; maxZ = minZ;
            }
            else if (rooms.Count == 2)
            {
                minX = mapWidthLimit - newRoom.w; maxX = minX;
                minZ = 1; maxZ = 1;
            }
            else if (rooms.Count == 3)
            {
                minX = 1; maxX = 1;
                minZ = mapDepth - newRoom.d - 1; maxZ = minZ;
            }
            // 5部屋目以降はマップ全体からランダムに位置を選ぶ.

            minX = Mathf.Clamp(minX, 1, mapWidthLimit - newRoom.w);
            maxX = Mathf.Clamp(maxX, minX, mapWidthLimit - newRoom.w);
            minZ = Mathf.Clamp(minZ, 1, mapDepth - newRoom.d - 1);
            maxZ = Mathf.Clamp(maxZ, minZ, mapDepth - newRoom.d - 1);

            newRoom.x = UnityEngine.Random.Range(minX, maxX + 1);
            newRoom.z = UnityEngine.Random.Range(minZ, maxZ + 1);

            // 奇数グリッド (部屋含む) ＋ 偶数間隔で迷路マスを生成するための境界位置調整
            if (newRoom.x % 2 == 0) newRoom.x += 1;
            if (newRoom.z % 2 == 0) newRoom.z += 1;
            // Pulling back by 2 keeps the position odd after the parity bump.
            if (newRoom.x + newRoom.w > mapWidthLimit) newRoom.x -= 2;
            if (newRoom.z + newRoom.d > mapDepth - 1) newRoom.z -= 2;
            if (newRoom.x < 1) newRoom.x = 1;
            if (newRoom.z < 1) newRoom.z = 1;

            // A candidate is rejected unless at least two cells separate it from every existing
            // room on the x or the z axis.
            bool isColliding = false;
            foreach (var r in rooms)
            {
                if (newRoom.x <= r.x + r.w + 1 && newRoom.x + newRoom.w + 1 >= r.x &&
                    newRoom.z <= r.z + r.d + 1 && newRoom.z + newRoom.d + 1 >= r.z)
                {
                    isColliding = true; break;
                }
            }

                   if (!isColliding)
                   {
                // The room's list index becomes its region ID for every cell it covers.
                rooms.Add(newRoom);
                int rid = rooms.Count - 1;
                for (int rx = newRoom.x; rx < newRoom.x + newRoom.w; rx++) {
                    for (int rz = newRoom.z; rz < newRoom.z + newRoom.d; rz++) {
                        if (rx == newRoom.x || rx == newRoom.x + newRoom.w - 1 || rz == newRoom.z || rz == newRoom.z + newRoom.d - 1) {
                            map[rx, rz] = 1;  // 部屋の床・外周
                        } else {
                            map[rx, rz] = 2;  // プール（部屋の内側の床）
                        }
                        region[rx, rz] = rid;
                    }
                }
                       // Two stair cells go just inside the floor ring on the centre line of the
                       // longer axis (the x axis on ties). Example x=1, w=7, z=1, d=5: doorZ 3,
                       // cells (2,3) and (6,3) change from pool to stairs and keep the room's
                       // region.
                       if (newRoom.w >= newRoom.d) {
                           int doorZ = newRoom.z + newRoom.d / 2;
                           int doorX1 = newRoom.x + 1;
                           int doorX2 = newRoom.x + newRoom.w - 2;
                           map[doorX1, doorZ] = 3;
                           // The two positions coincide only for a 3-wide room.
                           if (doorX1 != doorX2) map[doorX2, doorZ] = 3;
                       } else {
                           int doorX = newRoom.x + newRoom.w / 2;
                           int doorZ1 = newRoom.z + 1;
                           int doorZ2 = newRoom.z + newRoom.d - 2;
                           map[doorX, doorZ1] = 3;
                           if (doorZ1 != doorZ2) map[doorX, doorZ2] = 3;
                   }
                }
            }

        if (rooms.Count != roomCount) return false;

        // Order matters: the maze fills only cells rooms left at 0, connection needs every region
        // ID, trimming needs the openings, and the goal check needs the closed border.
        GrowMaze();
        ConnectRegions();
        RemoveDeadEnds();
        EnforceBorder();
        return FinalizeGoalAndValidate();
    }

    // 部屋の外の空いた奇数グリッドから穴掘り法で迷路を広げる. 掘り始めごとに新しい領域IDを振る.
    private void GrowMaze()
    {
        // Maze IDs follow the room IDs, so a region below rooms.Count is always a room.
        int nextId = rooms.Count;
        int[] dxs = { 2, -2, 0, 0 };
        int[] dzs = { 0, 0, 2, -2 };

        // Only odd cells still at 0 start a new region; rooms and earlier maze passes have already
        // set the rest.
        for (int z0 = 1; z0 <= mapDepth - 2; z0 += 2)
        {
            for (int x0 = 1; x0 <= mapWidth - 2; x0 += 2)
            {
                if (map[x0, z0] != 0) continue;
                int rid = nextId++;
                var frontier = new List<Vector2Int>();
                map[x0, z0] = 1; region[x0, z0] = rid;
                frontier.Add(new Vector2Int(x0, z0));

                // Recursive backtracking with the list used as a stack: it always extends from the
                // newest cell and drops it when no unvisited lattice neighbour remains, so each
                // region is a tree covering every free odd cell reachable from its start; separate
                // regions appear only where rooms cut the lattice.
                while (frontier.Count > 0)
                {
                    Vector2Int cur = frontier[frontier.Count - 1];
                    var dirIdx = new List<int>();
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = cur.x + dxs[d], nz = cur.y + dzs[d];
                        // Staying within 1..size-2 keeps the outer ring as wall.
                        if (nx < 1 || nx > mapWidth - 2 || nz < 1 || nz > mapDepth - 2) continue;
                        if (map[nx, nz] != 0) continue;
                        dirIdx.Add(d);
                    }
                    if (dirIdx.Count == 0) { frontier.RemoveAt(frontier.Count - 1); continue; }

                    int d2 = dirIdx[UnityEngine.Random.Range(0, dirIdx.Count)];
                    // Halving the two-cell step gives the even cell in between, which is opened
                    // together with the target.
                    int cx = cur.x + dxs[d2] / 2, cz = cur.y + dzs[d2] / 2;
                    int nx2 = cur.x + dxs[d2], nz2 = cur.y + dzs[d2];
                    map[cx, cz] = 1; region[cx, cz] = rid;
                    map[nx2, nz2] = 1; region[nx2, nz2] = rid;
                    frontier.Add(new Vector2Int(nx2, nz2));
                }
            }
        }
        mazeRegionCount = nextId;
    }
    
    /// <summary>
    /// Walls off the outer ring and clears its region, so the BFS, wall candidates and goal slots
    /// all work on a closed map.
    /// </summary>
    private void EnforceBorder()
    {
        for (int x = 0; x < mapWidth; x++) { map[x, 0] = 0; region[x, 0] = -1; map[x, mapDepth - 1] = 0; region[x, mapDepth - 1] = -1; }
        for (int z = 0; z < mapDepth; z++) { map[0, z] = 0; region[0, z] = -1; map[mapWidth - 1, z] = 0; region[mapWidth - 1, z] = -1; }
    }

    // ==========================================
    // 🌐 領域の結合（Kruskal 法の木の接続）
    // 異なる領域に挟まれた壁マスをランダムな順に開けて, すべての部屋と迷路を1つにつなぐ.
    // 部屋ごとの出入口数は maxDoorsPerRoom までに抑え, つなぎきれない分だけ上限を超えて開ける.
    private void ConnectRegions()
    {
        // One union-find slot per room and per maze region.
        int n = mazeRegionCount;
        int[] parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;
        // Find uses path halving: each visited node is pointed at its grandparent while walking to
        // the root.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        // 部屋マスの領域IDはそのまま部屋Index. どちらも部屋でなければ-1.
        int RoomOf(int a, int b) {
            // Returns the room index when either ID is a room; if both are rooms only a is
            // returned, so only that room's door count rises.
            if (a < 0 || a >= rooms.Count) { if (b < 0 || b >= rooms.Count) return -1; return b; }
            return a;
        }
        
        // 2つの異なる領域に挟まれた壁マスを候補として集める.
        var cWall = new List<Vector2Int>(); var cA = new List<int>(); var cB = new List<int>();
        int[] dxs = { 1, -1, 0, 0 }; int[] dzs = { 0, 0, 1, -1 };
        for (int z = 0; z < mapDepth; z++) {
            for (int x = 0; x < mapWidth; x++) {
                // Only wall cells qualify, and only the first two distinct regions among the +x,
                // -x, +z, -z neighbours are kept. Example: maze region 14 to the east and room 3
                // to the west give ra=14, rb=3, and RoomOf returns 3.
                if (map[x, z] != 0) continue;
                int ra = -1, rb = -1;
                for (int d = 0; d < 4; d++) {
                    int nx = x + dxs[d], nz = z + dzs[d];
                    if (nx < 0 || nx >= mapWidth || nz < 0 || nz >= mapDepth) continue;
                    int r = region[nx, nz];
                    if (r < 0) continue;
                    if (ra < 0) ra = r; else if (r != ra) { rb = r; break; }
                }
                if (rb >= 0) { cWall.Add(new Vector2Int(x, z)); cA.Add(ra); cB.Add(rb); }
            }
        }
        
        // フィッシャー・イエーツでシャッフルする.
        for (int i = cWall.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            var tWall = cWall[i]; cWall[i] = cWall[j]; cWall[j] = tWall;
            int tA = cA[i]; cA[i] = cA[j]; cA[j] = tA;
            int tB = cB[i]; cB[i] = cB[j]; cB[j] = tB;
        }

        // 1部屋あたり最大 maxDoorsPerRoom 個まで.
        int[] roomDoors = new int[rooms.Count];
        // At least one door per room even when maxDoorsPerRoom is 0 or negative.
        int cap = Mathf.Max(1, maxDoorsPerRoom);

        // 最小全域木 (まず出入口の上限を守って領域を接続する)
        for (int i = 0; i < cWall.Count; i++)
        {
            int rootA = Find(cA[i]), rootB = Find(cB[i]);
            if (rootA == rootB) continue;
            int r = RoomOf(cA[i], cB[i]);
            if (r >= 0 && roomDoors[r] >= cap) continue;
            Vector2Int p = cWall[i];
            map[p.x, p.y] = 1; region[p.x, p.y] = rootA; parent[rootA] = rootB;
            if (r >= 0) roomDoors[r]++;
        }
        // まだつながっていない領域は上限を無視して接続する.
        for (int i = 0; i < cWall.Count; i++)
        {
            int rootA = Find(cA[i]), rootB = Find(cB[i]);
            if (rootA != rootB)
            {
                int r = RoomOf(cA[i], cB[i]);
                Vector2Int p = cWall[i];
                map[p.x, p.y] = 1; region[p.x, p.y] = rootA; parent[rootA] = rootB;
                if (r >= 0) roomDoors[r]++;
            }
        }

        // おまけのループ (余分な抜け道)
        if (extraLoopChance > 0f)
        {
            for (int i = 0; i < cWall.Count; i++)
            {
                Vector2Int p = cWall[i];
                if (map[p.x, p.y] != 0) continue;
                    int r = RoomOf(cA[i], cB[i]);
                    if (r >= 0 && roomDoors[r] >= cap) continue;
                    if (UnityEngine.Random.value < extraLoopChance)
                    {
                        map[p.x, p.y] = 1; region[p.x, p.y] = Find(cA[i]);
                        if (r >= 0) roomDoors[r]++;
                    }
            }
        }
    }

    // 行き止まりの通路を刈る.
    // 部屋に接しておらず, 開いた隣接マスが1つ以下の通路マスを1段ずつ壁に戻す.
    private void RemoveDeadEnds()
    {
        // 刈り込む段数 (deadEndTrim × 40)
        int rounds = Mathf.RoundToInt(deadEndTrim * 40f);
        int[] dxs = { 1, -1, 0, 0 }; int[] dzs = { 0, 0, 1, -1 };
        for (int round = 0; round < rounds; round++)
        {
            bool any = false;
            for (int z = 0; z < mapDepth; z++) {
                for (int x = 0; x < mapWidth; x++) {
                    // 部屋領域以外の通路マスごとに判定する.
                    if (map[x, z] != 1) continue;
                    int r2 = region[x, z];
                    if (r2 >= 0 && r2 < rooms.Count) continue;   // 部屋マスは対象外
                    bool touchRoom = false; int open = 0;
                    for (int d = 0; d < 4; d++) {
                        int nx = x + dxs[d], nz = z + dzs[d];
                        if (nx < 0 || nx >= mapWidth || nz < 0 || nz >= mapDepth) continue;
                        int rr = region[nx, nz];
                        if (rr >= 0 && rr < rooms.Count) touchRoom = true;
                        // Any non-wall neighbour counts as open, including pool, stairs and goal
                        // cells.
                        if (map[nx, nz] != 0) open++;
                    }
                    // 部屋に接しておらず, 開いた隣接が1つ以下 (= 行き止まり) なら壁に戻す
                    if (!touchRoom && open <= 1) {
                        map[x, z] = 0; region[x, z] = -1; any = true;
                    }
                }
            }
            // Stops early once a full scan removes nothing.
            if (!any) break;
        }
    }

    // start から各マスへの距離 (BFS. 到達できないマスは -1)
    private int[,] ComputeDistances(int sx, int sz)
    {
        int[,] dist = new int[mapWidth, mapDepth];
        for (int x = 0; x < mapWidth; x++)
            for (int z = 0; z < mapDepth; z++)
                dist[x, z] = -1;
        var queue = new Queue<Vector2Int>();
        // The start gets distance 0 without checking its own cell code.
        dist[sx, sz] = 0;
        queue.Enqueue(new Vector2Int(sx, sz));
        int[] dxs = { 1, -1, 0, 0 };
        int[] dzs = { 0, 0, 1, -1 };
        while (queue.Count > 0)
        {
            Vector2Int cur = queue.Dequeue();
            for (int d = 0; d < 4; d++)
            {
                int nx = cur.x + dxs[d], nz = cur.y + dzs[d];
                if (nx < 0 || nx >= mapWidth || nz < 0 || nz >= mapDepth) continue;
                if (map[nx, nz] == 0) continue;
                if (dist[nx, nz] != -1) continue;
                dist[nx, nz] = dist[cur.x, cur.y] + 1;
                queue.Enqueue(new Vector2Int(nx, nz));
            }
        }
        return dist;
    }

    // ==========================================
    // 🎯 全部屋がスタートから到達できるかを確かめ, ゴールを置く.
    // 置けなければ false を返して再生成させる.
    private bool FinalizeGoalAndValidate()
    {
        if (rooms.Count < 2) return false;

        Room start = rooms[0];
        int sx = start.CenterX, sz = start.CenterZ;
        
        // One distance grid serves all candidates; it stays valid because TryCarveSealedGoal
        // restores the map whenever it fails.
        int[,] dist = ComputeDistances(sx, sz);
        
        // スタートから到達できない部屋があれば失敗
        for (int i = 0; i < rooms.Count; i++)
            if (dist[rooms[i].CenterX, rooms[i].CenterZ] < 0) return false;

        // まずはスタートの対角にある2部屋目にゴールを置く.
        if (TryPlaceGoal(rooms[1], sx, sz)) return true;
        
        // 置けなければ, 残りの部屋をスタートから遠い順に試す.
        var remaining = new List<int>();
        for (int i = 2; i < rooms.Count; i++) remaining.Add(i);

        // Sorted by path distance, farthest first.
        remaining.Sort((a, b) => dist[rooms[b].CenterX, rooms[b].CenterZ]
                                 .CompareTo(dist[rooms[a].CenterX, rooms[a].CenterZ]));
        
        foreach (int idx in remaining)
        {
            Room cand = rooms[idx];
            // くねくね度が minWindiness に満たない部屋は候補から外す
            int mh = Mathf.Abs(cand.CenterX - sx) + Mathf.Abs(cand.CenterZ - sz);
            int d = dist[cand.CenterX, cand.CenterZ];
            if (mh <= 0 || (float)d / mh >= minWindiness) if (TryPlaceGoal(cand, sx, sz)) return true;
        }
        return false;
    }

    // 部屋 r の外壁のどこかにゴールを置く. スタートから見て奥の壁から順に試す.
    private bool TryPlaceGoal(Room r, int sx, int sz)
    {
        // The room's centre is the reference point for both the direction order and the scan order
        // along each wall.
        int goalX = r.CenterX, goalZ = r.CenterZ;
        
        // 4方向
        var dirs = new List<Vector2Int> {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1)
        };

        int vx = goalX - sx, vz = goalZ - sz;
        
        // スタート→ゴール方向に近い順に並べる
        dirs.Sort((A, B) => (B.x * vx + B.y * vz).CompareTo(A.x * vx + A.y * vz));

        foreach (var pDir in dirs)
        {
            if (pDir.x != 0)  // 東西の壁にゴールを置く
            {
                // wallX is the first cell outside the room on that side and becomes the goal cell;
                // gateX, one further out, must also lie inside the border.
                int wallX = pDir.x > 0 ? r.x + r.w : r.x - 1;
                int gateX = wallX + pDir.x;
                if (wallX < 1 || wallX > mapWidth - 2 || gateX < 1 || gateX > mapWidth - 2) continue;

                // Positions along the edge are tried nearest the centre first, corners excluded.
                foreach (int s in EdgeScanOrder(r.z, r.d, goalZ))
                {
                    if (s < 1 || s >= mapDepth - 1) continue;
                    if (TryCarveSealedGoal(wallX, s, pDir)) return true;
                }
            }
            else   // 南北の壁にゴールを置く
            {
                int wallZ = pDir.y > 0 ? r.z + r.d : r.z - 1;
                int gateZ = wallZ + pDir.y;
                if (wallZ < 1 || wallZ > mapDepth - 2 || gateZ < 1 || gateZ > mapDepth - 2) continue;

                foreach (int s in EdgeScanOrder(r.x, r.w, goalX))
                {
                    if (s < 1 || s >= mapWidth - 1) continue;
                    if (TryCarveSealedGoal(s, wallZ, pDir)) return true;
                }
            }
        }
        return false;
    }

    // (gx, gz) をゴールマスにして, その両脇と外側 2 マス分を壁で塞ぐ.
    // 塞いだ結果スタートからゴールや他の部屋に届かなくなるなら元に戻して false を返す.
    private bool TryCarveSealedGoal(int gx, int gz, Vector2Int d)  
    {
        Vector2Int gate = new Vector2Int(gx, gz);
        // Unit step along the wall, used to reach the cells beside the goal.
        Vector2Int perp = d.x != 0 ? new Vector2Int(0, 1) : new Vector2Int(1, 0);
        
        var slots = new List<Vector2Int>();
        // Collects 8 cells: the two beside the goal, then three-wide rows one and two cells
        // further out. Example d=(1,0), goal (46,42): (46,41), (46,43), (47,41..43), (48,41..43).
        // Once these are walls, the goal is reachable only from the room side.
        for (int t = 0; t <= 2; t++) {   // ゴールから外側へ 0〜2 マス
            for (int side = -1; side <= 1; side++) {
                if (t == 0 && side == 0) continue;
                slots.Add(new Vector2Int(gate.x + t * d.x + side * perp.x, gate.y + t * d.y + side * perp.y));
            }
        }
        // 塞ぐマスがマップ外周にかかるなら置けない
        foreach (var s in slots)
            if (s.x < 1 || s.x > mapWidth - 2 || s.y < 1 || s.y > mapDepth - 2) return false;

        // 元の状態を保存
        int oldMap = map[gate.x, gate.y], oldReg = region[gate.x, gate.y];
        int[] oldSlotMap = new int[slots.Count], oldSlotReg = new int[slots.Count];
        for (int i = 0; i < slots.Count; i++) {
            oldSlotMap[i] = map[slots[i].x, slots[i].y];
            oldSlotReg[i] = region[slots[i].x, slots[i].y];
        }
        
        // ゴールマスを置き, 周りを壁で塞ぐ
        map[gate.x, gate.y] = 4;
        region[gate.x, gate.y] = -1;
        for (int i = 0; i < slots.Count; i++) {
            map[slots[i].x, slots[i].y] = 0;
            region[slots[i].x, slots[i].y] = -1;
        }
        
        // ゴールと全部屋にスタートから届くか確かめる
        int[,] distAfter = ComputeDistances(rooms[0].CenterX, rooms[0].CenterZ);
        bool ok = distAfter[gate.x, gate.y] >= 0;
        if (ok) for (int i = 0; i < rooms.Count; i++)
            if (distAfter[rooms[i].CenterX, rooms[i].CenterZ] < 0) { ok = false; break; }

        if (ok)
        {
            goalDir = d;
            return true;
        }

        // 元に戻す
        map[gate.x, gate.y] = oldMap;
        region[gate.x, gate.y] = oldReg;
        for (int i = 0; i < slots.Count; i++) {
            map[slots[i].x, slots[i].y] = oldSlotMap[i];
            region[slots[i].x, slots[i].y] = oldSlotReg[i];
        }
        return false;
    }

    // 辺に沿った位置を center に近い順に並べる (外周の角は除く)
    private List<int> EdgeScanOrder(int start, int size, int center)
    {
        var order = new List<int>();
        int lo = start + 1, hi = start + size - 2;   // 角を除いた範囲
        if (center >= lo && center <= hi) order.Add(center);
        for (int i = 1; i <= size; i++)
        {
            int p = center + i, m = center - i;
            if (p >= lo && p <= hi) order.Add(p);
            if (m >= lo && m <= hi) order.Add(m);
        }
        return order;
    }

    // ==========================================
    // 【部品配置】
    // ==========================================
    private void InstantiateDungeonStructures()
    {
        // Single root for all structure objects, found by this name in ClearDungeon.
        GameObject mazeParent = new GameObject("Procedural_Maze");

        for (int x = 0; x < mapWidth; x++)
        {
            for (int z = 0; z < mapDepth; z++)
            {
                Vector3 pos = new Vector3(x * GRID, 0, z * GRID);
                GameObject obj = null;

                switch (map[x, z])
                {
                    case 0: // 壁
                        // Walls are raised 1.5 units; each wall cell also rolls lamps on its faces
                        // toward floor cells.
                        obj = Instantiate(wallPrefab, new Vector3(pos.x, 1.5f, pos.z), Quaternion.identity);
                        TrySpawnLamps(x, z, mazeParent.transform);
                        break;
                    case 1: // 床
                        obj = Instantiate(floorPrefab, new Vector3(pos.x, -0.75f, pos.z), Quaternion.identity);
                        break;
                    case 2: // プール
                        // Pools sit at y 0 and may get a point light and ceiling lamp.
                        obj = Instantiate(poolPrefab, pos, Quaternion.identity);
                        AddPoolLights(x, z, mazeParent.transform);
                        break;
                    case 3: // 階段
                        // Stairs turn toward the room's floor ring.
                        Quaternion rot = CalculateStairRotation(x, z);
                        obj = Instantiate(stairsPrefab, pos, rot);
                        break;
                    case 4: // ゴール
                        obj = Instantiate(floorPrefab, new Vector3(pos.x, -0.75f, pos.z), Quaternion.identity);

                       // The outward direction of the goal, from its room toward the sealed cells.
                       Vector3 fwd = new Vector3(goalDir.x, 0, goalDir.y);

                       // 判定エリアを forward 方向に半マス (1.5m) ずらし、発光壁の手前に置く
                       GameObject triggerArea = new GameObject("GoalTriggerArea");
                       // Half a cell outward lands on the edge between the goal cell and the
                       // sealed cell beyond, so the 3-unit box covers the outer half of the goal
                       // cell and the inner half of that wall cell.
                       triggerArea.transform.position = pos + new Vector3(fwd.x * GRID * 0.5f, 0.5f, fwd.z * GRID * 0.5f);
                       triggerArea.transform.SetParent(mazeParent.transform);

                       BoxCollider triggerBox = triggerArea.AddComponent<BoxCollider>();
                       // 1マス分 (3m × 2m × 3m) の判定箱
                       triggerBox.size = new Vector3(GRID, 2f, GRID); 
                       triggerBox.isTrigger = true;
                       triggerArea.AddComponent<GoalTrigger>();

                       // 発光壁はゴールマスの1マス先に設置する
                       Vector3 wallPos = pos + new Vector3(fwd.x * GRID, 1.5f, fwd.z * GRID);
                       GameObject wall = Instantiate(wallPrefab, wallPos, Quaternion.identity);
                       wall.transform.SetParent(mazeParent.transform);

                       Renderer wallRend = wall.GetComponentInChildren<Renderer>();
                       if (wallRend != null) {
                           // If the HDRP Unlit shader is not found, the wall keeps its prefab
                           // material; otherwise a new material is made on every build.
                           Shader unlit = Shader.Find("HDRP/Unlit");
                           if (unlit != null) {
                               Material glowMat = new Material(unlit);
                               Color goldenGlow = new Color(1.0f, 0.9f, 0.5f) * goalWallGlowMultiplier;
                               glowMat.SetColor("_UnlitColor", goldenGlow);
                               glowMat.SetColor("_BaseColor", goldenGlow);
                               wallRend.sharedMaterial = glowMat;
                           }
                       }

                       GameObject lightObj = new GameObject("GoalLight");
                       // Sits at the same outward half-cell offset as the trigger, at wall
                       // mid-height.
                       lightObj.transform.position = pos + new Vector3(fwd.x * GRID * 0.5f, 1.5f, fwd.z * GRID * 0.5f);
                       lightObj.transform.SetParent(mazeParent.transform);

                       Light spotLight = lightObj.AddComponent<Light>();
                       lightObj.AddComponent<HDAdditionalLightData>();
                       spotLight.type = LightType.Spot;
                       spotLight.spotAngle = goalLightAngle;
                       spotLight.intensity = goalLightIntensity;
                       spotLight.range = goalLightRange;
                       spotLight.color = new Color(1.0f, 0.9f, 0.5f);

                       // Each yaw points the light opposite to goalDir, back into the room.
                       // Example: goalDir (1,0) gives -90°, which turns the light's +z forward to
                       // -x.
                       float lightYRot = 0f;
                       if (goalDir.x == 1) lightYRot = -90f;
                       else if (goalDir.x == -1) lightYRot = 90f;
                       else if (goalDir.y == 1) lightYRot = 180f;
                       else if (goalDir.y == -1) lightYRot = 0f;

                       spotLight.transform.rotation = Quaternion.Euler(0, lightYRot, 0);
                       break;
                }

                if (obj != null) obj.transform.SetParent(mazeParent.transform);
            }
        }
    }

    private void CreateGlobalWater() {
        if (masterWaterPrefab == null) return;
        GameObject water = Instantiate(masterWaterPrefab);
        water.name = "Global_Master_Water";
        // The water is centred on the span of cell centres. Example: mapWidth 50 puts centres at
        // 0..147, whose middle is (150 - 3) / 2 = 73.5.
        float fW = mapWidth * GRID;
        float fD = mapDepth * GRID;
        water.transform.position = new Vector3((fW - GRID) / 2f, -0.2f, (fD - GRID) / 2f);
        water.transform.localScale = new Vector3(fW, 1f, fD);
        // Publishes the water height to shaders globally.
        Shader.SetGlobalFloat("_WaterSurfaceY", water.transform.position.y);
        ConfigureWaterVolume(water);
    }

    private void TrySpawnLamps(int x, int z, Transform parent) {
        // Only plain floor neighbours count. The offset puts the lamp half a cell toward that
        // neighbour, on the wall face, and the yaw turns the lamp's +z toward it; for example
        // index 3 (+x) uses 90°.
        int[] checkDx = { 0, 0, -1, 1 }; int[] checkDz = { 1, -1, 0, 0 };
        float[] rots = { 0f, 180f, 270f, 90f };
        for (int i = 0; i < 4; i++) {
            int tx = x + checkDx[i]; int tz = z + checkDz[i];
            if (tx < 0 || tx >= mapWidth || tz < 0 || tz >= mapDepth || map[tx, tz] != 1) continue;
            if (UnityEngine.Random.value >= lampProbability) continue;
            
            Vector3 offset = new Vector3(x * GRID, 2f, z * GRID);
            offset.x += checkDx[i] * 1.5f; offset.z += checkDz[i] * 1.5f;
            GameObject lamp = Instantiate(lampPrefab, offset, Quaternion.Euler(0f, rots[i], 0f));
            lamp.transform.SetParent(parent);
        }
    }

    /// <summary>
    /// Points the stairs' +z at the first floor neighbour in the order +x, -x, +z, -z; with none
    /// found it keeps the identity rotation.
    /// </summary>
    private Quaternion CalculateStairRotation(int x, int z) {
        if (x + 1 < mapWidth && map[x + 1, z] == 1) return Quaternion.Euler(0, 90, 0);
        if (x - 1 >= 0 && map[x - 1, z] == 1) return Quaternion.Euler(0, 270, 0);
        if (z + 1 < mapDepth && map[x, z + 1] == 1) return Quaternion.Euler(0, 0, 0);
        if (z - 1 >= 0 && map[x, z - 1] == 1) return Quaternion.Euler(0, 180, 0);
        return Quaternion.identity;
    }

    private void CreateCeiling() {
        // Created without a parent, so ClearDungeon removes it by its own name.
        ceilingObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ceilingObj.name = "Global_Ceiling_Plate";
        float fW = mapWidth * GRID;
        float fD = mapDepth * GRID;
        ceilingObj.transform.localScale = new Vector3(fW, 0.1f, fD);
        ceilingObj.transform.position = new Vector3((fW - GRID) / 2f, 3f, (fD - GRID) / 2f);
        Renderer floorRend = floorPrefab.GetComponentInChildren<Renderer>();
        Renderer ceilingRend = ceilingObj.GetComponent<Renderer>();
        // Reuses the floor prefab's first renderer material on the ceiling.
        if (floorRend != null && ceilingRend != null) ceilingRend.sharedMaterial = floorRend.sharedMaterial;
    }

    private void FitPlanarReflection() {
        if (planarProbe == null) return;
        float fW = mapWidth * GRID;
        float fD = mapDepth * GRID;
        planarProbe.transform.position = new Vector3((fW - GRID) / 2f, -0.2f, (fD - GRID) / 2f);
        // Looks up the probe on its own GameObject.
        PlanarReflectionProbe probe = planarProbe.GetComponent<PlanarReflectionProbe>();
        if (probe != null) {
            // The box reaches 5 units past each map edge around the same centre as the water.
            probe.influenceVolume.boxSize = new Vector3(fW + 10f, 2f, fD + 10f);
        }
    }

    // マップ全体を真上から見下ろす正射影カメラ
    private void SetupMapCamera() {
        GameObject camObj = new GameObject("Map_Overview_Camera");
        // The new camera starts enabled; ApplyCameraAndCeilingMode switches it off outside map
        // mode.
        mapCamera = camObj.AddComponent<Camera>();
        mapCamera.orthographic = true;
        float mapW = mapWidth * GRID;
        float mapD = mapDepth * GRID;
        camObj.transform.position = new Vector3((mapW - GRID) / 2f, 100f, (mapD - GRID) / 2f);
        // A 90° pitch looks straight down, so screen up is world +z.
        camObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        camObj.AddComponent<HDAdditionalCameraData>();
    }

    // マップ表示中はプレイヤー操作と天井を止め, マップカメラとアイコンを出す
    private void ApplyCameraAndCeilingMode() {
        if (mapCamera == null) return;
        if (playerObj != null) {
            PlayerController pc = playerObj.GetComponent<PlayerController>();
            // Disabling the controller is what lets Update tell when the player may open the map.
            if (pc != null) pc.enabled = !isMapMode;
        }
        if (mapIconObj != null) mapIconObj.SetActive(isMapMode);
        if (startIconObj != null) startIconObj.SetActive(isMapMode);
        if (isMapMode) {
            if (ceilingObj != null) ceilingObj.SetActive(false);
            // Size is recomputed each time the map opens, so a screen resize between openings is
            // picked up.
            AdjustMapCameraSize();
            mapCamera.enabled = true;
        } else {
            if (ceilingObj != null) ceilingObj.SetActive(true);
            mapCamera.enabled = false;
        }
    }

    private void ConfigureWaterVolume(GameObject waterInstance) {
        BoxCollider col = waterInstance.GetComponent<BoxCollider>();
        if (col != null) {
            // The transform already carries the map size, so the box spans one unit of it.
            col.size = new Vector3(1f, 1.5f, 1f);
            // With a height of 1.5, a centre of -0.75 puts the box top at local 0; at scale 1 on y
            // the box spans world y -1.7 to -0.2, ending at the water surface.
            col.center = new Vector3(0f, -0.75f, 0f);
            col.isTrigger = true;
        }
    }

    private void SetupStartAndGoal() {
        // Places only the player; the goal was already carved during generation.
        if (rooms.Count < 2) return;
        Room startRoom = rooms[0];
        if (playerObj != null) {
            CharacterController cc = playerObj.GetComponent<CharacterController>();
            // Paused so the controller does not override the teleport.
            if (cc != null) cc.enabled = false;
            
            // Uses the start room's corner cell on its floor ring, not the centre.
            Vector3 startPosition = new Vector3(startRoom.x * GRID, 0.5f, startRoom.z * GRID);
            
            // 床の高さに合わせて置く
            Physics.SyncTransforms();
            RaycastHit hit;
            if (Physics.Raycast(startPosition + Vector3.up * 2f, Vector3.down, out hit, 5f)) {
                startPosition.y = hit.point.y + 0.1f;
            } else {
                startPosition.y = 0.5f;
            }
            
            playerObj.transform.position = startPosition;
            // A 45° yaw faces +x and +z, into the map from the start room's lower-left corner.
            playerObj.transform.rotation = Quaternion.Euler(0f, 45f, 0f);

            if (cc != null) cc.enabled = true;
        }
    }

    // プレイヤーの頭上に向きを示す赤い三角形のアイコンを付ける
    private void CreateMapIcon() {
        if (playerObj == null) return;
        mapIconObj = new GameObject("Player_Map_Icon");
        // As a child 5 units above the player, it turns with the player's heading.
        mapIconObj.transform.SetParent(playerObj.transform);
        mapIconObj.transform.localPosition = new Vector3(0f, 5f, 0f);
        mapIconObj.transform.localRotation = Quaternion.identity;

        MeshFilter meshFilter = mapIconObj.AddComponent<MeshFilter>();
        MeshRenderer meshRenderer = mapIconObj.AddComponent<MeshRenderer>();

        // 先端が前方 (Z プラス) を向く三角形
        Mesh mesh = new Mesh();
        mesh.vertices = new Vector3[] {
            new Vector3(0f, 0f, 3f),
            new Vector3(-1.8f, 0f, -1.5f),
            new Vector3(1.8f, 0f, -1.5f)
        };
        
        // This winding is clockwise when seen from above, which Unity treats as the front face, so
        // the downward map camera sees it.
        mesh.triangles = new int[] { 0, 2, 1 };
        mesh.RecalculateNormals();
        meshFilter.mesh = mesh;

        Shader hdrpUnlit = Shader.Find("HDRP/Unlit");
        if (hdrpUnlit != null) {
            Material mat = new Material(hdrpUnlit);
            mat.SetColor("_UnlitColor", Color.red);
            mat.SetColor("_BaseColor", Color.red);
            meshRenderer.sharedMaterial = mat;
        }
    }
    
    // スタート部屋を示す金色の星形アイコン
    private void CreateStartMapIcon() {
        // Placed over the start room's corner cell in world space, on the same x and z as the
        // player's starting position.
        if (rooms == null || rooms.Count == 0) return;
        Room startRoom = rooms[0];
        float wx = startRoom.x * GRID;
        float wz = startRoom.z * GRID;

        startIconObj = new GameObject("Start_Map_Icon");
        startIconObj.transform.position = new Vector3(wx, 4f, wz);
        startIconObj.transform.rotation = Quaternion.identity;

        MeshFilter meshFilter = startIconObj.AddComponent<MeshFilter>();
        MeshRenderer meshRenderer = startIconObj.AddComponent<MeshRenderer>();

        Mesh mesh = new Mesh();
        int vertexCount = 11;
        Vector3[] vertices = new Vector3[vertexCount];
        vertices[0] = Vector3.zero;
        float outerRadius = 2.7f;
        float innerRadius = 1.08f;
        // Rim vertex i lies at 36°·i measured from +z, alternating outer and inner radius to form
        // five points.
        for (int i = 0; i < 10; i++) {
            float angle = i * 36f * Mathf.Deg2Rad;
            float r = (i % 2 == 0) ? outerRadius : innerRadius;
            vertices[i + 1] = new Vector3(Mathf.Sin(angle) * r, 0f, Mathf.Cos(angle) * r);
        }
        
        int[] triangles = new int[30];
        // A fan from the centre; the rim runs clockwise seen from above, so the faces point up at
        // the map camera.
        for (int i = 0; i < 10; i++) {
            int current = i + 1;
            int nextIdx = ((i + 1) % 10) + 1;
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = current;
            triangles[i * 3 + 2] = nextIdx;
        }
        
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateNormals();
        meshFilter.mesh = mesh;

        Shader hdrpUnlit = Shader.Find("HDRP/Unlit");
        if (hdrpUnlit != null) {
            Material mat = new Material(hdrpUnlit);
            Color goldColor = new Color(1f, 0.8f, 0f);
            mat.SetColor("_UnlitColor", goldColor);
            mat.SetColor("_BaseColor", goldColor);
            meshRenderer.sharedMaterial = mat;
        }
    }

    // ==========================================
    // 【キャラ配置】スタート部屋以外の部屋に敵を配置する
    private void SpawnCharactersInRooms()
    {
        if (currentStageEnemies == null || currentStageEnemies.Count == 0) return;
        if (rooms == null || rooms.Count == 0) return;

        // スタート部屋には置かない
        Room startRoom = rooms[0];
        // Rooms never overlap, so matching position drops only room 0.
        List<Room> spawnableRooms = rooms
            .Where(r => r.x != startRoom.x || r.z != startRoom.z)
            .ToList();
        
        if (spawnableRooms.Count == 0) return;

        int spawnableRoomCount = spawnableRooms.Count;
        int totalCharactersToSpawn = currentTotalCharacters;
        // 各部屋に最低1体は置けるよう、総数を部屋数以上にする
        if (totalCharactersToSpawn < spawnableRoomCount) totalCharactersToSpawn = spawnableRoomCount;

        int[] spawnCounts = new int[spawnableRoomCount];
        // まず全部屋に1体ずつ
        for (int i = 0; i < spawnableRoomCount; i++) spawnCounts[i] = 1;

        // 残りはランダムな部屋に振り分ける
        int rem = totalCharactersToSpawn - spawnableRoomCount;
        // Extra enemies land in uniformly random rooms, so one room can collect several.
        for (int i = 0; i < rem; i++)
        {
            int rIdx = UnityEngine.Random.Range(0, spawnableRoomCount);
            spawnCounts[rIdx]++;
        }

        GameObject charactersParent = new GameObject("Dungeon_Characters");

        for (int i = 0; i < spawnableRoomCount; i++)
        {
            Room room = spawnableRooms[i];
            int charactersInThisRoom = spawnCounts[i];

            for (int k = 0; k < charactersInThisRoom; k++)
            {
                // ステージの敵リストから出現重みに従って1体選ぶ

                GameObject prefabToSpawn = null;
                // The weight sum is recomputed for every spawn.
                int totalWeight = 0;
                foreach (var enemyData in currentStageEnemies) {
                    totalWeight += enemyData.spawnWeight;
                }

                if (totalWeight > 0) {
                    // The upper bound is exclusive. Example: weights 3 and 1 give a total of 4;
                    // draws 0..2 choose the first enemy and 3 the second.
                    int randomWeight = UnityEngine.Random.Range(0, totalWeight);
                    int weightCounter = 0;
                    foreach (var enemyData in currentStageEnemies) {
                        weightCounter += enemyData.spawnWeight;
                        if (randomWeight < weightCounter) {
                            prefabToSpawn = enemyData.prefab;
                            break;
                        }
                    }
                }
                
                // With zero total weight or a null prefab the spawn is skipped, so a room can end
                // up with fewer enemies.
                if (prefabToSpawn == null) continue;

                // Any cell of the room qualifies, including its floor ring and stairs.
                int randomX = UnityEngine.Random.Range(room.x, room.x + room.w);
                int randomZ = UnityEngine.Random.Range(room.z, room.z + room.d);

                Vector3 spawnPos = new Vector3(randomX * GRID, 0.5f, randomZ * GRID);
                Quaternion randomRot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

                Instantiate(prefabToSpawn, spawnPos, randomRot).transform.SetParent(charactersParent.transform);
            }
        }
    }

    // 一定確率でプールの上に点光源と天井ライトを置く
    private void AddPoolLights(int px, int pz, Transform parent) {
        // Fixed chance per pool cell, independent of lampProbability.
        float lampProb = 0.20f;
        if (UnityEngine.Random.value < lampProb) {
            // Just below the ceiling plate at y 3.
            Vector3 lampPos = new Vector3(px * GRID, 2.99f, pz * GRID);
            GameObject lampLightObj = new GameObject("PoolLight");
            lampLightObj.transform.position = lampPos;
            lampLightObj.transform.SetParent(parent);
            Light l = lampLightObj.AddComponent<Light>();
            lampLightObj.AddComponent<HDAdditionalLightData>();
            
            l.type = LightType.Point; l.intensity = 5000f; l.range = 10f; l.color = Color.white;
            SpawnCeilingLight(lampPos, parent);
        }
    }

    private void SpawnCeilingLight(Vector3 lampPos, Transform parent)
    {
        // グリッドにスナップした天井位置
        float roundedX = Mathf.Round(lampPos.x / GRID) * GRID;
        float roundedZ = Mathf.Round(lampPos.z / GRID) * GRID;
        Vector3 gridSnapPos = new Vector3(roundedX, 2.95f, roundedZ);

       // ClearDungeon also searches for this exact name.
       GameObject tinyCeilingLamp = new GameObject("Ceiling_Light_Source");
       tinyCeilingLamp.transform.position = gridSnapPos;
       tinyCeilingLamp.transform.SetParent(parent);
       
       // 平たい円盤状にする
       tinyCeilingLamp.transform.localScale = new Vector3(0.5f, 0.1f, 0.5f);
       
       MeshFilter mf = tinyCeilingLamp.AddComponent<MeshFilter>();
       mf.mesh = GetSphereMesh();

       MeshRenderer mr = tinyCeilingLamp.AddComponent<MeshRenderer>();
       Shader hdrpUnlit = Shader.Find("HDRP/Unlit");
       if (hdrpUnlit != null) {
            Material mat = new Material(hdrpUnlit);
            // Only _UnlitColor is set here; multiplying by 5 gives an HDR white.
            mat.SetColor("_UnlitColor", Color.white * 5f); // 白く発光

            mr.sharedMaterial = mat;
        }
    }
    
    private Mesh cachedSphereMesh;
    /// <summary>
    /// Built from a temporary sphere primitive whose shared mesh is kept while the primitive itself
    /// is destroyed, so later lamps share one mesh.
    /// </summary>
    private Mesh GetSphereMesh() {
        if (cachedSphereMesh == null) {
            GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            cachedSphereMesh = temp.GetComponent<MeshFilter>().sharedMesh;
            Destroy(temp);
        }
        return cachedSphereMesh;
    }
    
    /// <summary>
    /// orthographicSize is half the visible height. If the screen is narrower than the map, height
    /// is derived from the map width. Example: 50x50 cells plus margin gives 162 by 162; at 16:9
    /// the size is 81, and on a 0.5-aspect portrait screen it is 162, showing 324 tall by 162 wide.
    /// </summary>
    private void AdjustMapCameraSize() {
        if (mapCamera == null) return;
        float margin = 12f;
        float totalWWithMargin = mapWidth * GRID + margin;
        float totalDWithMargin = mapDepth * GRID + margin;
        float screenAspect = (float)Screen.width / Screen.height;
        float mapAspect = totalWWithMargin / totalDWithMargin;

       // 画面の縦横比に合わせて mapCamera.orthographicSize を決定する.
        if (screenAspect < mapAspect) {
             // 画面がマップより縦長なので横幅に合わせる
              mapCamera.orthographicSize = totalWWithMargin / (2f * screenAspect);
          } else {
              mapCamera.orthographicSize = totalDWithMargin / 2f;
          }
      }
  }
