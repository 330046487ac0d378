// The host: does the game's and the mod loader's part, then runs typed commands, one frame per line.
using System;
using System.Threading;
using SeneaLUI.Core;
using SmartCraftStorageForSeneaLUI;
using UnityEngine;

// Created before the player and plug-in so that MessageHud.instance, which its Awake sets, already
// exists.
new GameObject("MessageHud").AddComponent<MessageHud>();
var station = new GameObject("Workbench").AddComponent<CraftingStation>();
// The local player is also the first target of commands; p is whichever player the commands act
// on, and other and me switch it.
Player local = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>(), p = local;
Player other = new GameObject("Other player").AddComponent<Player>();
local.transform.position.x = 1;
local.m_currentStation = station;
var plugin = new GameObject("BepInEx").AddComponent<Plugin>();

// Each line first runs one 0.1 s frame, so the frame count moves on and chest totals cached on an
// earlier line are not reused.
for (string line; (line = Console.ReadLine()) != null;)
{
    PlayerLoop.RunFrame(0.1f);
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // An absent quality argument means 1, so give Wood 5 adds a quality-1 stack.
    int Quality(int i) => a.Length > i ? int.Parse(a[i]) : 1;
    // A blank line or a missing argument throws IndexOutOfRangeException, and a bad number throws
    // FormatException. Both print the usage, as unknown commands do, while any other exception
    // ends the host.
    try
    {
        switch (a[0])
        {
            case "give": p.GetInventory().AddItem(a[1], int.Parse(a[2]), Quality(3)); break;
            case "chest":
                var chest = new GameObject("Chest").AddComponent<Container>();
                chest.transform.position.x = float.Parse(a[1]);
                chest.GetInventory().AddItem(a[2], int.Parse(a[3]), Quality(4));
                break;
            // station selects the workbench and leaves build mode, build drops the station and
            // enters build mode, and walk leaves both.
            case "station" or "build" or "walk": (p.m_currentStation, p.m_placementMode) = (a[0] == "station" ? station : null, a[0] == "build"); break;
            case "count": Console.WriteLine(Stock.Count(p, a[1], int.Parse(a[2]))); break;
            case "chests": Console.WriteLine(Stock.FromChests(p, a[1])); break;
            case "have": Console.WriteLine(Stock.Have(p, a[1])); break;
            case "remove": Stock.Remove(p, a[1], int.Parse(a[2]), int.Parse(a[3])); Console.WriteLine(p.GetInventory().CountItems(a[1])); break;
            case "other": p = other; break;
            case "me": p = local; break;
            case "wait":
                // wait 1 runs ten 0.1 s frames, and the 0.05 threshold absorbs float drift. Each
                // 100 ms sleep gives background tasks real time to finish.
                for (float left = float.Parse(a[1]); left > 0.05f; left -= 0.1f, Thread.Sleep(100)) PlayerLoop.RunFrame(0.1f);
                break;
            case "unload": UnityEngine.Object.Destroy(plugin); break;
            default: throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine("commands: give NAME AMOUNT [QUALITY] | chest DISTANCE NAME AMOUNT [QUALITY] | station | build | walk |" +
                          " count NAME QUALITY | chests NAME | have NAME | remove NAME AMOUNT QUALITY | other | me | wait SECONDS | unload");
    }
}
