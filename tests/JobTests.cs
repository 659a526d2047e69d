using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static MissionManager.MissionState;
using Object = UnityEngine.Object;

namespace MissionHaul.Tests;

/// <summary>The plugin's state and Harmony's patches are process-wide: one class runs the tests one at a time, and each destroys its plugin.</summary>
public sealed class JobTests : IDisposable
{
    readonly StringWriter log = new StringWriter();
    Plugin plugin;

    /// <summary>
    /// The same path BaseUnityPlugin gives its ConfigFile, built from the plugin's GUID;
    /// Paths.ConfigPath makes the folder, so writing here works in a fresh temporary directory.
    /// </summary>
    static string SettingsFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
    static string SessionFile => Path.Combine(Paths.CachePath, "missionhaul-session.json");

    public JobTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("missionhaul").FullName);
        Console.SetOut(log);
        // Session.Current is static and outlives both the plugin and the previous test, so it is
        // zeroed here and again on every Reload; whatever it holds after a load then comes from
        // the session file alone.
        ResetSession();
    }

    /// <summary>
    /// Destroying the plugin's GameObject is what removes its Harmony patches, as the first test
    /// asserts, so the next test starts unpatched.
    /// </summary>
    public void Dispose() => Object.Destroy(plugin.gameObject);

    static void ResetSession()
    {
        Tally session = Session.Current;
        session.Missions = session.Completed = session.Failed = session.Aborted = session.CharacterXP = session.GearXP = session.Skins = 0;
        session.Resources.Clear();
        session.Upgrades.Clear();
    }

    /// <summary>Loads the plugin with these lines in its settings file, then starts the game with a keyboard.</summary>
    void Start(string settings = "")
    {
        // Written before Load because ConfigFile reads the file only when it is constructed; an
        // empty file leaves every setting at its default.
        File.WriteAllText(SettingsFile, settings);
        Load();
        GameManager.StartGame();
        Keyboard.current = new Keyboard();
    }

    void Load() => plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    void Reload()
    {
        Object.Destroy(plugin.gameObject);
        ResetSession();
        Load();
    }

    /// <summary>
    /// 120 frames of 1/60 s make two seconds, enough for the reveal coroutine's 10 frames per card:
    /// the test screen's 5 resource and 3 upgrade cards take 80 frames.
    /// </summary>
    static void Frames()
    {
        for (int frame = 0; frame < 120; frame++) Engine.Frame();
    }

    /// <summary>
    /// Null when no reward window is active.
    /// </summary>
    static MissionRewardsWindow Play(MissionManager.MissionState state, params RewardInfo[] rewards)
    {
        MissionManager.EndMission(state, rewards);
        Frames();
        return Object.FindObjectOfType<MissionRewardsWindow>();
    }

    static void PressF8()
    {
        // Press marks the key for the next frame, so the first of the following frames reads it as
        // pressed.
        Keyboard.current.f8Key.Press();
        Frames();
    }

    static RewardInfo Resource(string name, int amount) => new RewardInfo(Global.Instance.PlayerResources.First(r => r.name == name), amount);
    static RewardInfo Upgrade(Rarity rarity, bool skin = false) => new RewardInfo(new UpgradeInstance { Upgrade = new UpgradeData { Rarity = rarity, skin = skin } });
    /// <summary>
    /// Only active texts count, so hidden upgrade cards and inactive parts are left out.
    /// </summary>
    static string[] Texts(Transform parent) => parent.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text).ToArray();
    /// <summary>
    /// Inactive objects are searched too; SingleOrDefault throws if the window holds two panels,
    /// which the reused-window check depends on.
    /// </summary>
    static Transform Panel(MissionRewardsWindow window) => window.GetComponentsInChildren<Transform>(true).SingleOrDefault(t => t.name == "MissionHaulSession");

    [Fact]
    public void Load_WritesItsSettingsPatchesAndReadsAChangedSettingOnTheNextLoad()
    {
        Start();
        string settings = File.ReadAllText(SettingsFile);
        foreach (string line in new[] { "ShowTotals = true", "ShowSession = true", "TestKey = false", "LogLayout = false" }) Assert.Contains(line, settings);
        Assert.Contains("Wren's Mission Haul 0.1.1 loaded", log.ToString());
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
        Object.Destroy(plugin.gameObject);
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        File.WriteAllText(SettingsFile, settings.Replace("TestKey = false", "TestKey = true"));
        Load();
        Assert.True(Plugin.TestKey.Value);
    }

    [Fact]
    public void Totals_EachResourceCountUpShowsTheNewBalance()
    {
        Start();
        MissionRewardsWindow window = Play(Success, Resource("Scrap", 40), Resource("Spores", 7));
        // StartGame gives every resource 1000, so +40 Scrap shows 1040 and +7 Spores shows 1007.
        Assert.Equal(new[] { "Scrap", "+40\n<size=70%><color=#B8C2CC>→ 1040</color></size>", "Spores", "+7\n<size=70%><color=#B8C2CC>→ 1007</color></size>" },
            Texts(window.resourceParent));
    }

    [Fact]
    public void Counting_EachRewardScreenOfTheGameAddsToTheSavedSession()
    {
        Start();
        Play(Success, Resource("Scrap", 40), new RewardInfo(Player.LocalPlayer.Character, 500), new RewardInfo(Player.LocalPlayer.Gear[0], 200),
            Upgrade(Rarity.Epic), Upgrade(Rarity.Common, skin: true));
        MissionRewardsWindow window = Play(Failure, Resource("Scrap", 10), Resource("Alloy", 5), Upgrade(Rarity.Epic), Upgrade(Rarity.Rare));
        // A list that isn't the game's reward buffer isn't counted.
        window.SetRewards(Global.Instance.Missions[0], Global.Instance.DefaultMissionContainer, new List<RewardInfo>(Global.rewardInfoBuffer), Success, 0);
        // Scrap totals 40 + 10 = 50 and Epic 2; the Common skin is counted under skins and not
        // under upgrades. "launch" is removed so that only the tallies are compared.
        JObject saved = JObject.Parse(File.ReadAllText(SessionFile));
        saved.Remove("launch");
        JObject expected = JObject.Parse("{ missions: 2, completed: 1, failed: 1, aborted: 0, characterXP: 500, gearXP: 200, skins: 1, " +
            "resources: { Scrap: 50, Alloy: 5 }, upgrades: { Rare: 1, Epic: 2 } }");
        Assert.True(JToken.DeepEquals(expected, saved), saved.ToString());
    }

    [Fact]
    public void PickUp_ThisLaunchsSessionIsReadBackByNameAndAnotherLaunchsIgnored()
    {
        Start();
        Play(Success, Resource("Crystals", 12), Upgrade(Rarity.Legendary));
        JObject saved = JObject.Parse(File.ReadAllText(SessionFile));
        // A file without "skins" reads as no skins; resources are matched by name, here in a game started anew.
        saved.Remove("skins");
        File.WriteAllText(SessionFile, saved.ToString());
        // StartGame makes new PlayerResource objects, so the saved 12 Crystals landing on the new
        // Crystals (index 2) shows that resources are matched by name; Skins = 3 is undone by
        // Reload's reset.
        GameManager.StartGame();
        Session.Current.Skins = 3;
        Reload();
        Assert.Equal((1, 1, 0), (Session.Current.Missions, Session.Current.Completed, Session.Current.Skins));
        Assert.Equal(12, Session.Current.Resources[Global.Instance.PlayerResources[2]]);
        Assert.Equal(1, Session.Current.Upgrades[Rarity.Legendary]);
        Assert.Contains("this session's 1 mission(s) picked up again", log.ToString());
        // With another launch value in the file, the next load ignores it and the mission count
        // stays 0.
        saved["launch"] = "1@0";
        File.WriteAllText(SessionFile, saved.ToString());
        Reload();
        Assert.Equal(0, Session.Current.Missions);
    }

    [Fact]
    public void Panel_FromTheSecondMissionOnTheSessionShowsUnderTheRewardsWithItsOutcome()
    {
        Start();
        MissionRewardsWindow window = Play(Success, new RewardInfo(Player.LocalPlayer.Character, 700), Resource("Scrap", 40), Upgrade(Rarity.Rare));
        // No panel after the session's first mission.
        Assert.Null(Panel(window));
        // Scrap adds to 40 + 2 = 42 and comes before Alloy, as in the game's resource order;
        // Legendary is listed before Rare.
        Play(Success, new RewardInfo(Player.LocalPlayer.Gear[0], 300), Resource("Alloy", 5), Resource("Scrap", 2), Upgrade(Rarity.Legendary), Upgrade(Rarity.Common, skin: true));
        Assert.Equal(new[]
        {
            "ALL 2 MISSIONS THIS SESSION", "Scrap", "+42", "Alloy", "+5",
            "UPGRADES  <color=#FFA126>1 LEGENDARY</color>  ·  <color=#408CFF>1 RARE</color>  ·  1 SKIN",
            "XP  +700 <size=70%><color=#B8C2CC>CHARACTER</color></size>  ·  +300 <size=70%><color=#B8C2CC>GEAR</color></size>",
        }, Texts(Panel(window)));
        // The outcome once a mission isn't done; the reused window has one panel.
        Play(Aborted);
        // Three missions, two successes and one abort, put the count of missions not done into the
        // heading.
        Assert.Equal("ALL 3 MISSIONS THIS SESSION <size=70%><color=#B8C2CC>(2 DONE, 1 NOT)</color></size>", Texts(Panel(window))[0]);
    }

    [Fact]
    public void TestScreen_F8InTheHubOrTheFileOpensASampleScreenThatIsNeverCounted()
    {
        Start("[Debug]\nTestKey = true");
        PressF8();
        MissionRewardsWindow window = Object.FindObjectOfType<MissionRewardsWindow>();
        // The sample screen has 5 resource cards and 3 upgrade cards.
        Assert.Equal(5, window.resourceParent.childCount);
        Assert.Equal(3, window.upgradeParent.childCount);
        Assert.Equal("ALL 3 MISSIONS THIS SESSION <size=70%><color=#B8C2CC>(2 DONE, 1 NOT)</color></size>", Texts(Panel(window))[0]);
        // Hiding the window and then creating the trigger file shows that the next frames reopen
        // the screen and delete the file, while the session stays at zero and no session file is
        // written.
        window.gameObject.SetActive(false);
        string file = Path.Combine(Paths.BepInExRootPath, "missionhaul-test.txt");
        File.WriteAllText(file, "");
        Frames();
        Assert.True(window.isActiveAndEnabled);
        Assert.False(File.Exists(file));
        Assert.Equal(0, Session.Current.Missions);
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public void TestScreen_OffOrOutsideTheGameOrTheHubOnlyLogsWhy()
    {
        Start();
        // With TestKey at its default of false, F8 logs nothing about the test screen; only after
        // TestKey is turned on does the missing PlayerLook give the in-game message.
        PlayerLook.Instance = null;
        PressF8();
        Assert.DoesNotContain("test screen", log.ToString());
        Plugin.TestKey.Value = true;
        PressF8();
        Assert.Contains("Mission Haul: the test screen works once you're in the game", log.ToString());
        PlayerLook.Instance = new PlayerLook();
        LevelData.IsHub = false;
        PressF8();
        Assert.Contains("Mission Haul: the test screen only opens in the hub", log.ToString());
        Assert.Null(Object.FindObjectOfType<MissionRewardsWindow>());
    }

    [Fact]
    public void LayoutLog_ThePanelsLayoutIsWrittenWhenItIsBuilt()
    {
        Start("[Debug]\nLogLayout = true");
        // Only the second mission brings a panel, so the logged layout is that one's, with its
        // single Epic upgrade.
        Play(Success, Resource("Scrap", 1), Resource("Spores", 1));
        Play(Success, Resource("Scrap", 1), Resource("Spores", 1), Upgrade(Rarity.Epic));
        Assert.Contains("Mission Haul layout (column space): rewards at (0.00, 0.00, 0.00), upgrades 1, bottom -180, item height 120, step 120", log.ToString());
    }

    [Fact]
    public void Settings_ShowTotalsAndShowSessionOffLeaveTheScreenAsTheGameMadeIt()
    {
        Start("[General]\nShowTotals = false\nShowSession = false");
        Play(Success, Resource("Scrap", 40));
        // With both settings off, the second mission's card is the plain "+40" and no panel is
        // added.
        MissionRewardsWindow window = Play(Success, Resource("Scrap", 40));
        Assert.Equal(new[] { "Scrap", "+40" }, Texts(window.resourceParent));
        Assert.Null(Panel(window));
    }

    [Fact]
    public void Totals_OnlyPlusCountUpsOnTheRewardScreenGetThem()
    {
        Start();
        MissionRewardsWindow window = Play(Success, Resource("Scrap", 40));
        ResourceUI card = window.resourceParent.GetChild(0).GetComponent<ResourceUI>();
        // A '-' count keeps the game's text without a balance line.
        card.SetCount(5, '-');
        Assert.Equal("-5", card.GetCount().text);
        // A card copied with no parent lies outside any reward window, so a '+' count there also
        // stays bare.
        ResourceUI loose = Object.Instantiate(window.resourceInfo, null);
        loose.Setup(Global.Instance.PlayerResources[0], 5, false, '+');
        Assert.Equal("+5", loose.GetCount().text);
    }
}
