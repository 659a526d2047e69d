// Stand-in for the game's own classes that the plugin uses, written from its calls. GameManager.StartGame builds a
// small world: six resources, one mission, the reward window, and a player in the hub with a character, one gear and
// four upgrades; MissionManager.EndMission ends a mission as the game does. Not the game: no levels and no play.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public class PlayerResource : Object { }
public class Mission : Object { }
public class MissionContainer { }

/// <summary>Least to most rare.</summary>
public enum Rarity { Common, Rare, Epic, Legendary }

public struct RarityData
{
    public string Name;
    public Color color;
}

public class UpgradeData
{
    public Rarity Rarity;
    public bool skin;

    public bool IsSkin() => skin;
}

public class UpgradeInstance
{
    public UpgradeData Upgrade;
}

public interface IUpgradable
{
    IUpgradable Prefab { get; }
}

public class Gear : IUpgradable
{
    public IUpgradable Prefab => this;
}

public class RewardInfo : IComparable<RewardInfo>
{
    public object reward;
    public int amount;

    public RewardInfo(object reward, int amount) { this.reward = reward; this.amount = amount; }
    public RewardInfo(UpgradeInstance upgrade) : this(upgrade, 1) { }

    /// <summary>The game's reward order: character XP, gear XP, resources in the game's order, then upgrades.</summary>
    public int CompareTo(RewardInfo other) => Order.CompareTo(other.Order);

    int Order => reward switch
    {
        Character _ => 0,
        IUpgradable _ => 1,
        PlayerResource resource => 2 + Array.IndexOf(Global.Instance.PlayerResources, resource),
        _ => int.MaxValue,
    };
}

public static class LevelData
{
    public static bool IsHub;
}

public class Global
{
    public static Global Instance;
    public static readonly List<RewardInfo> rewardInfoBuffer = new List<RewardInfo>();
    static readonly RarityData[] rarities =
    {
        new RarityData { Name = "Common", color = new Color(0.78f, 0.78f, 0.78f) },
        new RarityData { Name = "Rare", color = new Color(0.25f, 0.55f, 1f) },
        new RarityData { Name = "Epic", color = new Color(0.7f, 0.3f, 1f) },
        new RarityData { Name = "Legendary", color = new Color(1f, 0.63f, 0.15f) },
    };

    public PlayerResource[] PlayerResources;
    public Mission[] Missions;
    public MissionContainer DefaultMissionContainer;
    public MissionRewardsWindow MissionRewardsWindow;

    public static ref RarityData GetRarity(Rarity rarity) => ref rarities[(int)rarity];
}

public class PlayerData
{
    public static PlayerData Instance;
    readonly Dictionary<PlayerResource, int> resources = new Dictionary<PlayerResource, int>();
    readonly List<UpgradeInstance> upgrades = new List<UpgradeInstance>();

    public int GetResource(PlayerResource resource) => resources.TryGetValue(resource, out int count) ? count : 0;

    public static void QueryUpgrades(Action<UpgradeInstance> callback)
    {
        foreach (UpgradeInstance upgrade in Instance.upgrades) callback(upgrade);
    }

    internal void Add(RewardInfo reward)
    {
        if (reward.reward is PlayerResource resource) resources[resource] = GetResource(resource) + reward.amount;
        else if (reward.reward is UpgradeInstance upgrade) upgrades.Add(upgrade);
    }
}

public class MissionManager
{
    public enum MissionState { Success, Failure, Aborted }

    /// <summary>The rewards fill the game's reward buffer and go to the player; the reward window shows that buffer.</summary>
    public static void EndMission(MissionState state, IEnumerable<RewardInfo> rewards)
    {
        Global.rewardInfoBuffer.Clear();
        Global.rewardInfoBuffer.AddRange(rewards);
        Global.rewardInfoBuffer.Sort();
        foreach (RewardInfo reward in Global.rewardInfoBuffer) PlayerData.Instance.Add(reward);
        var window = (MissionRewardsWindow)GameManager.Instance.OpenPopupWindowFromPrefab(Global.Instance.MissionRewardsWindow, false, true);
        window.SetRewards(Global.Instance.Missions[0], Global.Instance.DefaultMissionContainer, Global.rewardInfoBuffer, state, 0);
    }
}

public class GameManager
{
    public static GameManager Instance;
    readonly Transform canvas = new GameObject("Canvas", typeof(RectTransform)).transform;
    readonly Dictionary<MonoBehaviour, MonoBehaviour> windows = new Dictionary<MonoBehaviour, MonoBehaviour>();

    /// <summary>Makes the window from the prefab the first time, then opens that same window again.</summary>
    public MonoBehaviour OpenPopupWindowFromPrefab(MonoBehaviour prefab, bool closeOthers, bool modal)
    {
        if (!windows.TryGetValue(prefab, out MonoBehaviour window)) windows[prefab] = window = Object.Instantiate(prefab, canvas);
        window.gameObject.SetActive(true);
        return window;
    }

    /// <summary>Starts the game anew, the last start's windows gone.</summary>
    public static void StartGame()
    {
        if (Instance != null) Object.Destroy(Instance.canvas.gameObject);
        Instance = new GameManager();
        Global.Instance = new Global
        {
            PlayerResources = new[] { "Scrap", "Spores", "Crystals", "Alloy", "Biomass", "Circuits" }.Select(n => new PlayerResource { name = n }).ToArray(),
            Missions = new[] { new Mission { name = "Salvage Run" } },
            DefaultMissionContainer = new MissionContainer(),
            MissionRewardsWindow = MissionRewardsWindow.Prefab(),
        };
        PlayerData.Instance = new PlayerData();
        foreach (PlayerResource resource in Global.Instance.PlayerResources) PlayerData.Instance.Add(new RewardInfo(resource, 1000));
        foreach (Rarity rarity in new[] { Rarity.Rare, Rarity.Common, Rarity.Legendary, Rarity.Epic })
            PlayerData.Instance.Add(new RewardInfo(new UpgradeInstance { Upgrade = new UpgradeData { Rarity = rarity } }));
        Player.LocalPlayer = new Player { Character = new Character(), Gear = new[] { new Gear() } };
        PlayerLook.Instance = new PlayerLook();
        LevelData.IsHub = true;
    }
}

public class ResourceUI : MonoBehaviour
{
    public PlayerResource resource;
    public TextMeshProUGUI nameText, countText;

    public void Setup(PlayerResource resource, int count, bool highlight, char prefix)
    {
        this.resource = resource;
        nameText.SetText(resource.name);
        SetCount(count, prefix);
    }

    // Not inlined, so that a Harmony patch on it holds in every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCount(int count, char prefix) => countText.SetText(prefix.ToString() + count);

    public TextMeshProUGUI GetCount() => countText;
}

/// <summary>A heading, the mission's text, and a column: resource cards over upgrade cards, shown one by one.</summary>
public class MissionRewardsWindow : MonoBehaviour
{
    public TextMeshProUGUI missionText;
    public RectTransform resourceParent, upgradeParent;
    public ResourceUI resourceInfo;

    public void SetRewards(Mission mission, MissionContainer container, List<RewardInfo> rewards, MissionManager.MissionState completed, int bonus)
    {
        foreach (Transform card in resourceParent) Destroy(card.gameObject);
        foreach (Transform card in upgradeParent) Destroy(card.gameObject);
        missionText.SetText(mission.name.ToUpperInvariant() + ": " + completed.ToString().ToUpperInvariant());
        var cards = new List<(GameObject card, ResourceUI resource, int amount)>();
        foreach (RewardInfo reward in rewards)
            if (reward.reward is PlayerResource resource)
            {
                ResourceUI card = Instantiate(resourceInfo, resourceParent);
                card.transform.localPosition = new Vector3(120f * (resourceParent.childCount - 1), 0f, 0f);
                card.Setup(resource, 0, true, '+');
                cards.Add((card.gameObject, card, reward.amount));
            }
            else if (reward.reward is UpgradeInstance upgrade)
            {
                GameObject card = Label(upgradeParent, "Upgrade", upgrade.Upgrade.IsSkin() ? "SKIN" : Global.GetRarity(upgrade.Upgrade.Rarity).Name.ToUpperInvariant(), 0f).gameObject;
                card.SetActive(false);
                cards.Add((card, null, 1));
            }
        StartCoroutine(Reveal(cards));
    }

    static IEnumerator Reveal(List<(GameObject card, ResourceUI resource, int amount)> cards)
    {
        foreach (var (card, resource, amount) in cards)
        {
            card.SetActive(true);
            for (int step = 1; step <= 10; step++)
            {
                resource?.SetCount(amount * step / 10, '+');
                yield return null;
            }
        }
    }

    internal static MissionRewardsWindow Prefab()
    {
        RectTransform root = Rect(null, "MissionRewardsWindow", 0f, 0f, 800f);
        root.gameObject.SetActive(false);
        var window = root.gameObject.AddComponent<MissionRewardsWindow>();
        Label(root, "Heading", "REWARDS", 300f);
        window.missionText = Label(root, "MissionText", "", 240f);
        RectTransform column = Rect(root, "Column", 0f, 100f, 600f);
        window.resourceParent = Rect(column, "Resources", 0f, 0f, 120f);
        window.upgradeParent = Rect(column, "Upgrades", 0f, -160f, 80f);
        RectTransform card = Rect(null, "ResourceInfo", 0f, 0f, 120f, 100f);
        card.gameObject.SetActive(false);
        window.resourceInfo = card.gameObject.AddComponent<ResourceUI>();
        window.resourceInfo.nameText = Label(card, "Name", "", 40f);
        window.resourceInfo.countText = Label(card, "Count", "", -20f);
        return window;
    }

    static RectTransform Rect(Transform parent, string name, float x, float y, float height, float width = 600f)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localPosition = new Vector3(x, y, 0f);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    static TextMeshProUGUI Label(Transform parent, string name, string text, float y)
    {
        TextMeshProUGUI label = Rect(parent, name, 0f, y, 40f).gameObject.AddComponent<TextMeshProUGUI>();
        label.SetText(text);
        return label;
    }
}

namespace Pigeon.Movement
{
    public class Character : IUpgradable
    {
        public IUpgradable Prefab => this;
    }

    public class Player
    {
        public static Player LocalPlayer;
        public Character Character;
        public Gear[] Gear;
    }

    public class PlayerLook
    {
        public static PlayerLook Instance;
    }
}
