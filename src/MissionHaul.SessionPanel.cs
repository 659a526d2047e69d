/*
 * Adds a block beneath a mission reward window's own rewards that shows the totals from a Tally.
 * Show is a coroutine that waits up to 15 seconds for the expected resource and upgrade cards to
 * exist and be active. It then measures those cards in the local space of the resource list's
 * parent. From that it lays out a headline, a centred row of cloned resource cards, and text lines
 * for upgrades and XP. Building is raised only while the cloned cards are set up, and Remove
 * deletes any earlier panel by name because the window can be reused.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
namespace MissionHaul;

/// <summary>
/// The panel under the rewards: a headline with the session's mission count, a card per resource earned, and lines for upgrades and XP.
/// Built once the screen's own cards are all shown, and removed again when the window is reused.
/// </summary>
static class SessionPanel
{
    /// <summary>
    /// Remove finds panels only by this exact name, so the root object Build creates must keep it.
    /// </summary>
    const string PanelName = "MissionHaulSession";
    /// <summary>
    /// Build raises and lowers this around card setup, and Show also lowers it in its finally
    /// block, so an exception mid-build cannot leave it raised.
    /// </summary>
    public static bool Building;   // set while the panel's resource cards are set up, so their counts aren't given totals

    /// <summary>
    /// resources and upgrades are the numbers of cards to wait for; after the 15-second limit the
    /// panel is still built if the window is active.
    /// </summary>
    public static System.Collections.IEnumerator Show(MissionRewardsWindow window, Tally session, int resources, int upgrades)
    {
        // Time.unscaledDeltaTime is used, so the wait does not depend on Time.timeScale.
        float waited = 0f;
        while (waited < 15f && window != null && window.isActiveAndEnabled && !AllShown(window, resources, upgrades))
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        // One more frame passes after the cards appear, before their corners are read.
        yield return null;
        // If the window was destroyed or hidden during the wait, nothing is built.
        if (window == null || !window.isActiveAndEnabled) yield break;
        // A failed build is logged as a warning instead of ending the coroutine with an exception.
        try { Build(window, session); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Mission Haul: the session panel didn't build: " + e); }
        finally { Building = false; }
    }

    public static void Remove(MissionRewardsWindow window)
    {
        // Passing true also searches inactive children, so a panel under a hidden object is found
        // too.
        foreach (Transform t in window.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name == PanelName) Object.Destroy(t.gameObject);
    }

    static bool AllShown(MissionRewardsWindow window, int resources, int upgrades)
    {
        // Counts are checked first: with 3 resource rewards but only 2 cards so far, the wait goes
        // on; then every child present must be active.
        if (window.resourceParent.childCount < resources || window.upgradeParent.childCount < upgrades) return false;
        foreach (Transform child in window.resourceParent)
            if (!child.gameObject.activeSelf) return false;
        foreach (Transform child in window.upgradeParent)
            if (!child.gameObject.activeSelf) return false;
        return true;
    }

    static void Build(MissionRewardsWindow window, Tally session)
    {
        RectTransform resources = window.resourceParent;
        RectTransform upgrades = window.upgradeParent;
        // All measurements are converted into this column's local space, since the panel is
        // parented to the column and is positioned in it.
        RectTransform column = (RectTransform)resources.parent;
        var corners = new Vector3[4];
        // bottom starts at float.MaxValue, which means no active card was found.
        float bottom = float.MaxValue, itemHeight = 0f, step = 0f;
        // Corner 0 is bottom-left and corner 1 is top-left, so bottom becomes the lowest card edge
        // across both lists, and itemHeight the tallest resource card.
        foreach (RectTransform parent in new[] { resources, upgrades })
            foreach (RectTransform card in parent)
            {
                if (!card.gameObject.activeInHierarchy) continue;
                card.GetWorldCorners(corners);
                Vector3 low = column.InverseTransformPoint(corners[0]);
                Vector3 high = column.InverseTransformPoint(corners[1]);
                bottom = Mathf.Min(bottom, low.y);
                if (parent == resources) itemHeight = Mathf.Max(itemHeight, high.y - low.y);
            }
        // step is the horizontal distance between the first two resource cards, e.g. x of 100 and
        // 260 gives 160.
        if (resources.childCount > 1)
            step = Mathf.Abs(column.InverseTransformPoint(resources.GetChild(1).position).x - column.InverseTransformPoint(resources.GetChild(0).position).x);
        Vector3 origin = column.InverseTransformPoint(resources.position);
        // With no active cards, the resource list's own bottom edge is used instead.
        if (bottom == float.MaxValue)
        {
            resources.GetWorldCorners(corners);
            bottom = column.InverseTransformPoint(corners[0]).y;
        }
        // Fallbacks: the list's height for the card height, and 1.2 card heights for the step.
        if (itemHeight <= 0f) itemHeight = resources.rect.height;
        if (step <= 0f) step = itemHeight * 1.2f;
        if (Plugin.LogLayout.Value)
            Plugin.Log.LogInfo(string.Format("Mission Haul layout (column space): rewards at {0}, upgrades {1}, bottom {2}, item height {3}, step {4}",
                origin, upgrades.childCount, bottom, itemHeight, step));

        RectTransform panel = new GameObject(PanelName, typeof(RectTransform)).GetComponent<RectTransform>();
        panel.SetParent(column, false);
        panel.localRotation = Quaternion.identity;
        panel.localScale = Vector3.one;
        // With bottom -300 and itemHeight 80, the panel sits at y = -420, aligned in x with the
        // resource list.
        panel.localPosition = new Vector3(origin.x, bottom - itemHeight * 1.5f, 0f);
        float rowHeight = itemHeight, spacing = step * 1.15f;
        // Borrows the font of a label reading "REWARDS" (trimmed, any case), or the mission text
        // if none exists.
        TMP_Text style = window.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.text.Trim().ToUpperInvariant() == "REWARDS") ?? window.missionText;

        // y runs downward from the panel's origin; each text line and the card row lower it.
        float y = 0f;
        // The suffix only appears when a mission failed or was aborted: 5 missions with 1 failed
        // and 1 aborted give "(3 DONE, 2 NOT)".
        string outcome = session.Failed + session.Aborted == 0 ? ""
            : string.Format(" <size=70%><color=#B8C2CC>({0} DONE, {1} NOT)</color></size>", session.Completed, session.Failed + session.Aborted);
        Text(panel, style, string.Format("ALL {0} MISSIONS THIS SESSION", session.Missions) + outcome, 1f, ref y);
        y -= rowHeight * 0.35f;

        // Keeps positive amounts only and orders them as the game's resource list does; a resource
        // not in that list gets index -1 and sorts first.
        List<KeyValuePair<PlayerResource, int>> earned = session.Resources.Where(r => r.Value > 0)
            .OrderBy(r => System.Array.IndexOf(Global.Instance.PlayerResources, r.Key)).ToList();
        if (earned.Count > 0)
        {
            Building = true;
            for (int i = 0; i < earned.Count; i++)
            {
                // Clones the window's resourceInfo card into the panel and activates it, as the
                // template may be inactive.
                ResourceUI card = Object.Instantiate(window.resourceInfo, panel);
                card.gameObject.SetActive(true);
                // Building is true here, so the totals patch leaves these counts as plain "+n".
                card.Setup(earned[i].Key, earned[i].Value, false, '+');
                var rect = (RectTransform)card.transform;
                rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 1f);
                // Centres the row: with 3 cards and spacing 100, x is -100, 0 and 100.
                rect.localPosition = new Vector3((i - (earned.Count - 1) * 0.5f) * spacing, y - rowHeight * 0.5f, 0f);
            }
            Building = false;
            // Leaves 2.6 row heights for the cards before the text lines.
            y -= rowHeight * 2.6f;
        }

        var lines = new List<string>();
        // The line appears when there are skins even without upgrades; reversing the
        // SortedDictionary puts the rarest first, and skins come last.
        if (session.Upgrades.Count > 0 || session.Skins > 0)
            lines.Add("UPGRADES  " + string.Join("  ·  ", session.Upgrades.Reverse().Select(u =>
            {
                // Each entry is the count followed by the rarity name in capitals, tinted with
                // that rarity's colour as hex RGB.
                ref RarityData rarity = ref Global.GetRarity(u.Key);
                return string.Format("<color=#{0}>{1} {2}</color>", ColorUtility.ToHtmlStringRGB(rarity.color), u.Value, rarity.Name.ToUpperInvariant());
            }).Concat(session.Skins > 0 ? new[] { string.Format("{0} {1}", session.Skins, session.Skins == 1 ? "SKIN" : "SKINS") } : new string[0])));
        // N0 gives group separators and no decimals, following the current culture.
        if (session.CharacterXP + session.GearXP > 0)
            lines.Add(string.Format("XP  +{0:N0} <size=70%><color=#B8C2CC>CHARACTER</color></size>  ·  +{1:N0} <size=70%><color=#B8C2CC>GEAR</color></size>",
                session.CharacterXP, session.GearXP));
        // Extra lines are drawn at 70% of the style's font size.
        foreach (string line in lines) Text(panel, style, line, 0.7f, ref y);
    }

    /// <summary>Adds a centred line of text in the style of <paramref name="style"/> at <paramref name="y"/>, and moves <paramref name="y"/> below it.</summary>
    static void Text(RectTransform panel, TMP_Text style, string text, float scale, ref float y)
    {
        // Each line is its own child object of the panel.
        var line = new GameObject("Line", typeof(RectTransform));
        line.transform.SetParent(panel, false);
        TextMeshProUGUI label = line.AddComponent<TextMeshProUGUI>();
        label.font = style.font;
        label.fontSharedMaterial = style.fontSharedMaterial;
        // Font and material are copied from the style label and the size is scaled; the colour is
        // always white.
        label.fontSize = style.fontSize * scale;
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Top;
        // With no wrapping and overflow allowed, long lines are neither wrapped nor cut at the
        // 1200-wide box.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;
        label.SetText(text);
        var rect = (RectTransform)line.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 1f);
        // The box is anchored to the panel's top centre and is 1.4 font sizes tall.
        rect.sizeDelta = new Vector2(1200f, label.fontSize * 1.4f);
        rect.localPosition = new Vector3(0f, y, 0f);
        // Moves down 1.5 font sizes: a 36-point style at scale 0.7 is 25.2, so y drops by 37.8.
        y -= label.fontSize * 1.5f;
    }
}
