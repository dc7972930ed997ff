/*
 * Loads UI layout and style numbers from a JSON resource embedded in the assembly into one shared
 * static instance, and declares a six-member glyph enum. Load must run before anything reads
 * UiTheme.Current, which stays null until then. Each call to Load replaces the instance with a
 * freshly deserialized one.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VanillaChestItemCategory {
    [DataContract]
    internal sealed class UiTheme {
        internal static UiTheme Current;
        /// <summary>
        /// Only members marked DataMember are read from the JSON. A key missing from the resource
        /// leaves its field at the default of 0.
        /// </summary>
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
        [DataMember] public float categoryCheckSize;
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
        [DataMember] public int listOverscan;

        internal static void Load() {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VanillaChestItemCategory.tokens.vanilla.json");
            var serializer = new DataContractJsonSerializer(typeof(UiTheme));
            // ReadObject builds the object without running a constructor, so no field initializer
            // applies. The finished result then replaces Current in a single assignment.
            Current = (UiTheme)serializer.ReadObject(stream);
        }
    }
}
namespace VanillaChestItemCategory {
    /// <summary>
    /// The members have no explicit values, so they are numbered in declaration order, from Box as
    /// 0 through Down as 5.
    /// </summary>
    internal enum PickerGlyphKind {
        Box,
        Check,
        Right,
        Left,
        Up,
        Down
    }
}
