using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SeneaLUI.Core;
using SmartCraftStorageForSeneaLUI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Jobs : IDisposable
{
    private const string Newer = "{\"version\":\"1.2.0\",\"page\":\"https://p.example/\"}";
    /// <summary>
    /// Static because the listener thread reads it; null makes the server answer 500 with an empty
    /// body.
    /// </summary>
    private static string _body;
    private readonly StringWriter _output = new();
    private readonly Player _player;
    private readonly Plugin _plugin;

    static Jobs()
    {
        var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:8766/");
        server.Start();
        // Send rewrites URLs that begin with the first prefix to the listener, keeping the rest of
        // the path.
        Environment.SetEnvironmentVariable("WEBREQUEST_REDIRECT", "https://updates.example=http://127.0.0.1:8766");
        new Thread(() =>
        {
            for (HttpListenerResponse response; (response = server.GetContext().Response) != null;)
            {
                response.StatusCode = _body == null ? 500 : 200;
                response.Close(Encoding.UTF8.GetBytes(_body ?? ""), false);
            }
        }) { IsBackground = true }.Start();
    }

    public Jobs() : this(Newer, "") { }

    private Jobs(string body, string config)
    {
        // Component.Live is static, so whatever an earlier test, or the Theory's own default-built
        // instance, left live is destroyed first.
        Dispose();
        (_body, _player) = (body, Player.m_localPlayer = new GameObject("Player").AddComponent<Player>());
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/" + Plugin.Guid + ".cfg", config);
        Console.SetOut(_output);
        // This frame moves Time.frameCount on, so a total that an earlier test stored in
        // ChestCountCache under the same key no longer counts as a hit.
        PlayerLoop.RunFrame(0f);
        new GameObject("MessageHud").AddComponent<MessageHud>();
        _player.m_currentStation = new GameObject("Workbench").AddComponent<CraftingStation>();
        _player.GetInventory().AddItem("Wood", 10, 1);
        Chest(5, 20, 1);
        _plugin = new GameObject("BepInEx").AddComponent<Plugin>();
    }

    public void Dispose()
    {
        Array.ForEach(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(), UnityEngine.Object.Destroy);
    }

    private static void Chest(float distance, int amount, int quality)
    {
        var chest = new GameObject("Chest").AddComponent<Container>();
        chest.transform.position.x = distance;
        chest.GetInventory().AddItem("Wood", amount, quality);
    }

    // Frames with no time passing until the update check ends, then seconds of frames.
    private string Frames(float seconds)
    {
        // The loop makes at most 300 tries 10 ms apart, about 3 s, for the background request, and
        // zero-time frames keep Time.time still. Frames(15) then runs 150 frames.
        for (int i = 0; i < 300 && !_output.ToString().Contains("Update check"); i++, Thread.Sleep(10)) PlayerLoop.RunFrame(0f);
        for (; seconds > 0.05f; seconds -= 0.1f) PlayerLoop.RunFrame(0.1f);
        return _output.ToString();
    }

    [Fact]
    public void LoadPatchesAndUnloadUnpatches()
    {
        Assert.Contains("SmartCraftStorage for SeneaL UI 1.1.0 loaded", _output.ToString());
        // Four pieces mean the key text appears three times in the written file.
        Assert.Equal(4, File.ReadAllText("BepInEx/config/" + Plugin.Guid + ".cfg").Split("Update Notice").Length);
        Assert.Equal(20, Stock.FromChests(_player, "Wood"));
        UnityEngine.Object.Destroy(_plugin);
        Assert.Equal(0, Stock.FromChests(_player, "Wood"));
    }

    [Fact]
    public void CountAndFromChestsTakeChestsInRadiusOfTheQuality()
    {
        Chest(50, 30, 1);
        Chest(5, 7, 2);
        // The 30 is 10 on the player plus 20 from the near chest. FromChests adds the quality-2
        // chest's 7 to reach 27, and the chest at 50 lies past the default radius of 20.
        Assert.Equal(30, Stock.Count(_player, "Wood", 1));
        Assert.Equal(27, Stock.FromChests(_player, "Wood"));
    }

    [Fact]
    public void HaveAndRemoveStayOnThePlayer()
    {
        // Only the 10 on the player can go (min(15, 10)), so Have turns false while the chest's 20
        // still counts.
        Stock.Remove(_player, "Wood", 15, 1);
        Assert.False(Stock.Have(_player, "Wood"));
        Assert.Equal(20, Stock.Count(_player, "Wood", 1));
    }

    [Fact]
    public void NoLocalPlayerGetsTheOriginal()
    {
        Player.m_localPlayer = null;
        Assert.Equal(0, Stock.FromChests(null, "Wood"));
    }

    [Fact]
    public void ChestTotalIsCachedWithinAFrameAndCountsOnlyAtAStationOrInBuildMode()
    {
        Assert.Equal(20, Stock.FromChests(_player, "Wood"));
        Chest(5, 4, 1);
        // Within the same frame the cached 20 comes back, even though the new chest adds 4.
        Assert.Equal(20, Stock.FromChests(_player, "Wood"));
        _player.m_currentStation = null;
        PlayerLoop.RunFrame(0f);
        Assert.Equal(10, Stock.Count(_player, "Wood", 1));
        _player.m_placementMode = true;
        // The 24 is the near chest's 20 plus the new chest's 4, counted again once build mode is
        // on.
        Assert.Equal(24, Stock.FromChests(_player, "Wood"));
    }

    [Theory]
    [InlineData(Newer, "", "1.2.0 is out")]
    [InlineData("[{\"version\":\"1.0.9\"},{\"version\":\"x\"},{\"version\":\"1.2\"}]", "", "1.2 is out")]
    [InlineData("{\"version\":\"1.1.0\"}", "", null)]
    [InlineData("{\"version\":", "", null)]
    [InlineData(null, "", null)]
    [InlineData(Newer, "[General]\nUpdate Notice = false", null)]
    public void UpdateCheckTellsOfANewerVersionOnlyWhenOn(string body, string config, string expected)
    {
        using var jobs = new Jobs(body, config);
        // With no expected text, no output line may contain " is out".
        Assert.Equal(expected != null, jobs.Frames(15).Contains(expected ?? " is out"));
    }

    [Fact]
    public void NoticeShowsOnceAfterTheDelayFromTheFirstFrameWithAPlayer()
    {
        Player.m_localPlayer = null;
        Frames(50);
        Player.m_localPlayer = _player;
        Assert.DoesNotContain("[TopLeft]", Frames(9.5f));
        string shown = Frames(20);
        // Three pieces mean exactly two [TopLeft] lines.
        Assert.Equal(3, shown.Split("[TopLeft]").Length);
        Assert.EndsWith("1.2.0 is out (you have 1.1.0)\n[TopLeft] p.example\n", shown);
    }

    [Fact]
    public void TurningUpdateNoticeOffStopsAPendingNotice()
    {
        Frames(0);
        // Bind hands back the entry already bound for that key, so this change reaches the live
        // setting without writing the file.
        _plugin.Config.Bind("General", "Update Notice", true, "").Value = false;
        Assert.DoesNotContain("[TopLeft]", Frames(15));
    }
}
