/*
 * Computes pixel geometry for a batch panel. Constants fix the header, toolbar, settings page,
 * shortcut rows, and the deposit and gas table columns. The constructor derives the icon grid,
 * filter band, deposit viewport and window height from four inputs: the panel width, the filter
 * count, the requested row count and the screen height. Static helpers map scroll offsets to rows
 * and icon indices to positions, and pick a usable equipment slot from a bitmask. The
 * constructor's assignments depend on earlier ones, so Columns must come before the filter rows
 * and DepositTop before the heights.
 */
using System;
using UnityEngine;
namespace AutoMiner;

internal readonly struct BatchPanelLayout
{
    internal const float StandardWidth = 818f;
    internal const float SettingsWidth = 640f;
    internal const float SettingsColumnGap = 28f;
    internal const float SettingsBottomPadding = 24f;
    internal const int ShortcutRows = 3;
    internal const float ShortcutTop = 31f;
    internal const float ShortcutHeadingHeight = 22f;
    internal const float ShortcutHeadingGap = 4f;
    internal const float ShortcutButtonTop = 26f;
    internal const float ShortcutButtonHeight = 30f;
    internal const float ShortcutRowPitch = 62f;
    internal const float ShortcutHintTop = 225f;
    internal const float ShortcutHintHeight = 40f;
    internal const int PlacementCheckRows = 7;
    internal const float PlacementCheckTop = 27f;
    internal const float PlacementCheckPitch = 32f;
    internal const float PlacementCheckSize = 32f;
    /// <summary>
    /// Places the minimum-miner control just below the placement checks: 27 + 7 × 32 + 3 = 254. The
    /// slider then sits at 304 and the foundation hint at 354.
    /// </summary>
    internal const float MinimumMinerTop = PlacementCheckTop + PlacementCheckRows * PlacementCheckPitch + 3f;
    internal const float DepositRowsSliderTop = MinimumMinerTop + 50f;
    internal const int MinDepositRows = 4;
    internal const int DefaultDepositRows = 20;
    internal const int MaxDepositRows = 32;
    internal const float FoundationHintTop = DepositRowsSliderTop + 50f;
    internal const float FoundationHintHeight = 40f;
    /// <summary>
    /// Evaluates to 56 + 354 + 40 + 24 = 474, so the settings height follows any change to the row
    /// constants above.
    /// </summary>
    internal const float SettingsHeight = Header + FoundationHintTop + FoundationHintHeight + SettingsBottomPadding;
    internal const float CheckHelpGap = 5f, CheckHelpMaxWidth = 20f;
    internal const float PinHitSize = 24f, PinArtSize = 21f, CloseReserve = 80f;
    internal const float HeaderIconCenterY = 33f;
    internal const float GearSize = 32f;
    internal const float GearToPin = 33f;
    internal const float TextGearToPin = 81f;
    /// <summary>
    /// Evaluates to 32 + 81 = 113, the width MaxTitleWidth subtracts when header actions are shown.
    /// </summary>
    internal const float HeaderActionsWidth = GearSize + TextGearToPin;
    internal const float ShortcutInputLeft = 20f;
    internal const float ShortcutInputWidth = 120f;
    internal const float ShortcutResetLeft = ShortcutInputLeft + ShortcutInputWidth + 20f;
    internal const float ShortcutResetWidth = 80f;
    internal const float SettingsColumnWidth = 282f;
    internal const float SettingsSliderWidth = 225.6f;
    internal const float AllWidth = 44.8f;
    internal const float Side = 24f, Header = 56f;
    internal const float IconSize = 28f;
    internal const float IconPitch = 34f;
    internal const float IconStart = 54.8f;
    internal const int EquipmentCount = 3;
    internal const float EquipmentTop = 28f;
    internal const float EquipmentHeight = 36f;
    internal const float EquipmentLeft = 5f;
    internal const float BatchButtonLeft = 115f, BatchButtonWidth = 92f;
    internal const float DenseIconLeft = 221f, DenseButtonLeft = 253f;
    internal const float DenseButtonWidth = 152f;
    internal const float ToolbarTop = 70f;
    internal readonly float InnerWidth;
    internal readonly int Columns;
    internal const float DepositHeaderHeight = 26f;
    internal const float DepositRowPitch = 24f;
    internal const float DepositFooterGap = 8f, DepositSummaryEdge = 1f;
    internal const float DepositScrollbarSpace = 7f * 2;
    internal const float DepositFoldHeight = 20f, DepositFoldX = 3f, DepositFoldWidth = 18f;
    internal const float DepositTotalStart = 222f, DepositCoveredStart = 308f, DepositEquivalentStart = 412f;
    internal const float DepositHeaderFontSize = 12f, DepositHeaderGap = 4f, DepositNumberWidth = 52f;
    internal const float DepositLabelInset = 6f * 4f, DepositTextInset = 12f * 4f;
    internal const float DepositDetailIndent = 20f;
    internal const float DepositOrdinalStart = 4f, DepositOrdinalEnd = 40f;
    internal const float DepositNameFontSize = 14f;
    /// <summary>
    /// Name text stops 10 units before the total column, at 222 − 10 = 212.
    /// </summary>
    internal const float DepositNameGap = 10f, DepositNameEnd = DepositTotalStart - DepositNameGap;
    internal const float DepositSortWidth = 16f;
    internal const float DepositLocateWidth = DepositRowPitch - 2f;
    internal const float DepositLocateTemplateSize = 60f;
    /// <summary>
    /// Each sort glyph sits just past its column's right edge, e.g. 278 + 4 = 282 for totals. Const
    /// fields may refer to the End values declared below them.
    /// </summary>
    internal const float DepositTotalSortX = DepositTotalEnd + DepositHeaderGap;
    internal const float DepositCoveredSortX = DepositCoveredEnd + DepositHeaderGap;
    internal const float DepositEquivalentSortX = DepositEquivalentEnd + DepositHeaderGap;
    internal const float DepositTotalEnd = 278f;
    internal const float DepositCoveredEnd = 384f;
    internal const float DepositEquivalentEnd = 500f;
    /// <summary>
    /// The machines column starts at 412 + 122 = 534. The rate column starts 90 later at 624 and
    /// ends at 712.
    /// </summary>
    internal const float DepositMachinesStart = DepositEquivalentStart + 122f, DepositMachinesWidth = 76f;
    internal const float DepositMachineSlot = 32f, DepositMachineIcon = 18f, DepositMachineBadgeRight = 24f;
    internal const float DepositRateStart = DepositMachinesStart + 90f, DepositRateWidth = 88f;
    internal const float DepositRateEnd = DepositRateStart + DepositRateWidth;
    internal const float DepositLocateRight = 8f, DepositScreenMargin = 24f;
    internal const float GasNameX = 32f, GasNameEnd = 195f;
    internal const float GasBaseX = 208f, GasBaseEnd = GasBaseX + 86f;
    internal const float GasCollectorsX = 313f, GasCollectorsEnd = GasCollectorsX + 79f;
    internal const float GasFullX = 414f, GasFullEnd = GasFullX + 78f;
    internal const float GasStockX = 514f, GasStockEnd = GasStockX + 128f;
    internal const float GasRateX = 657f, GasRateEnd = GasRateX + 85f;
    internal readonly int DepositViewportRows;
    internal readonly float FilterHeight;
    internal readonly float DepositTop;
    internal readonly float DepositViewportHeight;
    internal readonly float SummaryTop;
    internal readonly float WindowHeight;
    /// <summary>
    /// Title space after the close reserve and, when actions is true, the gear and pin area. For an
    /// 818-wide window with the title at 20: 818 − 20 − 80 − 113 = 605.
    /// </summary>
    internal static float MaxTitleWidth(float windowWidth, float titleLeft, bool actions)
        => windowWidth - titleLeft - CloseReserve - (actions ? HeaderActionsWidth : 0f);
    internal BatchPanelLayout(float width, int filters, int maxRows = DefaultDepositRows, float screenHeight = 0f)
    {
        InnerWidth = width - DepositTextInset;
        // Counts how many icons fit when the last one needs only IconSize rather than a full
        // pitch. For width 818: inner 770, (770 − 54.8 + 34 − 28) / 34 = 21.2, so 21 columns. The
        // result is never below 1, which keeps the divisions below safe.
        Columns = Math.Max(1, (int)((InnerWidth - IconStart + IconPitch - IconSize) / IconPitch));
        // Ceiling division: 30 filters in 21 columns give 2 rows; 0 filters give 0 rows.
        int rows = (filters + Columns - 1) / Columns;
        // With no filters the band collapses to zero height; otherwise 2 rows give 2 × 34 + 20 =
        // 88.
        FilterHeight = rows == 0 ? 0f : rows * IconPitch + 20f;
        DepositTop = ToolbarTop + FilterHeight + 7f;
        // Everything except the deposit rows. With the 88-high band, DepositTop is 70 + 88 + 7 =
        // 165 and this is 56 + 165 + 26 + 8 + 80 = 335.
        float fixedHeight = Header + DepositTop + DepositHeaderHeight + DepositFooterGap + 8f * 10f;
        // The requested rows are first clamped to 4..32, then capped by what the screen fits. With
        // the default 20 rows and screen height 0 the cap is 32, so 20 rows are shown.
        DepositViewportRows = Math.Min(Math.Clamp(maxRows, MinDepositRows, MaxDepositRows), ScreenDepositRows(screenHeight, fixedHeight));
        DepositViewportHeight = DepositViewportRows * DepositRowPitch;
        // For the example: 165 + 26 + 480 + 8 = 679.
        SummaryTop = DepositTop + DepositHeaderHeight + DepositViewportHeight + DepositFooterGap;
        WindowHeight = fixedHeight + DepositViewportHeight;
    }
    /// <summary>
    /// The content is never shorter than the viewport, so a short list still fills the scroll area.
    /// 50 rows give 1200 against a 480 viewport.
    /// </summary>
    internal float DepositContentHeight(int count)
        => Math.Max(DepositViewportHeight, count * DepositRowPitch);
    /// <summary>
    /// A non-positive screen height means no limit and yields 32. For 1080 with 335 fixed: (1080 −
    /// 335 − 24) / 24 = 30.04, giving 30 rows, clamped to at least 1.
    /// </summary>
    internal static int ScreenDepositRows(float screenHeight, float windowWithoutRows)
    {
        return screenHeight > 0f
            ? Math.Clamp((int)((screenHeight - windowWithoutRows - DepositScreenMargin) / DepositRowPitch), 1, MaxDepositRows)
            : MaxDepositRows;
    }
    /// <summary>
    /// Converts the scroll offset to a row index, limited so the last page stays full. For scrollY
    /// 100, 50 rows and 20 visible: 100 / 24 = 4. When count ≤ visible the result is always 0.
    /// </summary>
    internal static int FirstDepositRow(float scrollY, int count, int visible)
        => Math.Clamp((int)(scrollY / DepositRowPitch), 0, Math.Max(0, count - visible));
    /// <summary>
    /// Row-major layout: with 21 columns, index 23 lands in column 2, giving x = 54.8 + 2 × 34 =
    /// 122.8.
    /// </summary>
    internal float IconX(int index) => IconStart + index % Columns * IconPitch;
    /// <summary>
    /// The same index 23 lands in row 1, giving y = 34 relative to the grid's top.
    /// </summary>
    internal float IconY(int index) => index / Columns * IconPitch;
    internal static float EquipmentX(int index) => EquipmentLeft + index * IconPitch;
    /// <summary>
    /// Bit i of mask marks slot i as available. Indices outside 0..2 are rejected before shifting,
    /// so mask 5 (binary 101) allows 0 and 2 but not 1.
    /// </summary>
    internal static bool EquipmentAvailable(int mask, int index)
        => index >= 0 && index < EquipmentCount && (mask & (1 << index)) != 0;
    /// <summary>
    /// Keeps the current slot if it is still available, otherwise falls back to the lowest
    /// available one. (1, 5) returns 0. Returns −1 when none of the low three bits is set.
    /// </summary>
    internal static int KeepOrChooseEquipment(int current, int available)
    {
        if (EquipmentAvailable(available, current)) return current;
        for (int i = 0; i < EquipmentCount; i++) if (EquipmentAvailable(available, i)) return i;
        return -1;
    }
    /// <summary>
    /// Slot 0 needs solid veins and slot 1 needs oil; slot 2 always has targets, and any other
    /// index never does.
    /// </summary>
    internal static bool EquipmentHasTargets(int index, bool solids, bool oil) => index switch
    { 0 => solids, 1 => oil, 2 => true, _ => false };
}
