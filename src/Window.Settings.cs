/*
 * Builds the settings window's two columns: shortcut entries cloned from the game's key-binding
 * prefab on the left, and checkboxes and sliders bound to BepInEx config entries on the right.
 * Each control registers a delegate in configSync, and UpdateSettings runs them all with the
 * editable flag, refreshing shown values from the config entries and enabling or disabling input.
 * Shortcut capture goes through one ShortcutRecorder shared by all three entries. Clicks count
 * only while the window is open, the application has focus and no message box is shown.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace AutoMiner;

internal sealed partial class NativePanel {
    private sealed partial class Window {
        /// <summary>
        /// Right column for placement options and left column for shortcuts, both 282 px wide
        /// inside the body.
        /// </summary>
        private RectTransform options, keys;
        /// <summary>
        /// Fills the settings body. The recorder must exist before the shortcut rows, whose
        /// handlers and sync delegates use it.
        /// </summary>
        private void BuildSettings() {
            options = Box(body, "placement-settings", 310, 0,
                282, 394);
            keys = Box(body, "shortcut-settings", 0, 0,
                282, 394);
            // The divider sits at x 296, between the shortcut column ending at 282 and the options
            // column starting at 310.
            Paint(Box(body, "column-divider", 296, 3,
                1, 391), new(1, 1, 1, .13f));
            Label(keys, L("快捷键", "Shortcuts"), 17, Ink, 0, 0, 282, Left);
            Label(options, L("铺设设置", "Placement settings"), 17, Ink,
                0, 0, 282, Left);
            // A zero-size, disabled InputField whose GameObject is handed to the recorder.
            var focus = Box(keys, "shortcut-focus", 0, 0, 0, 0).gameObject.AddComponent<InputField>();
            focus.enabled = false;
            // The recorder receives the three shortcut entries the rows below edit.
            recorder = new(focus.gameObject, new[] { AutoMinerPlugin.PanelKeyEntry,
                AutoMinerPlugin.PlaceKeyEntry, AutoMinerPlugin.RotateKeyEntry });
            Shortcut(L("打开或关闭面板", "Toggle panel"), AutoMinerPlugin.PanelKeyEntry,
                ShortcutInput.PanelDefault, 31);
            Shortcut(L("自动铺设", "Automatic placement"), AutoMinerPlugin.PlaceKeyEntry,
                ShortcutInput.PlaceDefault, 93);
            Shortcut(L("旋转萃取站", "Rotate extractor"), AutoMinerPlugin.RotateKeyEntry,
                ShortcutInput.RotateDefault, 155);
            var instructions = Label(keys, "", 13, Hint, 0, 225,
                282, 40, TextAnchor.UpperLeft);
            // Shows the recorder's message when it has one and the default instructions otherwise,
            // refreshed on each UpdateSettings.
            configSync.Add(_ => TextIs(instructions, recorder.Message
                ?? L("点击录入框后按键盘键、鼠标中键或侧键；Esc 取消。",
                    "Click to bind a key, middle mouse, or side button; Esc cancels.")));

            // Checkboxes are stacked 32 px apart from 27 down; the restore option also gets a help
            // button.
            Check(L("自动铺地基", "Automatic foundation"), AutoMinerPlugin.FoundationEnabledEntry, 27);
            Check(L("单点允许范围外铺设", "Allow distant single-site placement"),
                AutoMinerPlugin.AllowOutsideRangeEntry, 59);
            Check(L("单点允许拆旧", "Allow single-site replacement"),
                AutoMinerPlugin.ReplaceExistingEntry, 91);
            Check(L("批量允许拆旧", "Allow batch replacement"),
                AutoMinerPlugin.PlanetReplaceEntry, 123);
            Check(L("启用更密小矿机覆盖", "Denser small-miner coverage"),
                AutoMinerPlugin.DenseSmallEntry, 155);
            Check(L("允许恢复掩埋矿物", "Restore buried veins"),
                AutoMinerPlugin.RestoreBuriedEntry, 187,
                L("单点铺矿时恢复所选矿簇中符合条件的掩埋矿脉。跳过被建筑或黑雾基地占用的位置，不会主动掩埋矿脉。",
                    "Restores eligible buried veins in the deposit selected for single-site placement. Skips buildings and Dark Fog bases and never buries veins."));
            Check(L("诊断日志", "Diagnostic logging"), AutoMinerPlugin.SearchLogEntry, 219);
            // Slider ranges: 1 to 15 veins per small miner and 4 to 32 list rows.
            Slider(L("小矿机最低矿脉数", "Minimum veins per small miner"),
                AutoMinerPlugin.SmallMinimumEntry, 1, 15, 254);
            Slider(L("矿簇列表固定行数", "Deposit list rows"), AutoMinerPlugin.MaxDepositRowsEntry,
                4, 32,
                304);
            Label(options, L("自动地基沿用原版地形改造的样式和颜色。", "Automatic foundation follows the terrain tool's style and color."),
                13, Hint, 0, 354,
                282, 40, TextAnchor.UpperLeft);
            // Reapplies the settings height after all controls are built.
            root.sizeDelta = new(width,
                474);
        }
        /// <summary>
        /// Runs every sync delegate in registration order with the same editable flag.
        /// </summary>
        internal void UpdateSettings(bool editable) {
            foreach (var sync in configSync) sync(editable);
        }

        /// <summary>
        /// Turns a cloned game key entry into one shortcut row: the bind button starts or cancels
        /// capture for this setting, and the reset button stores the given default through the
        /// recorder.
        /// </summary>
        private void Shortcut(string name, ConfigEntry<KeyboardShortcut> setting,
            KeyboardShortcut baseline, float top) {
            var template = UIRoot.instance?.optionWindow?.entryPrefab;
            if (template is null) throw new InvalidOperationException("Missing native shortcut prefab.");
            var source = UnityEngine.Object.Instantiate(template, keys, false);
            var entryRect = (RectTransform)source.transform;
            var nameText = source.functionText;
            var keyText = source.keyText;
            var input = source.setTheKeyInput;
            UIButton bind = source.inputUIButton, resetButton = source.setDefaultUIButton;
            var none = source.setNoneKeyUIButton;
            var modeToggle = source.setTheKeyToggle;
            Text waiting = source.waitingText;
            // The checks cover every reference used below and the expected parent structure, so a
            // changed prefab fails clearly instead of producing a broken row.
            if (nameText == null || keyText == null || input == null || bind == null
                || resetButton == null || waiting == null || !(bind.transform.parent is RectTransform offsetHolder)
                || offsetHolder.parent != entryRect || resetButton.transform.parent != entryRect) {
                throw new InvalidOperationException("Unexpected native shortcut hierarchy.");
            }
            var conflict = source.conflictText;
            // Removes the entry's own script after its references are read, so the game's
            // key-binding logic does not run on this row; its child objects remain.
            DestroyImmediate(source);
            foreach (var localizer in entryRect.GetComponentsInChildren<Localizer>(true))
                DestroyImmediate(localizer);
            entryRect.name = "shortcut-entry";
            // Each row is 62 px high; rows are placed at 31, 93 and 155.
            Place(entryRect, 0, top, 282, 62);
            if (none != null) none.gameObject.SetActive(false);
            if (modeToggle != null) modeToggle.gameObject.SetActive(false);
            if (conflict != null) conflict.gameObject.SetActive(false);
            // The cloned input field is disabled and its text hidden; the waiting text shows the
            // key instead.
            input.enabled = false;
            input.transform.Find("focus")?.gameObject.SetActive(false);
            if (input.textComponent != null) input.textComponent.gameObject.SetActive(false);
            Place(offsetHolder, 20, 26, 120, 30);
            Place((RectTransform)resetButton.transform, 160, 26, 80, 30);
            keyText.gameObject.SetActive(false);
            if (nameText.transform != entryRect)
                Place(nameText.rectTransform, 0, 0, 282, 22);
            StyleText(nameText, name, TextAnchor.UpperLeft, 17);
            var reset = resetButton.GetComponentInChildren<Text>(true);
            if (reset != null) StyleText(reset, L("设为默认", "Reset"),
                TextAnchor.MiddleCenter, 14);
            // The waiting text is reused as the key display, fitting between 10 and 14 points.
            Place(waiting.rectTransform, 4, 0, 112, 30);
            StyleText(waiting, AutoMinerPlugin.FormatKey(setting.Value),
                TextAnchor.MiddleCenter, 14);
            waiting.resizeTextForBestFit = true;
            waiting.resizeTextMinSize = 10; waiting.resizeTextMaxSize = 14;
            waiting.gameObject.SetActive(true);
            // The bind image must receive raycasts for clicks to reach the button; the sync
            // delegate switches that with the editable flag.
            var hit = bind.GetComponent<Image>();
            if (hit == null) throw new InvalidOperationException("Missing native shortcut input image.");
            hit.raycastTarget = true;
            // Clearing input and event receivers detaches the clones from the game's key-binding
            // handling.
            bind.input = null; bind.eventReceiver = null;
            resetButton.input = null; resetButton.eventReceiver = null;
            var resetSelectable = (resetButton.button != null
                ? resetButton.button
                : resetButton.GetComponent<Button>());
            if (resetSelectable != null) {
                resetButton.button = resetSelectable;
                resetSelectable.onClick = new();
                resetSelectable.navigation = new() { mode = Navigation.Mode.None };
            }

            // Updated by the sync delegate, so clicks are ignored until the first UpdateSettings
            // and whenever a batch is running.
            bool canEdit = false;
            bool CanClick() => canEdit && active && Application.isFocused
                && UIMessageBox.activeCount == 0;
            // A second click on the row being captured cancels the capture instead of restarting
            // it.
            bind.onClick += _ => {
                if (!CanClick()) return;
                if (recorder.IsRecording(setting)) recorder.Cancel(); else recorder.Begin(setting);
            };
            resetButton.onClick += _ => { if (CanClick()) recorder.Set(setting, baseline); };
            offsetHolder.gameObject.SetActive(true);
            bind.gameObject.SetActive(true);
            resetButton.gameObject.SetActive(true);
            entryRect.gameObject.SetActive(true);
            // While this setting is being captured the row shows the recorder's live display;
            // otherwise it shows the stored shortcut.
            configSync.Add(editable => {
                canEdit = editable;
                hit.raycastTarget = editable;
                bool recording = recorder.IsRecording(setting);
                TextIs(waiting, recording ? recorder.Display
                    : AutoMinerPlugin.FormatKey(setting.Value));
                State(bind, editable, false); State(resetButton, editable, false);
            });
        }

        private void StyleText(Text text, string caption, TextAnchor alignment, int size) {
            text.font = font; text.fontSize = size; text.text = caption;
            text.alignment = alignment; text.supportRichText = false;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Turns a cloned build-menu checkbox into a toggle for one bool setting, optionally
        /// followed by a help button.
        /// </summary>
        private void Check(string name, ConfigEntry<bool> setting, float top, string help = null) {
            var source = game.buildMenu?.uxFacilityCheck;
            if (source is null) throw new InvalidOperationException("Missing native checkbox prefab.");
            var check = UnityEngine.Object.Instantiate(source, options, false);
            var rect = (RectTransform)check.transform;
            var outline = check.GetComponent<Image>();
            var mark = rect.Find("checked")?.GetComponent<Image>();
            var label = rect.Find("text")?.GetComponent<Text>();
            if (outline == null || mark == null || label == null)
                throw new InvalidOperationException("Unexpected native checkbox hierarchy.");
            foreach (var localizer in check.GetComponentsInChildren<Localizer>(true))
                DestroyImmediate(localizer);
            const float CheckControlSize = 32;
            const float HelpGap = 5;
            const int LabelSize = 15;
            Place(rect, 0, top, CheckControlSize, CheckControlSize);
            Place(mark.rectTransform, 0, 0, CheckControlSize, CheckControlSize);
            mark.gameObject.SetActive(true);
            mark.raycastTarget = false;
            outline.enabled = true;
            label.gameObject.SetActive(true);
            label.text = name;
            label.fontSize = LabelSize;
            label.fontStyle = FontStyle.Normal;
            label.alignment = TextAnchor.MiddleLeft;
            label.resizeTextForBestFit = false;
            label.SetLayoutDirty();
            // The label is measured at full size and may use at most 282 minus the 32 px box minus
            // 25 px for help. Example: with help the limit is 225 px; a wider label switches to
            // best fit between 11 and 15 points.
            float measured = Mathf.Ceil(label.preferredWidth) + 1;
            float tipWidth = help != null ? 25 : 0;
            float labelWidth = Mathf.Min(282 - CheckControlSize - tipWidth,
                measured);
            if (measured > labelWidth) {
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 11; label.resizeTextMaxSize = LabelSize;
            }
            Place(label.rectTransform, CheckControlSize, (CheckControlSize - 26) / 2,
                labelWidth, 26);
            // The help button sits 5 px after the label's used width, not at a fixed column.
            if (help != null) AddChoiceHelp(name, help, CheckControlSize + labelWidth + HelpGap, top);
            check.eventReceiver = null;
            // The clone's tooltip and highlight are cleared before Init.
            check.tips = default;
            check.highlighted = false;
            check.Init();
            if (check.button != null) {
                check.button.onClick = new();
                check.button.navigation = new() { mode = Navigation.Mode.None };
            }
            // Flips the setting and its mark at once; a disabled checkbox or a click outside the
            // usual conditions does nothing.
            check.onClick += _ => {
                if (!check.enabled || !active || !Application.isFocused
                    || UIMessageBox.activeCount != 0) return;
                setting.Value = !setting.Value;
                mark.enabled = setting.Value;
            };
            check.gameObject.SetActive(true);
            check.MReset();
            // Shows the stored value each sync, so a change made elsewhere is reflected; the
            // enabled state is touched only when the editable flag changes.
            configSync.Add(editable => {
                mark.enabled = setting.Value;
                outline.raycastTarget = label.raycastTarget = editable;
                if (check.enabled == editable) return;
                check.enabled = editable;
                if (check.button != null) check.button.interactable = editable;
                if (editable) check.MReset(); else check.RefreshTransitionsImmediately();
            });
        }

        /// <summary>
        /// Adds a help button cloned from the galaxy-select sandbox tip button, vertically centered
        /// on the 32 px checkbox row.
        /// </summary>
        private void AddChoiceHelp(string title, string content, float x, float top) {
            var prefab = UIRoot.instance?.galaxySelect?.sandboxToggle?.transform.parent?.Find("tip-button");
            var tip = prefab != null ? prefab.GetComponent<UIButton>() : null;
            // Without the template only a warning is logged; the checkbox itself still works.
            if (tip == null) { AutoMinerPlugin.Warn("Missing native sandbox help icon; buried-vein settings remain available."); return; }
            var button = UnityEngine.Object.Instantiate(tip, options, false);
            button.name = "restore-buried-help";
            var rect = (RectTransform)button.transform;
            var size = rect.sizeDelta;
            // Centered on the row: a 20 px high button at row top 187 is placed at 193.
            Place(rect, x, top + (32 - size.y) / 2,
                size.x, size.y);
            button.eventReceiver = null; button.highlighted = false;
            button.tips.topLevel = true;
            button.tips.tipTitle = title; button.tips.tipText = content;
            foreach (var localizer in button.GetComponentsInChildren<Localizer>(true))
                DestroyImmediate(localizer);
            button.Init();
            if (button.button != null) {
                button.button.onClick = new();
                button.button.navigation = new() { mode = Navigation.Mode.None };
            }
            button.gameObject.SetActive(true);
            button.UpdateTip();
        }

        /// <summary>
        /// Adds a labeled whole-number slider cloned from the options window's audio volume
        /// control, writing rounded values straight into the setting.
        /// </summary>
        private void Slider(string name, ConfigEntry<int> setting,
            int min, int max, float top) {
            Label(options, name, 14, Ink, 0, top,
                282, 18);
            var prefab = UIRoot.instance?.optionWindow?.audioVolumeComp;
            if (prefab is null) throw new InvalidOperationException("Missing native slider prefab.");
            var slider = UnityEngine.Object.Instantiate(prefab, options, false);
            // Listeners cloned from the audio control are dropped before this panel's listener is
            // added.
            slider.onValueChanged = new();
            slider.navigation = new() { mode = Navigation.Mode.None };
            // Whole numbers within min and max keep the rounded value inside the setting's range.
            slider.wholeNumbers = true;
            slider.minValue = min; slider.maxValue = max;
            Place((RectTransform)slider.transform, 0,
                top + 23, 225.6f, 20);
            foreach (var localizer in slider.GetComponentsInChildren<Localizer>(true))
                DestroyImmediate(localizer);
            var background = slider.transform.Find("Background")?.GetComponent<Image>();
            if (background != null) background.color = new(.5f, .5f, .5f, .5f);
            var fill = slider.fillRect?.GetComponent<Image>();
            if (fill != null) fill.color = new(1, 1, 1, .28f);
            var valueLabel = slider.handleRect?.Find("Text")?.GetComponent<Text>();
            if (valueLabel == null && slider.handleRect != null)
                valueLabel = Label(slider.handleRect, "", 13, Ink, 0, 0,
                    22, 20, TextAnchor.MiddleCenter);
            // Setting without notify avoids writing the same value back into the config.
            slider.SetValueWithoutNotify(setting.Value);
            // Each drag step writes the config entry immediately; the handle label updates on the
            // next sync.
            slider.onValueChanged.AddListener(value => setting.Value = Mathf.RoundToInt(value));
            slider.gameObject.SetActive(true);
            // Locks the slider while not editable and re-reads the setting, so external changes
            // show without firing the listener.
            configSync.Add(editable => {
                slider.interactable = editable;
                slider.SetValueWithoutNotify(setting.Value);
                if (valueLabel != null) TextIs(valueLabel, setting.Value.ToString());
            });
        }
    }
}
