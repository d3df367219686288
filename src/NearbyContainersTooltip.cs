/*
 * Builds tooltip text for the nearby-container buttons. ForStash shows a description and then, in
 * gold rich-text color, the counts and weight that a stash would move according to
 * NearbyStashManager's preview. ForStackAll shows its description followed by the number of
 * containers in range.
 */
using System;
using System.Globalization;
namespace VanillaInventoryPlus;

internal static class NearbyContainersTooltip
{
    internal static string ForStash()
    {
        var preview = NearbyStashManager.GetPreview(Player.m_localPlayer);
        // Clamps negative weights to zero and rounds to two decimals, with halves rounding away
        // from zero.
        var weight = Math.Round(Math.Max(0d, preview.Weight), 2, MidpointRounding.AwayFromZero);
        var weightText = preview.Weight > 0f
            ? "-" + (weight > 0d ? weight.ToString("0.##", CultureInfo.CurrentCulture) : preview.Weight.ToString("G", CultureInfo.CurrentCulture))
            : "0";
        return LocalizationManager.Translate("$vit_stash_nearby_desc") + "\n\n" +
               Format("$vit_containers_in_range", Yellow(preview.Containers)) + "\n" +
               Format("$vit_stash_preview_items", Yellow(preview.Items)) + "\n" +
               Format("$vit_stash_preview_weight", Yellow(weightText));
    }

    internal static string ForStackAll() => Build("$vit_stack_all_desc");

    private static string Format(string key, object value) =>
        string.Format(CultureInfo.CurrentCulture, LocalizationManager.Translate(key), value);

    /// <summary>
    /// Wraps the value in a rich-text color tag for gold; the value's own ToString is used, not the
    /// current culture.
    /// </summary>
    private static string Yellow(object value) => "<color=#FFD700>" + value + "</color>";

    private static string Build(string descriptionKey)
    {
        var nearby = NearbyStashManager.CountNearbyContainers(Player.m_localPlayer);
        return LocalizationManager.Translate(descriptionKey) + "\n" +
               string.Format(CultureInfo.CurrentCulture,
                   LocalizationManager.Translate("$vit_containers_in_range"), nearby);
    }
}
