// The host's part: loads the plug-in through the chainloader as BepInEx does, makes the game world (a local player,
// the console, the inventory screen) and carries out a person's typed commands. Everything else is the plug-in's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VanillaInventoryPlus;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Holds one game world for a run of commands. The constructor clears what an earlier session
    /// left, loads the plug-ins and makes the player, console and inventory screen. Run parses each
    /// line and hands it to Do, whose verbs build objects, feed pointer and key input and print
    /// state. Output goes both to standard output and to the string Run returns.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Numbers typed in commands and printed back always use the invariant culture, so "1.5"
        /// parses as one and a half whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// One SharedData per item name, so every item made under that name points at the same
        /// object: a later "give Wood 1 weight=3" also changes the weight of Wood already placed.
        /// </summary>
        private readonly Dictionary<string, ItemDrop.ItemData.SharedData> _kinds = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Chests by the ID typed in the chest command; a repeated ID replaces the entry while the
        /// older chest object stays in the scene.
        /// </summary>
        private readonly Dictionary<string, Container> _chests = new Dictionary<string, Container>();
        /// <summary>
        /// Collects what one Run call printed; Run clears it first, so each call returns only its
        /// own lines.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// The object that last received pointer-enter, kept so Unhover can send it the matching
        /// pointer-exit; null when nothing is hovered.
        /// </summary>
        private GameObject _hovered;
        /// <summary>
        /// Count of module panels made so far; each new panel goes 70 units below the last, the
        /// first at y 0, the second at -70.
        /// </summary>
        private int _modules;

        public BaseUnityPlugin Plugin { get; }
        public Player Player { get; }
        public Terminal Console { get; }
        public InventoryGui Gui => InventoryGui.instance;

        /// <summary>Starts the host: loads the plug-in (and the named stand-in plug-ins from the plugins folder).</summary>
        public HostSession(string configPath, IEnumerable<string> with = null)
        {
            // Clearing engine, chainloader and log lines first keeps objects, plug-ins and
            // messages of an earlier session in the same process out of this one.
            Engine.Reset();
            Chainloader.Reset();
            BepInEx.Logging.Logger.Lines.Clear();
            // Set before the plug-ins load, so their config files are bound under this folder.
            Paths.ConfigPath = configPath;
            Localization.instance.SetLanguage("English");
            var assemblies = new List<Assembly>();
            // A null list loads no extra plug-ins; each name is read as NAME.dll from the plugins
            // folder beside the running program.
            foreach (string name in with ?? Enumerable.Empty<string>())
                assemblies.Add(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins", name + ".dll")));
            // Its instance is the last loaded one whose type comes from this assembly; Last throws
            // InvalidOperationException when none was loaded, which ends the constructor.
            Assembly plugin = Assembly.Load(new AssemblyName("VanillaInventoryPlus"));
            assemblies.Add(plugin);
            Plugin = Chainloader.LoadPlugins(assemblies.ToArray()).Last(p => p.GetType().Assembly == plugin);
            Player = new GameObject("Player").AddComponent<Player>();
            Console = new GameObject("Console").AddComponent<Terminal>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            Engine.Step();
        }

        public void Dispose() => Engine.Reset();

        /// <summary>Runs a whole script, a command a line; returns what it printed.</summary>
        public string RunAll(string script)
        {
            var text = new StringBuilder();
            // Each line's output is appended in order; a line whose error Run catches prints
            // "error: ..." and the lines after it still run.
            foreach (string line in script.Split('\n')) text.Append(Run(line));
            return text.ToString();
        }

        /// <summary>Runs one command and returns what it printed.</summary>
        public string Run(string line)
        {
            _out.Clear();
            // Everything after the first '#' is a remark: "give Wood 5  # start" gives the words
            // give, Wood, 5, with empty entries from repeated spaces dropped.
            int hash = line.IndexOf('#');
            string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            // Do also gets the whole trimmed line, remark included, which the console verb passes
            // on as typed; only the listed exception kinds become an "error:" line, any other
            // escapes to the caller.
            try { Do(words[0], words.Skip(1).ToArray(), line.Trim()); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
            { Say("error: " + e.Message); }
            return _out.ToString();
        }

        /// <summary>
        /// Writing to standard output as well lets an interactive run see each line at once, while
        /// _out gives Run's caller the same text.
        /// </summary>
        private void Say(string text) { System.Console.WriteLine(text); _out.AppendLine(text); }

        /// <summary>
        /// The array a holds the words after the verb; a missing required word indexes past its
        /// end, and the IndexOutOfRangeException becomes an "error:" line in Run.
        /// </summary>
        private void Do(string verb, string[] a, string line)
        {
            switch (verb)
            {
                // The message is printed before Place, so a full inventory shows the "gave" line
                // followed by "error: no room for ...".
                case "give": { var item = MakeItem(a); Say($"gave {item.m_stack} {item.m_shared.m_name}"); Place(Player.GetInventory(), item, a); break; }
                // Equips the first item of that name in the player's inventory; no item of that
                // name makes First throw InvalidOperationException.
                case "equip": { var item = Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == a[0]); Player.EquipItem(item); Say("equipped " + a[0]); break; }
                case "chest": MakeChest(a); break;
                // put CHEST NAME COUNT [options]: the item is built from the words after the chest
                // ID, but Place gets all words so at= still counts; an unknown ID throws
                // KeyNotFoundException.
                case "put": { var item = MakeItem(a.Skip(1).ToArray()); Say($"put {item.m_stack} {item.m_shared.m_name} into chest {a[0]}"); Place(_chests[a[0]].GetInventory(), item, a); break; }
                case "ward":
                {
                    var ward = new GameObject("Ward").AddComponent<PrivateArea>();
                    ward.transform.position = new Vector3(F(a[0]), F(a[1]), F(a[2]));
                    ward.m_radius = F(a[3]);
                    Say("ward at " + ward.transform.position);
                    break;
                }
                case "filter": Filter(a); break;
                case "module": Module(a[0], a.Contains("storage")); break;
                // drag-item none clears the held item; any other name takes the first matching
                // item of the player's inventory.
                case "drag-item": Gui.m_dragItem = a[0] == "none" ? null : Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == a[0]); Say("holding " + a[0]); break;
                case "open": Gui.Show(a.Length > 0 ? _chests[a[0]] : null); Frames(3); Say(a.Length > 0 ? "opened chest " + a[0] : "opened inventory"); break;
                case "close": Gui.Hide(); Frames(2); Say("closed"); break;
                case "click": Click(Pointable(a[0])); break;
                case "hover": Hover(Pointable(a[0])); break;
                case "unhover": Unhover(); Say("unhovered"); break;
                // drag NAME DX DY [STEPS] [press=KEY]: a fourth word counts as STEPS only when it
                // holds no '=', so "drag bar 40 0 press=E" still moves in the default 5 steps.
                case "drag": Drag(a[0], F(a[1]), F(a[2]), a.Length > 3 && !a[3].Contains('=') ? int.Parse(a[3], Inv) : 5, Option(a, "press", null)); break;
                case "key": Input.PressKey(Key(a[0])); Engine.Step(); Say("pressed " + a[0]); break;
                // Unlike key, hold leaves the key down across later commands until release lifts
                // it.
                case "hold": Input.SetKey(Key(a[0]), true); Engine.Step(); Say("holding " + a[0]); break;
                case "release": Input.SetKey(Key(a[0]), false); Engine.Step(); Say("released " + a[0]); break;
                case "console":
                {
                    // Only the history lines the command added are printed: the count taken before
                    // marks where the new ones start.
                    int before = Console.m_history.Count;
                    // The command is the text after the first space; "console" alone has no space,
                    // so IndexOf gives -1, Substring starts at 0 and the word console itself is
                    // run.
                    if (!Console.TryRunCommand(line.Substring(line.IndexOf(' ') + 1).Trim())) Say("unknown command");
                    foreach (string text in Console.m_history.Skip(before)) _out.AppendLine(text);
                    break;
                }
                case "lang": Localization.instance.SetLanguage(a[0]); Say("language " + a[0]); break;
                // set SECTION.KEY VALUE: the words after the name are joined with single spaces,
                // so a value may hold spaces.
                case "set": Set(a[0], string.Join(" ", a.Skip(1))); Engine.Step(); break;
                case "frames": Frames(int.Parse(a[0], Inv)); break;
                // Steps 0.1 seconds until the total reaches the time: wait 0.25 runs three steps,
                // with 0.25, 0.15 and 0.05 left before each.
                case "wait": for (float left = F(a[0]); left > 0f; left -= 0.1f) Engine.Step(0.1f); break;
                case "print": Print(a); break;
                default: Say("unknown command " + verb); break;
            }
        }

        private static float F(string text) => float.Parse(text, Inv);
        /// <summary>
        /// Key names match ignoring case, so leftalt and LeftAlt give the same KeyCode; an unknown
        /// name throws ArgumentException.
        /// </summary>
        private static KeyCode Key(string text) => (KeyCode)Enum.Parse(typeof(KeyCode), text, true);
        private static void Frames(int count) { for (int i = 0; i < count; i++) Engine.Step(); }

        /// <summary>
        /// The text after "NAME=" in the first word starting with it, else the fallback: with
        /// at=2,1 among the words, Option(a, "at", null) gives "2,1". The '=' in the prefix keeps w
        /// from matching weight=8.
        /// </summary>
        private static string Option(string[] a, string name, string fallback)
        {
            string found = a.FirstOrDefault(w => w.StartsWith(name + "=", StringComparison.Ordinal));
            return found != null ? found.Substring(name.Length + 1) : fallback;
        }

        /// <summary>NAME COUNT [type=..] [weight=..] [stack=..] [value=..] [armor=..]: items of one name share their data, as in the game.</summary>
        private ItemDrop.ItemData MakeItem(string[] a)
        {
            // The first use of a name makes its shared data with a stack size of 50; every option
            // falls back to the current shared value, so options left out keep what an earlier
            // command set.
            bool known = _kinds.TryGetValue(a[0], out var shared);
            if (!known) _kinds[a[0]] = shared = new ItemDrop.ItemData.SharedData { m_name = a[0], m_maxStackSize = 50 };
            shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), Option(a, "type", shared.m_itemType.ToString()), true);
            shared.m_weight = F(Option(a, "weight", shared.m_weight.ToString(Inv)));
            shared.m_maxStackSize = int.Parse(Option(a, "stack", shared.m_maxStackSize.ToString(Inv)), Inv);
            shared.m_value = int.Parse(Option(a, "value", shared.m_value.ToString(Inv)), Inv);
            shared.m_armor = F(Option(a, "armor", shared.m_armor.ToString(Inv)));
            return new ItemDrop.ItemData { m_shared = shared, m_stack = a.Length > 1 ? int.Parse(a[1], Inv) : 1 };
        }

        private void Place(Inventory inventory, ItemDrop.ItemData item, string[] a)
        {
            // at=X,Y asks for that grid cell, otherwise the inventory picks the place; a false
            // result from AddItem becomes an error line.
            string at = Option(a, "at", null);
            bool placed = at == null ? inventory.AddItem(item)
                : inventory.AddItem(item, int.Parse(at.Split(',')[0], Inv), int.Parse(at.Split(',')[1], Inv));
            if (!placed) throw new ArgumentException("no room for " + item.m_shared.m_name);
        }

        /// <summary>chest ID X Y Z [w=8] [h=4] [built=player|world] [wagon] [ship] [private] [name=TEXT]</summary>
        private void MakeChest(string[] a)
        {
            var go = new GameObject("Chest " + a[0]);
            // wagon or ship puts the chest under a new parent object; only the ship gets a
            // component here, the Wagon component is added below once the chest exists.
            if (a.Contains("wagon") || a.Contains("ship"))
            {
                var vehicle = new GameObject(a.Contains("wagon") ? "Wagon" : "Ship");
                if (a.Contains("ship")) vehicle.AddComponent<Ship>();
                go.transform.SetParent(vehicle.transform, false);
            }
            go.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            // built=world gives creator 0; private gives the player's ID plus 1000, an ID other
            // than the player's; otherwise the player built it.
            piece.m_creator = Option(a, "built", "player") == "world" ? 0 : a.Contains("private") ? Player.GetPlayerID() + 1000 : Player.GetPlayerID();
            var chest = go.AddComponent<Container>();
            if (a.Contains("wagon")) chest.m_wagon = go.transform.parent.gameObject.AddComponent<Wagon>();
            chest.m_width = int.Parse(Option(a, "w", "8"), Inv);
            chest.m_height = int.Parse(Option(a, "h", "4"), Inv);
            chest.m_name = Option(a, "name", "Chest " + a[0]);
            if (a.Contains("private")) chest.m_privacy = Container.PrivacySetting.Private;
            _chests[a[0]] = chest;
            Say($"chest {a[0]} at {go.transform.position}");
        }

        /// <summary>filter ID NAME... [priority=0..2]: sets what the storage-filter plug-in lets the chest accept.</summary>
        private void Filter(string[] a)
        {
            // Among this session's plug-ins (an assembly loaded by an earlier session in the same process doesn't count).
            Type filters = Chainloader.PluginInfos.Values.Select(p => p.Instance.GetType().Assembly.GetType("VanillaChestItemCategory.StorageFilterCore"))
                .FirstOrDefault(t => t != null);
            if (filters == null) { Say("no storage-filter plug-in loaded"); return; }
            // Words without '=' are the accepted names; priority= defaults to 1.
            string[] names = a.Skip(1).Where(w => !w.Contains('=')).ToArray();
            // SetFilter is called statically by reflection with the chest, the names and the
            // priority; an unknown chest ID throws KeyNotFoundException before the call.
            filters.GetMethod("SetFilter").Invoke(null, new object[] { _chests[a[0]], names, int.Parse(Option(a, "priority", "1"), Inv) });
            Say($"chest {a[0]} accepts {string.Join(", ", names)}");
        }

        /// <summary>module ID [storage]: another plug-in's part: a plain panel named ID beside the player (or storage) window,
        /// whose click prints "ID clicked", handed to the plug-in's InventoryStatModules.Register.</summary>
        private void Module(string id, bool storage)
        {
            // The post-increment gives this panel the current count and moves the next one 70
            // down, so panels of both windows share one column of offsets at x 340.
            RectTransform panel = MakePanel(storage ? Gui.m_container : Gui.m_player, id, new Vector2(340f, -70f * _modules++));
            panel.gameObject.AddComponent<Button>().onClick.AddListener(() => Say(id + " clicked"));
            Say((InventoryStatModules.Register(panel.gameObject, storage, id) ? "registered " : "not registered ") + id);
        }

        /// <summary>A 64x64 stat panel centred at AT in PARENT: a bkg flag, an icon above, a value text.</summary>
        public static RectTransform MakePanel(Transform parent, string name, Vector2 at)
        {
            var sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), Vector2.zero, 100f);
            sprite.name = "stat";
            // Anchors and pivot share the point (0.5, anchorY), so the position counts from the
            // parent's bottom centre at 0 and its top centre at 1.
            RectTransform Part(string part, Transform under, float anchorY, Vector2 position, float width, float height)
            {
                var rect = new GameObject(part, typeof(RectTransform)).GetComponent<RectTransform>();
                rect.SetParent(under, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, anchorY);
                rect.sizeDelta = new Vector2(width, height);
                rect.anchoredPosition = position;
                return rect;
            }
            RectTransform root = Part(name, parent, 0.5f, at, 64f, 64f);
            // bkg is a 64x30 strip on the bottom edge, icon a 32x32 square hanging 2 below the top
            // edge, and value a text lifted 2 above the bottom.
            Part("bkg", root, 0f, Vector2.zero, 64f, 30f).gameObject.AddComponent<Image>().sprite = sprite;
            Part("icon", root, 1f, new Vector2(0f, -2f), 32f, 32f).gameObject.AddComponent<Image>().sprite = sprite;
            Part("value", root, 0f, new Vector2(0f, 2f), 64f, 26f).gameObject.AddComponent<TextMeshProUGUI>().text = "7";
            return root;
        }

        /// <summary>The object a person points at: by name (or path) among the active objects of the screen (first those open to
        /// the pointer: no CanvasGroup above them blocks raycasts), else the inactive.</summary>
        private GameObject Find(string name)
        {
            // All transforms, inactive included; a name with '/' must match the end of the path or
            // the whole path, so Panel/Button matches Canvas/Panel/Button, and any other name must
            // equal the object's name.
            var all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => name.Contains('/') ? PathOf(t).EndsWith("/" + name, StringComparison.Ordinal) || PathOf(t) == name : t.name == name).ToList();
            // Descending order on true/false puts true first: objects under the inventory screen,
            // then active ones, then those open to the pointer.
            all = all.OrderByDescending(t => Gui != null && t.IsChildOf(Gui.transform)).ThenByDescending(t => t.gameObject.activeInHierarchy)
                .ThenByDescending(TakesPointer).ToList();
            var found = all.FirstOrDefault();
            if (found == null) throw new ArgumentException("no object named " + name);
            return found.gameObject;
        }

        /// <summary>The object by name, refused when a CanvasGroup keeps it from raycasts, as Unity's raycaster does.</summary>
        private GameObject Pointable(string name)
        {
            GameObject go = Find(name);
            if (!TakesPointer(go.transform)) throw new ArgumentException(name + " takes no pointer (hidden)");
            return go;
        }

        /// <summary>No CanvasGroup on it or above it blocks raycasts.</summary>
        private static bool TakesPointer(Transform t) => t.GetComponentsInParent<CanvasGroup>().All(g => g.blocksRaycasts);

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static Rect ScreenRect(GameObject go)
        {
            var rect = go.GetComponent<RectTransform>();
            if (rect == null) return new Rect(go.transform.position.x, go.transform.position.y, 0f, 0f);
            var corners = new Vector3[4];
            // Unity fills the corners clockwise from bottom-left, so 0 and 2 are the opposite
            // corners.
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>
        /// A left-button event that looks as if a raycast hit go at this point, both when pressed
        /// and now, ready to count as one click.
        /// </summary>
        private PointerEventData Pointer(GameObject go, Vector2 at)
        {
            var hit = new RaycastResult { gameObject = go, screenPosition = at };
            return new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left, position = at, pressPosition = at,
                pointerCurrentRaycast = hit, pointerPressRaycast = hit, pointerEnter = go, clickCount = 1, eligibleForClick = true
            };
        }

        private void Click(GameObject go)
        {
            // Press, release and click each go to the nearest object at or above go that handles
            // them, with the mouse button state following along as a real click would.
            Vector2 at = ScreenRect(go).center;
            Input.mousePosition = at;
            var data = Pointer(go, at);
            Input.SetMouseButton(0, true);
            var down = ExecuteEvents.GetEventHandler<IPointerDownHandler>(go);
            if (down != null) ExecuteEvents.Execute(down, data, ExecuteEvents.pointerDownHandler);
            Input.SetMouseButton(0, false);
            var up = ExecuteEvents.GetEventHandler<IPointerUpHandler>(go);
            if (up != null) ExecuteEvents.Execute(up, data, ExecuteEvents.pointerUpHandler);
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            bool handled = click != null && ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
            Engine.Step();
            Say(handled ? "clicked " + go.name : "nothing to click on " + go.name);
        }

        private void Hover(GameObject go)
        {
            // Leaving the last hovered object first keeps at most one enter without its exit.
            Unhover();
            Input.mousePosition = ScreenRect(go).center;
            var target = ExecuteEvents.GetEventHandler<IPointerEnterHandler>(go);
            if (target != null) ExecuteEvents.Execute(target, Pointer(go, Input.mousePosition), ExecuteEvents.pointerEnterHandler);
            _hovered = target;
            Engine.Step();
            // After a step, looks among active objects for one named VIT_Tooltip and prints its
            // Title and Text; missing parts print as empty.
            var tip = Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(t => t.name == "VIT_Tooltip");
            if (tip == null) { Say("no tooltip on " + go.name); return; }
            Say("tooltip: " + tip.Find("Title")?.GetComponent<TMP_Text>()?.text);
            Say(tip.Find("Text")?.GetComponent<TMP_Text>()?.text ?? "");
        }

        private void Unhover()
        {
            if (_hovered != null) ExecuteEvents.Execute(_hovered, Pointer(_hovered, Input.mousePosition), ExecuteEvents.pointerExitHandler);
            _hovered = null;
            Engine.Step();
        }

        /// <summary>Holds the configured drag modifier, presses on NAME and moves the mouse by DX, DY in steps, then (after
        /// pressing KEY for a frame, if given) lets go.</summary>
        private void Drag(string name, float dx, float dy, int steps, string press)
        {
            // The modifier comes from the plug-in's ModuleDragModifier entry; a missing entry or a
            // value that isn't a KeyCode means no key is held.
            var modifier = Plugin.Config.FirstOrDefault(e => e.Key.Key == "ModuleDragModifier").Value?.BoxedValue is KeyCode k ? k : KeyCode.None;
            // Holding the modifier first lets what shows only then (a drag surface) take its place before the press.
            if (modifier != KeyCode.None) { Input.SetKey(modifier, true); Engine.Step(); }
            GameObject go = Find(name);
            Vector2 start = ScreenRect(go).center;
            Input.mousePosition = start;
            Engine.Step();
            var data = Pointer(go, start);
            Input.SetMouseButton(0, true);
            var down = ExecuteEvents.GetEventHandler<IPointerDownHandler>(go);
            if (down != null) ExecuteEvents.Execute(down, data, ExecuteEvents.pointerDownHandler);
            // The drag goes to the nearest drag handler at or above go, or else the nearest
            // begin-drag handler.
            var target = ExecuteEvents.GetEventHandler<IDragHandler>(go) ?? ExecuteEvents.GetEventHandler<IBeginDragHandler>(go);
            bool found = target != null; // the dragged object may be gone once dropped (a mirror row dragged out)
            if (target != null)
            {
                data.pointerDrag = target;
                ExecuteEvents.Execute(target, data, ExecuteEvents.initializePotentialDrag);
                ExecuteEvents.Execute(target, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
                for (int i = 1; i <= steps; i++)
                {
                    // Each step moves a fraction i/steps of the way: DX 100 in 5 steps sends
                    // positions 20, 40 ... 100 with a delta of 20 each; with steps 0 or less no
                    // move is sent.
                    Vector2 at = start + new Vector2(dx, dy) * ((float)i / steps);
                    data.delta = at - data.position;
                    data.position = at;
                    Input.mousePosition = at;
                    ExecuteEvents.Execute(target, data, ExecuteEvents.dragHandler);
                    Engine.Step();
                }
            }
            // With press=KEY the key is pressed for one step while the button is still down.
            if (press != null) { Input.PressKey(Key(press)); Engine.Step(); }
            Input.SetMouseButton(0, false);
            var up = ExecuteEvents.GetEventHandler<IPointerUpHandler>(go);
            if (up != null) ExecuteEvents.Execute(up, data, ExecuteEvents.pointerUpHandler);
            // As Unity's input module on release: the object pressed and dragged is clicked when the pointer is still over
            // it, then the drag ends.
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (target != null && target == (down ?? click) && click != null && ScreenRect(click).Contains(Input.mousePosition))
                ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
            if (target != null)
            {
                ExecuteEvents.Execute(target, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
            }
            if (modifier != KeyCode.None) Input.SetKey(modifier, false);
            Frames(2);
            Say(found ? $"dragged {go.name} by {dx},{dy}" : "nothing to drag on " + go.name);
        }

        private void Set(string name, string value)
        {
            // Sections hold no dot; keys may (per-module keys such as "API/coins.Mode").
            int dot = name.IndexOf('.');
            // Split at the first dot: Stats.ModuleDragModifier gives section Stats and key
            // ModuleDragModifier; a name with no dot makes Substring throw, shown as an error
            // line.
            ConfigEntryBase entry = Plugin.Config[name.Substring(0, dot), name.Substring(dot + 1)];
            // The text is converted to the entry's own type by the TOML converter, then printed
            // back in its saved form.
            entry.BoxedValue = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            Say($"{name} = {entry.GetSerializedValue()}");
        }

        private void Print(string[] a)
        {
            switch (a[0])
            {
                case "inventory": PrintItems(Player.GetInventory()); break;
                case "chest": PrintItems(_chests[a[1]].GetInventory()); break;
                case "ui": PrintUi(a.Length > 1 ? Find(a[1]).transform : Gui.transform, 0); break;
                case "config": foreach (var entry in Plugin.Config) Say($"{entry.Key} = {entry.Value.GetSerializedValue()}"); break;
                case "log": foreach (string text in BepInEx.Logging.Logger.Lines) Say(text); break;
                default: Say("print inventory|chest ID|ui [NAME]|config|log"); break;
            }
        }

        private void PrintItems(Inventory inventory)
        {
            // Rows top to bottom, each left to right; weight prints with at most one decimal, 12
            // as "12" and 7.5 as "7.5".
            foreach (var item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                Say($"{item.m_gridPos.x},{item.m_gridPos.y} {item.m_shared.m_name} x{item.m_stack}{(item.m_equipped ? " (equipped)" : "")}");
            Say($"weight {inventory.GetTotalWeight().ToString("0.#", Inv)}");
        }

        private void PrintUi(Transform t, int depth)
        {
            Rect r = ScreenRect(t.gameObject);
            // off when the object itself is inactive, hidden when any CanvasGroup on it or above
            // has alpha 0, else on; each level indents two spaces.
            string state = !t.gameObject.activeSelf ? "off" : t.GetComponentsInParent<CanvasGroup>().Any(g => g.alpha == 0f) ? "hidden" : "on";
            Say($"{new string(' ', depth * 2)}{t.name} {state} [{r.xMin:0.#},{r.yMin:0.#} {r.width:0.#}x{r.height:0.#}]");
            foreach (Transform child in t) PrintUi(child, depth + 1);
        }
    }
}
