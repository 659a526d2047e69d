// The start: it does the host's part. As BepInEx does, it adds the plugin to a GameObject before any scene; then the
// stand-in game starts, a keyboard is attached and the player is in the hub. Each line of standard input ends a
// mission ("success Scrap=40 xp=500 gear=200 upgrade=Epic skin"; also "failure" and "abort"), presses F8 ("f8"),
// moves the player ("away", "hub"), or unloads the plugin and loads it again ("reload"), as a plugin reloader does.
// Two seconds of frames follow, then the open reward window's texts are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using MissionHaul;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
GameManager.StartGame();
Keyboard.current = new Keyboard();
var states = new Dictionary<string, MissionManager.MissionState>
{
    ["success"] = MissionManager.MissionState.Success,
    ["failure"] = MissionManager.MissionState.Failure,
    ["abort"] = MissionManager.MissionState.Aborted,
};
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        if (words[0] == "reload")
        {
            Object.Destroy(plugin.gameObject);
            plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }
        else if (words[0] == "f8") Keyboard.current.f8Key.Press();
        else if (words[0] == "away" || words[0] == "hub") LevelData.IsHub = words[0] == "hub";
        else if (states.TryGetValue(words[0], out MissionManager.MissionState state)) MissionManager.EndMission(state, words.Skip(1).Select(Reward).ToList());
        else throw new FormatException("unknown word \"" + words[0] + "\"");
    }
    catch (FormatException e)
    {
        Console.WriteLine("skipped \"" + line + "\": " + e.Message);
        continue;
    }
    for (int frame = 0; frame < 120; frame++) Engine.Frame();
    MissionRewardsWindow window = Object.FindObjectOfType<MissionRewardsWindow>();
    if (window == null) continue;
    Console.WriteLine("--- reward window ---");
    foreach (TMP_Text text in window.GetComponentsInChildren<TMP_Text>(false)) Console.WriteLine("  " + text.text.Replace("\n", "\n  "));
}

static RewardInfo Reward(string word)
{
    string[] pair = word.Split('=', 2);
    string value = pair.Length > 1 ? pair[1] : "";
    switch (pair[0])
    {
        case "xp": return new RewardInfo(Player.LocalPlayer.Character, int.Parse(value));
        case "gear": return new RewardInfo(Player.LocalPlayer.Gear[0], int.Parse(value));
        case "skin": return new RewardInfo(new UpgradeInstance { Upgrade = new UpgradeData { skin = true } });
        case "upgrade":
            if (Enum.TryParse(value, true, out Rarity rarity) && Enum.IsDefined(rarity)) return new RewardInfo(new UpgradeInstance { Upgrade = new UpgradeData { Rarity = rarity } });
            throw new FormatException("unknown rarity \"" + value + "\"");
    }
    PlayerResource resource = Global.Instance.PlayerResources.FirstOrDefault(r => r.name.Equals(pair[0], StringComparison.OrdinalIgnoreCase))
        ?? throw new FormatException("unknown word or resource \"" + pair[0] + "\"");
    return new RewardInfo(resource, int.Parse(value));
}
