/*
 * Holds UI sizes, spacings, opacities, tint channels, counts and millisecond timings, read from a
 * JSON resource embedded in the assembly. Load deserializes that resource into a new instance and
 * publishes it through the static Current field. Code that reads Current must therefore run after
 * Load. Values are plain public fields, so any holder of the instance can change them for all
 * later readers.
 */
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace VanillaChestItemCategory;

/// <summary>
/// DataContract makes serialization opt-in, so only DataMember fields are read, and each JSON key
/// must match its field name exactly, including case.
/// </summary>
[DataContract]
sealed class UiTheme
{
    /// <summary>
    /// The one shared instance; null until Load runs, and each Load call replaces the whole object
    /// rather than updating the old one.
    /// </summary>
    internal static UiTheme Current;

    [DataMember] public float panelWidth;
    [DataMember] public float panelHeight;
    [DataMember] public float padding;
    [DataMember] public float gap;
    [DataMember] public float controlHeight;
    [DataMember] public float titleSize;
    [DataMember] public float bodySize;
    [DataMember] public float buttonWidth;
    [DataMember] public float requestTimeout;
    [DataMember] public float scrollSensitivity;
    [DataMember] public float headerButtonSize;
    [DataMember] public float headerButtonGap;
    [DataMember] public float headerIconSize;
    [DataMember] public float headerIconStroke;
    [DataMember] public float listRowHeight;
    [DataMember] public float listRowGap;
    [DataMember] public float listRowPadding;
    [DataMember] public float listIconSize;
    [DataMember] public float listHeaderHeight;
    [DataMember] public float transferButtonSize;
    [DataMember] public float categoryCheckTextScale;
    [DataMember] public float scrollbarWidth;
    [DataMember] public float scrollbarGap;
    [DataMember] public float scrollTrackOpacity;
    [DataMember] public float scrollHandleOpacity;
    [DataMember] public float selectionOutline;
    [DataMember] public float rowOpacity;
    [DataMember] public float rowHoverOpacity;
    [DataMember] public float rowSelectedOpacity;
    [DataMember] public float rowPressedOpacity;
    [DataMember] public float rowDisabledOpacity;
    [DataMember] public float listSurfaceOpacity;
    [DataMember] public float listSurfaceShade;
    [DataMember] public float checkboxShade;
    [DataMember] public float checkboxOpacity;
    [DataMember] public float scrollArrowIconRatio;
    [DataMember] public float tooltipCursorOffsetX;
    [DataMember] public float tooltipCursorOffsetY;
    [DataMember] public float hoverIconTextScale;
    [DataMember] public float hoverIconGapRatio;
    [DataMember] public float itemTextSize;
    [DataMember] public float actionTintR;
    [DataMember] public float actionTintG;
    [DataMember] public float actionTintB;
    [DataMember] public float toggleFrameShade;
    [DataMember] public float toggleDotRatio;
    [DataMember] public float listCaptionSize;
    [DataMember] public int listOverscan;
    [DataMember] public int hoverIconResolution;
    [DataMember] public int toggleSides;
    [DataMember] public int scrollHoldDelayMs;
    [DataMember] public int scrollHoldIntervalMs;

    /// <summary>
    /// DataContractJsonSerializer builds the object without running a constructor, so any field
    /// absent from the JSON stays 0.
    /// </summary>
    internal static void Load()
    {
        // GetManifestResourceStream returns null when no resource has this exact name, and
        // ReadObject then throws instead of leaving Current as it was.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("VanillaChestItemCategory.tokens.vanilla.json"))
            Current = (UiTheme)new DataContractJsonSerializer(typeof(UiTheme)).ReadObject(s);
    }
}
