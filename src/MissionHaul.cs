/*
 * A BepInEx plugin that uses Harmony patches to extend the mission reward window. A prefix on
 * SetRewards records the rewards into one session Tally and saves it as JSON in the cache folder.
 * The matching postfix clears any old session panel and, from the second mission on, starts the
 * panel coroutine. A postfix on ResourceUI.SetCount adds the player's current balance under each
 * '+' count on the reward screen. A debug trigger opens the window with sample rewards while
 * Session.Testing is set, so they are shown as a made-up tally and never recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;
namespace MissionHaul;

/// <summary>
/// Two additions to the mission reward screen: where each resource total stands now ("+40 -> 1226"), and what the whole session has earned.
/// Turn either off: ShowTotals / ShowSession = false.
/// </summary>
[BepInPlugin(Guid, Title, Version)]
[BepInProcess("Mycopunk.exe")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "galrezo.mycopunk.missionhaul";
    public const string Title = "Wren's Mission Haul";
    public const string Version = "0.1.1";

    internal static ManualLogSource Log;
    /// <summary>
    /// These are bound in Awake, and the other classes read each Value when it is used.
    /// </summary>
    internal static ConfigEntry<bool> ShowTotals, ShowSession, TestKey, LogLayout;

    Harmony harmony;
    /// <summary>
    /// Unscaled time before which the trigger file is not checked again.
    /// </summary>
    float nextFileCheck;

    void Awake()
    {
        // Log is set before patching and loading, since both log through it.
        Log = Logger;
        ShowTotals = Config.Bind("General", "ShowTotals", true,
            "On the mission reward screen, show where each resource stands now beside what you earned: \"+40 -> 1226\".");
        ShowSession = Config.Bind("General", "ShowSession", true,
            "On the mission reward screen, show what you've earned this session (since the game started) below this mission's rewards.");
        LogLayout = Config.Bind("Debug", "LogLayout", false,
            "Write where the reward screen's parts are to the BepInEx log (for fixing the layout).");
        TestKey = Config.Bind("Debug", "TestKey", false,
            "F8 in the hub opens the mission reward screen with sample rewards (never counted in your session). " +
            "(A file BepInEx\\missionhaul-test.txt does the same, for automated tests.)");
        harmony = new Harmony(Guid);
        // Applies every HarmonyPatch class in this assembly, here RecordMission and ShowTotal.
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Resource totals are only restored if Global.Instance already exists at this point.
        Session.Load();
        Log.LogInfo(Title + " " + Version + " loaded");
    }

    void OnDestroy() => harmony?.UnpatchSelf();

    void Update()
    {
        // Both the F8 key and the trigger file do nothing unless TestKey is on.
        if (!TestKey.Value) return;
        bool pressed = Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame;
        // The file is checked at most every half second and deleted on sight, so one file opens
        // the screen once; if deletion fails, it triggers again next check.
        if (Time.unscaledTime >= nextFileCheck)
        {
            nextFileCheck = Time.unscaledTime + 0.5f;
            string file = Path.Combine(Paths.BepInExRootPath, "missionhaul-test.txt");
            if (File.Exists(file))
            {
                try { File.Delete(file); } catch (Exception) { }
                pressed = true;
            }
        }
        if (pressed) OpenTestScreen();
    }

    /// <summary>Opens the reward screen in the hub with sample rewards. Not counted in this session.</summary>
    static void OpenTestScreen()
    {
        if (PlayerLook.Instance == null || GameManager.Instance == null || Global.Instance == null) { Log.LogInfo("Mission Haul: the test screen works once you're in the game"); return; }
        if (!LevelData.IsHub) { Log.LogInfo("Mission Haul: the test screen only opens in the hub"); return; }
        try
        {
            // Sample rewards: 1234 character XP, then up to five resources at 12 × count + 7, i.e.
            // 19, 31, 43, 55 and 67.
            var rewards = new List<RewardInfo> { new RewardInfo(Player.LocalPlayer.Character, 1234) };
            foreach (PlayerResource r in Global.Instance.PlayerResources.Take(5)) rewards.Add(new RewardInfo(r, 12 * rewards.Count + 7));
            // Gear XP is added only if the first gear's prefab is an IUpgradable.
            if (Player.LocalPlayer.Gear.Length > 0 && ((IUpgradable)Player.LocalPlayer.Gear[0]).Prefab is IUpgradable gearPrefab) rewards.Add(new RewardInfo(gearPrefab, 345));
            var upgrades = new List<UpgradeInstance>();
            // Takes up to three of the player's own non-null upgrades.
            PlayerData.QueryUpgrades(u => { if (upgrades.Count < 3 && u != null) upgrades.Add(u); });
            foreach (UpgradeInstance u in upgrades) rewards.Add(new RewardInfo(u));
            rewards.Sort();
            // Raised before SetRewards so Record skips these rewards and the postfix shows a
            // sample tally; finally lowers it again.
            Session.Testing = true;
            ((MissionRewardsWindow)GameManager.Instance.OpenPopupWindowFromPrefab(Global.Instance.MissionRewardsWindow, false, true))
                .SetRewards(Global.Instance.Missions[0], Global.Instance.DefaultMissionContainer, rewards, MissionManager.MissionState.Success, 0);
            Log.LogInfo("Mission Haul: test reward screen open (" + upgrades.Count + " of your upgrades shown)");
        }
        catch (Exception e) { Log.LogWarning("Mission Haul: the test screen didn't open: " + e); }
        finally { Session.Testing = false; }
    }
}

/// <summary>What a set of mission rewards added up to.</summary>
sealed class Tally
{
    public int Missions;
    /// <summary>
    /// Each Add counts one mission; any state other than Success or Failure counts as aborted.
    /// </summary>
    public int Completed, Failed, Aborted;
    public readonly Dictionary<PlayerResource, int> Resources = new Dictionary<PlayerResource, int>();
    /// <summary>
    /// Keyed by Rarity, so Add puts every non-skin upgrade reward into its rarity's count.
    /// </summary>
    public readonly SortedDictionary<Rarity, int> Upgrades = new SortedDictionary<Rarity, int>();   // SortedDictionary: least → most rare (Rarity's order)
    public int CharacterXP, GearXP, Skins;

    public void Add(List<RewardInfo> rewards, MissionManager.MissionState state)
    {
        // Add can be called on the same list more than once, and each call counts it again.
        Missions++;
        if (state == MissionManager.MissionState.Success) Completed++;
        else if (state == MissionManager.MissionState.Failure) Failed++;
        else Aborted++;
        foreach (RewardInfo reward in rewards)
        {
            // A reward matching more than one case goes to the first one; rewards of any other
            // type are ignored.
            switch (reward.reward)
            {
                case Character _: CharacterXP += reward.amount; break;
                case IUpgradable _: GearXP += reward.amount; break;
                // TryGetValue leaves had at 0 for a resource not yet seen.
                case PlayerResource resource: Resources.TryGetValue(resource, out int had); Resources[resource] = had + reward.amount; break;
                case UpgradeInstance upgrade:
                    // Skins are counted one per reward, with no rarity.
                    if (upgrade.Upgrade.IsSkin()) Skins++;
                    else { UpgradeData up = upgrade.Upgrade; Upgrades.TryGetValue(up.Rarity, out int n); Upgrades[up.Rarity] = n + 1; }
                    break;
            }
        }
    }
}

/// <summary>
/// The session: every reward screen this run (since the game started) adds up, shown under this mission's rewards.
/// Counted when the screen is asked for — not when the player takes the rewards — so skipping the count-up still counts.
/// Saved to a file, and picked up again only by this launch.
/// </summary>
static class Session
{
    static string FilePath => Path.Combine(Paths.CachePath, "missionhaul-session.json");

    public static bool Testing;   // the F8 test screen shows sample rewards and isn't counted
    /// <summary>
    /// The single running tally, filled by Record and Load.
    /// </summary>
    public static readonly Tally Current = new Tally();

    /// <summary>
    /// Counts the same rewards three times, two successes and one failure, so the test panel shows
    /// 3 missions and passes the two-mission threshold; a resource worth 19 shows 57.
    /// </summary>
    public static Tally Sample(List<RewardInfo> rewards)
    {
        var tally = new Tally();
        tally.Add(rewards, MissionManager.MissionState.Success);
        tally.Add(rewards, MissionManager.MissionState.Success);
        tally.Add(rewards, MissionManager.MissionState.Failure);
        return tally;
    }

    /// <summary>Unique per launch — two launches can't share a process id and start tick.</summary>
    static string Launch
    {
        // Process id plus start time in UTC ticks; Save writes it and Load compares it.
        get { System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess(); return p.Id + "@" + p.StartTime.ToUniversalTime().Ticks; }
    }

    /// <summary>Only rewards in the game's own reward buffer are counted, and never the test screen's.</summary>
    public static void Record(List<RewardInfo> rewards, MissionManager.MissionState state)
    {
        // A reference check: only the game's shared buffer list is counted, never another list
        // with the same contents.
        if (Testing || rewards == null || rewards != Global.rewardInfoBuffer) return;
        Current.Add(rewards, state);
        Plugin.Log.LogInfo("Mission Haul: mission " + Current.Missions + " (" + state + ") recorded");
        // Saves after every recorded mission, overwriting the whole file.
        Save();
    }

    static void Save()
    {
        try
        {
            // Resources are stored by object name and upgrades by Rarity enum name, since that is
            // how Load matches them.
            var file = new JObject
            {
                ["launch"] = Launch, ["missions"] = Current.Missions, ["completed"] = Current.Completed, ["failed"] = Current.Failed, ["aborted"] = Current.Aborted,
                ["characterXP"] = Current.CharacterXP, ["gearXP"] = Current.GearXP, ["skins"] = Current.Skins,
                ["resources"] = new JObject(Current.Resources.Select(r => new JProperty(r.Key.name, r.Value))),
                ["upgrades"] = new JObject(Current.Upgrades.Select(u => new JProperty(u.Key.ToString(), u.Value))),
            };
            File.WriteAllText(FilePath, file.ToString());
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mission Haul: couldn't save the session: " + e.Message); }
    }

    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            JObject file = JObject.Parse(File.ReadAllText(FilePath));
            // A file from another launch is ignored, leaving the tally empty.
            if ((string)file["launch"] != Launch) return;            // a game from before this launch
            Current.Missions = (int)file["missions"];
            Current.Completed = (int)file["completed"];
            Current.Failed = (int)file["failed"];
            Current.Aborted = (int)file["aborted"];
            Current.CharacterXP = (int)file["characterXP"];
            Current.GearXP = (int)file["gearXP"];
            // skins may be absent and then reads as 0; the other fields are cast directly and must
            // be present.
            Current.Skins = (int?)file["skins"] ?? 0;
            // Names are matched against the game's resource list, and unknown names are dropped.
            if (Global.Instance != null)
                foreach (JProperty r in ((JObject)file["resources"]).Properties())
                {
                    PlayerResource resource = Global.Instance.PlayerResources.FirstOrDefault(p => p != null && p.name == r.Name);
                    if (resource != null) Current.Resources[resource] = (int)r.Value;
                }
            foreach (JProperty u in ((JObject)file["upgrades"]).Properties())
                if (Enum.TryParse(u.Name, out Rarity rarity)) Current.Upgrades[rarity] = (int)u.Value;
            Plugin.Log.LogInfo("Mission Haul: this session's " + Current.Missions + " mission(s) picked up again");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mission Haul: couldn't read the saved session: " + e.Message); }
    }
}

/// <summary>Counts each mission's rewards into the session, and shows the session under the rewards once there's more than one mission in it.</summary>
[HarmonyPatch(typeof(MissionRewardsWindow), nameof(MissionRewardsWindow.SetRewards))]
static class RecordMission
{
    static void Prefix(List<RewardInfo> rewards, MissionManager.MissionState completed)
    {
        // Runs before the window's own SetRewards, so the postfix's session already includes this
        // mission.
        Session.Record(rewards, completed);
    }

    static void Postfix(MissionRewardsWindow __instance, List<RewardInfo> rewards)
    {
        SessionPanel.Remove(__instance);                          // the window is cached: a screen that doesn't need the lines doesn't get stale ones
        if (!Plugin.ShowSession.Value) return;
        // The test screen gets a fresh sample tally instead of the saved session.
        Tally session = Session.Testing ? Session.Sample(rewards) : Session.Current;
        // These counts tell Show how many cards to wait for.
        int resources = rewards.Count(r => r.reward is PlayerResource);
        int upgrades = rewards.Count(r => r.reward is UpgradeInstance);
        // The panel starts from the second mission, so a single mission never gets one.
        if (session.Missions >= 2) __instance.StartCoroutine(SessionPanel.Show(__instance, session, resources, upgrades));
    }
}

/// <summary>On the reward screen, each resource's count-up also shows the total it reaches.</summary>
[HarmonyPatch(typeof(ResourceUI), nameof(ResourceUI.SetCount))]
static class ShowTotal
{
    static void Postfix(ResourceUI __instance, int count, char prefix)
    {
        // Only '+' counts get a total, and never the session panel's own cards while they are
        // built.
        if (!Plugin.ShowTotals.Value || SessionPanel.Building || prefix != '+' || __instance.resource == null || PlayerData.Instance == null) return;
        if (__instance.GetComponentInParent<MissionRewardsWindow>() == null) return;     // only the reward screen's count-ups
        // The player's current amount of that resource, read each time the count is set.
        int balance = PlayerData.Instance.GetResource(__instance.resource);
        TextMeshProUGUI text = __instance.GetCount();
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.verticalAlignment = VerticalAlignmentOptions.Top;
        // A count of 40 and a balance of 1226 show "+40", with a smaller grey "→ 1226" below it.
        text.SetText("+" + count + "\n<size=70%><color=#B8C2CC>→ " + balance + "</color></size>");
    }
}
