// The start: this example does the part of the mod loader, the engine and the game with SeneaL UI
// (all stand-ins here), so that the plug-in can be loaded and used. It reads commands from
// standard input, one a line; see the README.
using HotbarTint;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

var game = new ExampleGame();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!game.Command(line))
    {
        return;
    }
}
game.Command("quit");

public class ExampleGame
{
    public readonly GameObject Loader = new("BepInEx_Manager");
    public readonly Transform Hotbar = new GameObject("Hotbar").transform;
    public readonly Inventory Inventory = new();

    public ExampleGame()
    {
        // As the loader does: the plug-in is added to a GameObject, and the engine calls its Awake.
        Loader.AddComponent<HotbarTintPlugin>();
        // As the game with SeneaL UI does: an active Hotbar with slot1..slot8, and a local player.
        for (var n = 1; n <= 8; n++)
        {
            AddSlot(Hotbar, n);
        }
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.m_inventory = Inventory;
    }

    public static void AddSlot(Transform parent, int n)
    {
        var slot = new GameObject($"slot{n}").transform;
        slot.SetParent(parent);
        new GameObject("bg", typeof(RectTransform)).transform.SetParent(slot);
        new GameObject("opq", typeof(Image)).transform.SetParent(slot);
    }

    // Runs one command line; false once the plug-in is destroyed.
    public bool Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "equip" or "hold":
                    Inventory.m_items[(Column(words[1]), 0)] = new ItemDrop.ItemData { m_equipped = words[0] == "equip", m_shared = { m_name = words[2] } };
                    break;
                case "unequip":
                    // SeneaL UI 1.2.2 leaves the slot's fill off after an unequip.
                    Inventory.m_items[(Column(words[1]), 0)].m_equipped = false;
                    Fill(Column(words[1])).enabled = false;
                    break;
                case "drop":
                    Inventory.m_items.Remove((Column(words[1]), 0));
                    break;
                case "wait":
                    for (var i = 0; i < Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) * 10); i++)
                    {
                        StandInEngine.RunFrame(0.1f);
                    }
                    break;
                case "show":
                    for (var column = 0; column < 8; column++)
                    {
                        Console.WriteLine(Show(column));
                    }
                    break;
                case "quit":
                    Object.Destroy(Loader);
                    Console.WriteLine($"overlays left: {Resources.FindObjectsOfTypeAll<Transform>().Count(t => t.name == "novaTint")}");
                    return false;
                default:
                    throw new FormatException();
            }
        }
        catch (SystemException)
        {
            Console.WriteLine($"can't read: {line}");
        }
        return true;
    }

    public string Show(int column)
    {
        var item = Inventory.m_items.TryGetValue((column, 0), out var i) ? i.m_shared.m_name + (i.m_equipped ? " equipped" : " held") : "empty";
        var overlay = Hotbar.Find($"slot{column + 1}").Find("novaTint");
        var color = overlay?.GetComponent<Image>().color ?? default;
        var tint = overlay != null && overlay.gameObject.activeInHierarchy
            ? $"on #{Byte(color.r)}{Byte(color.g)}{Byte(color.b)}{Byte(color.a)}"
            : "off";
        return $"slot{column + 1} {item} tint={tint} fill={(Fill(column).enabled ? "on" : "off")}";
    }

    private static string Byte(float channel) => ((int)Math.Round(channel * 255)).ToString("X2");

    private static int Column(string slot)
        => int.TryParse(slot, out var n) && n >= 1 && n <= 8 ? n - 1 : throw new FormatException();

    private Image Fill(int column) => Hotbar.Find($"slot{column + 1}").Find("opq").GetComponent<Image>();
}
