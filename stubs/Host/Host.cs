// Stand-in for BepInEx's chainloader, the Unity player and the player's input: loads plug-in DLLs,
// builds the game's objects, then plays one command a line, each followed by one frame.
// Usage: Stubs --config <folder> <plugin .dll or folder>...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using SunkenlandLocalizationAPI.Api;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public sealed class Host
{
    private Host() { }

    public static int Main(string[] args)
    {
        var config = args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault() ?? "config";
        var plugins = args.Where((a, i) => a != "--config" && (i == 0 || args[i - 1] != "--config")).ToArray();
        var host = Start(config, plugins);
        string line;
        while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (line.Trim() == "quit") break;
            host.Run(line.Trim());
        }
        return 0;
    }

    /// <summary>A new game: the EventSystem, each plug-in as the chainloader loads it, the game's objects, one frame.</summary>
    public static Host Start(string configFolder, params string[] pluginPaths)
    {
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        LocalizationApi.Reset();
        Application.QuitRequested = false;
        Directory.CreateDirectory(configFolder);
        Paths.ConfigPath = configFolder;

        new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        var manager = new GameObject("BepInEx_Manager");
        // Plug-ins load in the order of the given paths, files and types, with no sorting by
        // BepInDependency and no check of BepInProcess or BepInIncompatibility, unlike the BepInEx
        // chainloader, which orders plug-ins by their dependencies and skips those whose checks
        // fail.
        foreach (var type in pluginPaths.SelectMany(PluginTypes))
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Info : BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                Chainloader.PluginInfos[metadata.GUID] = plugin.Info;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[Error : BepInEx] Error loading [{metadata.Name}]: {exception.InnerException ?? exception}");
            }
        }
        GameScene.Build();
        Engine.Frame();
        return new Host();
    }

    private static IEnumerable<Type> PluginTypes(string path)
    {
        var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories) : new[] { path };
        foreach (var file in files)
        {
            var name = AssemblyName.GetAssemblyName(file).Name;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                yield return type;
        }
    }

    /// <summary>Runs one command, then one frame (frame N runs N).</summary>
    public void Run(string line)
    {
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line.Substring(0, space);
        var rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        var split = rest.IndexOf(" = ", StringComparison.Ordinal);
        var path = split < 0 ? rest : rest.Substring(0, split);
        var value = split < 0 ? string.Empty : rest.Substring(split + 3).Trim();
        var frames = 1;
        try
        {
            switch (verb)
            {
                case "click": Click(Find(path)); break;
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
                case "slide": Control<Slider>(path).value = Number(value); break;
                case "drag": Drag(Find(path), value.Split(' ')); break;
                case "choose": Control<TMP_Dropdown>(path).value = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "type": Control<TMP_InputField>(path).Type(value); break;
                case "hover": Control<EventTrigger>(path).Run(EventTriggerType.PointerEnter, new PointerEventData()); break;
                case "unhover": Control<EventTrigger>(path).Run(EventTriggerType.PointerExit, new PointerEventData()); break;
                case "lang": LocalizationApi.CurrentLanguage = rest; break;
                case "frame": frames = rest.Length == 0 ? 1 : int.Parse(rest, CultureInfo.InvariantCulture); break;
                case "show": Console.Write(Show()); break;
                default: throw new ArgumentException("unknown command: " + verb);
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("error: " + exception.Message);
        }
        for (var i = 0; i < frames; i++) Engine.Frame();
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>A click reaches the first button or toggle on the object or under it, when active and interactable.</summary>
    private static void Click(GameObject target)
    {
        var selectable = (Selectable)target.GetComponent<Button>() ?? target.GetComponent<Toggle>() ?? (Selectable)target.GetComponentInChildren<Button>() ?? target.GetComponentInChildren<Toggle>();
        if (selectable == null || !selectable.IsClickable) throw new InvalidOperationException(target.name + " cannot be clicked");
        if (selectable is Button button) button.onClick.Invoke();
        else ((Toggle)selectable).Press();
    }

    /// <summary>drag PATH = FRACTION [display N] [still]: the pointer at that fraction across the object's rect.</summary>
    private static void Drag(GameObject target, string[] words)
    {
        var rect = ((RectTransform)target.transform).rect;
        var display = Array.IndexOf(words, "display");
        var eventData = new ExtendedPointerEventData
        {
            position = target.transform.TransformPoint(new Vector3(rect.xMin + Number(words[0]) * rect.width, rect.center.y, 0f)),
            delta = words.Contains("still") ? Vector2.zero : new Vector2(1f, 0f),
            pointerDrag = target,
            displayIndex = display < 0 ? 0 : int.Parse(words[display + 1], CultureInfo.InvariantCulture)
        };
        EventSystem.current.GetComponent<InputSystemUIInputModule>().ProcessPointerButtonDrag(eventData);
    }

    public T Control<T>(string path) where T : Component =>
        Find(path).GetComponentInChildren<T>() ?? throw new InvalidOperationException($"no {typeof(T).Name} at {path}");

    /// <summary>Names from a root joined by "/"; an active object wins over an inactive one of the same name.</summary>
    public GameObject Find(string path)
    {
        IEnumerable<Transform> level = Engine.Roots.Select(root => root.transform);
        Transform found = null;
        foreach (var name in path.Split('/'))
        {
            var matches = level.Where(t => t.name == name).ToList();
            found = matches.FirstOrDefault(t => t.gameObject.activeInHierarchy) ?? matches.FirstOrDefault()
                ?? throw new InvalidOperationException("no object at " + path);
            level = found.children;
        }
        return found.gameObject;
    }

    /// <summary>Every active object, indented by depth, with what it shows.</summary>
    public string Show()
    {
        var builder = new StringBuilder();
        foreach (var root in Engine.Roots.Where(r => r.activeSelf)) Describe(root, 0, builder);
        return builder.ToString();
    }

    private static void Describe(GameObject go, int depth, StringBuilder builder)
    {
        builder.Append(' ', depth * 2).Append(go.name);
        foreach (var component in go.components)
        {
            switch (component)
            {
                case Button button: builder.Append(button.interactable ? " [button]" : " [button, disabled]"); break;
                case Toggle toggle: builder.Append(toggle.isOn ? " [toggle on]" : " [toggle off]"); break;
                case Slider slider: builder.Append(FormattableString.Invariant($" [slider {slider.value:0.###} ({slider.minValue:0.###}..{slider.maxValue:0.###})]")); break;
                case TMP_Dropdown dropdown:
                    builder.Append(" [dropdown ").Append(string.Join(" | ", dropdown.options.Select((o, i) => i == dropdown.value ? "*" + o.text + "*" : o.text))).Append(']');
                    break;
                case TMP_InputField input: builder.Append(" [input \"").Append(input.text).Append("\"]"); break;
                case TMP_Text label when label.enabled: builder.Append(" \"").Append(label.text.Replace("\n", "\\n")).Append('"'); break;
            }
        }
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == go) builder.Append(" <selected>");
        builder.AppendLine();
        foreach (var child in go.transform.children.Where(c => c.gameObject.activeSelf)) Describe(child.gameObject, depth + 1, builder);
    }
}
