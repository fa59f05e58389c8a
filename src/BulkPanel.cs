/*
 * Builds a bulk-mining panel inside the game's planet detail UI on the globemap, and turns its
 * button clicks into calls on the start and cancel delegates passed in. Refresh is meant to be
 * called repeatedly by the owner: it rebinds when the UIGame or its game data changes, hides the
 * panel when the detail view is not usable, rebuilds the view when its parent changed, then
 * updates labels and button states. Clicks only record a StartRequest in pending; replacement
 * requests first need approval in a message box, and every approved request is started by a later
 * Refresh call. The fields eligible, opened and pending carry state between calls, and
 * ForgetTarget and DestroyView reset it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;
using UnityEngine.Events;

namespace AutoMiner
{
    internal sealed class BulkPanel : IDisposable
    {
        /// <summary>
        /// Anchor and pivot values used by Box: TopLeft is (0,1) and TopRight is (1,1) in
        /// normalized rect space.
        /// </summary>
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);
        private static readonly Vector2 TopRight = new Vector2(1f, 1f);
        /// <summary>
        /// Ink is for main text, Muted for secondary text, Warning colors the mode line in replace
        /// mode.
        /// </summary>
        private static readonly Color Ink = new Color32(232, 247, 251, 255);
        private static readonly Color Muted = new Color32(177, 209, 220, 255);
        private static readonly Color Warning = new Color32(255, 192, 117, 255);

        /// <summary>
        /// Receives the mode chosen by RequestStart: 0 solid deposits, 1 oil, 2 orbital collectors.
        /// </summary>
        private readonly Action<int> start;
        private readonly Action cancel;
        private UIGame game;
        private GameData session;
        /// <summary>
        /// eligible is the planet of the last Refresh that found a usable detail view; opened is
        /// the planet whose window the user opened, and null means the window is closed.
        /// </summary>
        private PlanetData eligible;
        private PlanetData opened;
        private bool running;
        private bool replace;
        private bool disposed;
        private bool canCollector;
        private View view;
        /// <summary>
        /// At most one request waits here for confirmation or dispatch; it is cleared on dispatch,
        /// on "Go back", or by DropRequest.
        /// </summary>
        private StartRequest pending;
        private bool canSolid = true;
        private bool canOil = true;

        internal BulkPanel(Action<int> start, Action cancel)
        {
            this.start = start ??
                throw new ArgumentNullException("start");
            this.cancel = cancel ??
                throw new ArgumentNullException("cancel");
        }

        /// <summary>
        /// running says a batch is in progress, replace selects replacement mode, progress is shown
        /// when no confirmation is awaited, and the can flags set which start buttons are visible.
        /// </summary>
        internal void Refresh(UIGame game, PlanetData eligiblePlanet, bool running,
            bool replace, string progress, bool canSolid = true, bool canOil = true,
            bool canCollector = false)
        {
            if (disposed) return;
            // Comparing both the UIGame and its game data catches a new UI object as well as new
            // game data under the same UI; either one discards the view and target.
            GameData currentSession = game != null && game.inited ? game.gameData : null;
            if (this.game != game || session != currentSession)
            {
                ForgetTarget();
                DestroyView();
                this.game = game;
                session = currentSession;
            }

            // A null detail hides the whole panel but keeps the view for reuse; only the target
            // and any pending request are dropped.
            UIPlanetDetail detail = GetDetail(eligiblePlanet);
            if (detail == null)
            {
                if (eligible != null)
                {
                    ForgetTarget();
                }
                if (view != null && view.Root != null)
                {
                    Show(view.Root, false);
                }
                return;
            }
            // Switching planets closes the window and drops a pending request, so a confirmation
            // can never apply to another planet.
            if (eligible != eligiblePlanet)
            {
                ForgetTarget();
            }

            // Unity's equality treats destroyed objects as null, so this rebuilds when the view
            // was never made, its objects were destroyed, or the detail's rectTrans is no longer
            // its parent.
            if (view == null || view.Root == null || view.Window == null ||
                view.Root.parent != detail.rectTrans)
            {
                ForgetTarget();
                DestroyView();
                // The detail's type label font is preferred, then the built-in LegacyRuntime.ttf;
                // if neither exists nothing is built and the next Refresh tries again.
                Font font = detail.typeText != null ?
                    detail.typeText.font :
                    null;
                if (font == null)
                {
                    font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                if (font == null) return;
                view = CreateView(detail.rectTrans, font, FindChineseFont(detail.typeText, font));
            }

            eligible = eligiblePlanet;
            this.running = running;
            this.replace = replace;
            this.canSolid = canSolid;
            this.canOil = canOil;
            this.canCollector = canCollector;
            // A pending request is dropped if its planet is no longer both opened and eligible, a
            // batch is running, the replace mode changed, the app lost focus, an approved request
            // sees any open message box, or an unapproved request's dialog is no longer the
            // topmost one.
            StartRequest request = pending;
            if (request != null &&
                (request.Planet != opened || request.Planet != eligible ||
                 running || request.Replace != replace ||
                 !Application.isFocused ||
                 (request.Approved
                     ? UIMessageBox.activeCount != 0
                     : request.Dialog == null ||
                       UIMessageBox.TopMessage() != request.Dialog)))
            {
                DropRequest();
                request = null;
            }

            // pending is cleared before UpdateView, and dispatch keeps the start buttons disabled
            // during that update; start runs last and only if the panel is still usable for that
            // planet.
            bool dispatch = request != null && request.Approved;
            if (dispatch)
            {
                pending = null;
            }
            UpdateView(progress, dispatch);
            if (dispatch && CanUsePanel(request.Planet))
            {
                start(request.Mode);
            }
        }

        /// <summary>
        /// Returns the detail view only while the game runs unpaused in globemap mode, outside
        /// menus, fullscreen GUI and screenshot mode, with planet as the local planet and the
        /// detail panel active and showing that same planet.
        /// </summary>
        private UIPlanetDetail GetDetail(PlanetData planet)
        {
            if (planet == null || session == null || game == null ||
                !game.active || !GameMain.isRunning ||
                GameMain.isPaused || GameMain.isFullscreenPaused ||
                DSPGame.IsMenuDemo || session != game.gameData ||
                session != GameMain.data ||
                planet != GameMain.localPlanet ||
                UIGame.viewMode != EViewMode.Globemap ||
                game.globemap == null || !game.globemap.modeReady ||
                VFInput.inFullscreenGUI || game.inZScreen ||
                game.hideAllUI0 || game.hideAllUI1 ||
                VFInput.inScreenshotMode)
            {
                return null;
            }
            UIPlanetDetail detail = game.planetDetail;
            if (detail == null || !detail.active ||
                detail.planet != planet || detail.rectTrans == null ||
                !detail.rectTrans.gameObject.activeInHierarchy)
            {
                return null;
            }
            return detail;
        }

        /// <summary>
        /// True only when the window is open for this planet, is active in the hierarchy, and the
        /// detail view still hosts the panel root.
        /// </summary>
        private bool CanUsePanel(PlanetData planet)
        {
            if (disposed || !Application.isFocused || planet != eligible ||
                planet != opened || view == null || view.Root == null ||
                view.Window == null || !view.Window.gameObject.activeInHierarchy)
            {
                return false;
            }
            UIPlanetDetail detail = GetDetail(planet);
            return detail != null && view.Root.parent == detail.rectTrans;
        }

        /// <summary>
        /// Only marks the planet as opened; the window itself becomes visible on the next
        /// UpdateView.
        /// </summary>
        private void Open()
        {
            if (disposed || !Application.isFocused || UIMessageBox.activeCount != 0 ||
                GetDetail(eligible) == null) return;
            opened = eligible;
        }
        /// <summary>
        /// Hides the window right away instead of waiting for the next Refresh, and drops any
        /// pending request.
        /// </summary>
        private void Close()
        {
            opened = null;
            DropRequest();
            if (view != null && view.Window != null)
            {
                Show(view.Window, false);
            }
        }

        private void StartSolid()
        {
            RequestStart(0);
        }

        private void StartOil()
        {
            RequestStart(1);
        }

        private void StartCollector()
        {
            RequestStart(2);
        }

        /// <summary>
        /// Ignored while a batch runs, a request is pending, a message box is open or the panel is
        /// unusable; replacement also requires an active UIDialogGroup.
        /// </summary>
        private void RequestStart(int mode)
        {
            PlanetData planet = opened;
            if (running || pending != null || UIMessageBox.activeCount != 0 ||
                !CanUsePanel(planet)) return;
            if (replace && (UIDialogGroup.Instance == null ||
                            !UIDialogGroup.Instance.isActiveAndEnabled))
            {
                return;
            }
            StartRequest request = new StartRequest(planet, mode, replace);
            pending = request;
            // A fill request is approved at construction, so it ends here and is started by the
            // next Refresh.
            if (!request.Replace) return;
            bool chinese = Chinese;
            // Angle brackets are swapped for look-alike characters and line breaks for spaces;
            // names over 64 characters are cut, so a 70-character name becomes 64 characters plus
            // an ellipsis.
            string name = planet.displayName ?? string.Empty;
            name = name.Replace('<', '‹').Replace('>', '›')
                .Replace('\r', ' ').Replace('\n', ' ');
            if (name.Length > 64) name = name.Substring(0, 64) + "…";
            // Any mode other than 0 or 1 is described as orbital collectors.
            string equipment = mode == 1 ?
                Say(chinese, "原油萃取站", "oil extractors") :
                mode == 0 ?
                Say(chinese, "矿机", "mining machines") :
                Say(chinese, "轨道采集器", "orbital collectors");
            string message = chinese ?
                "目标星球：" + name + "\n重铺可能拆除未连接的已建" + equipment + "。\n" +
                "逐处检查，库存不足或不符合条件时跳过。\n取消批量不会撤销已完成的操作。" :
                "Planet: " + name + "\nReplacement may dismantle unconnected " +
                equipment + ".\nEach site is checked. Ineligible sites or those that\nlack equipment are skipped. Cancelling the batch\ndoes not undo changes already made.";
            // The dialog is stored so Refresh can check it is topmost and DropRequest can dismiss
            // it; "Go back" clears pending only if it still holds this request, and "Replace" goes
            // to Confirm.
            request.Dialog = UIMessageBox.Show(
                Say(chinese, "确认行星重铺", "Confirm planet-wide replacement"),
                message,
                Say(chinese, "返回", "Go back"),
                Say(chinese, "确认重铺", "Replace"), 1,
                new UIMessageBox.Response(() =>
                {
                    if (pending == request)
                    {
                        pending = null;
                    }
                }),
                new UIMessageBox.Response(() => Confirm(request)));
        }

        /// <summary>
        /// Everything is checked again because state can change while the dialog is open; on
        /// failure the request is discarded.
        /// </summary>
        private void Confirm(StartRequest request)
        {
            if (pending != request) return;
            if (running || !request.Replace || !replace ||
                !CanUsePanel(request.Planet) ||
                request.Dialog == null ||
                UIMessageBox.TopMessage() != request.Dialog)
            {
                pending = null;
                return;
            }
            // Clearing Dialog keeps DropRequest from pressing buttons on a dialog already
            // answered; the start itself waits for the next Refresh with no message box open.
            request.Approved = true;
            request.Dialog = null;
        }

        /// <summary>
        /// The Cancel button is disabled right away so a second click cannot call cancel again
        /// before UpdateView sets it from running.
        /// </summary>
        private void CancelRunning()
        {
            if (!running || UIMessageBox.activeCount != 0 || !CanUsePanel(opened)) return;
            view.Cancel.interactable = false;
            cancel();
        }

        /// <summary>
        /// pending is cleared before the dialog is dismissed through button 1, so that button's
        /// callback finds a different pending value and does nothing.
        /// </summary>
        private void DropRequest()
        {
            StartRequest request = pending;
            pending = null;
            if (request != null && request.Dialog != null)
            {
                request.Dialog.OnButton1Click();
            }
        }

        /// <summary>
        /// Clears the offered planet and closes the window together with any pending request.
        /// </summary>
        private void ForgetTarget()
        {
            eligible = null;
            Close();
        }

        /// <summary>
        /// Calling it again does nothing, and Refresh returns at once afterwards.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            ForgetTarget();
            DestroyView();
            game = null;
            session = null;
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the root is hidden first to
        /// vanish right away.
        /// </summary>
        private void DestroyView()
        {
            if (view != null && view.Root != null)
            {
                Show(view.Root, false);
                UnityEngine.Object.Destroy(view.Root.gameObject);
            }
            view = null;
        }

        /// <summary>
        /// Needs a built view; the entry button is always shown here, but window contents are
        /// filled in only while a planet is opened.
        /// </summary>
        private void UpdateView(string progress, bool dispatch)
        {
            bool chinese = Chinese;
            view.UseFont(chinese ? view.ChineseFont : view.DefaultFont);
            bool inputReady = Application.isFocused &&
                UIMessageBox.activeCount == 0;
            SetText(view.EntryLabel,
                running ? Say(chinese, "批量采矿 · 进行中", "Bulk mining · Active") :
                Say(chinese, "批量采矿", "Bulk mining"));
            view.Entry.interactable = inputReady;
            Show(view.Root, true);
            if (opened == null) return;

            SetText(view.Title, Say(chinese, "行星批量采矿", "Planet bulk mining"));
            SetText(view.Planet, opened.displayName ?? string.Empty);
            SetText(view.Mode, replace ?
                Say(chinese, "重铺：可能拆除已有设备，需确认。",
                    "Replace: may dismantle existing equipment. Confirmation required.") :
                Say(chinese, "补铺：保留已有设备，只铺合法空位。",
                    "Fill only: keep existing equipment and use valid open sites."));
            Color modeColor = replace ? Warning : Muted;
            if (view.Mode.color != modeColor) view.Mode.color = modeColor;
            SetText(view.SolidLabel, Say(chinese,
                "大型采矿机 · 全部固体矿",
                "Advanced Mining Machines\nAll solid deposits"));
            SetText(view.OilLabel, Say(chinese,
                "原油萃取站 · 全部油井",
                "Oil Extractors\nAll oil seeps"));
            SetText(view.CollectorLabel, Say(chinese,
                "轨道采集器",
                "Orbital Collectors"));
            // Priority: awaiting confirmation, then the caller's progress text, then a running
            // message, else "Ready"; for example an approved request with empty progress while
            // idle shows "Ready".
            SetText(view.Progress, pending != null && !pending.Approved ?
                Say(chinese, "等待确认重铺。", "Waiting for replacement confirmation.") :
                !String.IsNullOrEmpty(progress) ? progress :
                running ? Say(chinese, "正在批量铺设…", "Bulk placement in progress…") :
                Say(chinese, "就绪", "Ready"));
            SetText(view.CancelLabel,
                Say(chinese, "取消批量", "Cancel batch"));
            // Start buttons accept clicks only when idle, focused, with no message box, nothing
            // pending and nothing being dispatched in this call.
            bool enabled = !running && inputReady && pending == null && !dispatch;
            view.Solid.gameObject.SetActive(canSolid);
            view.Oil.gameObject.SetActive(canOil);
            view.Collector.gameObject.SetActive(canCollector);
            view.Solid.interactable = enabled;
            view.Oil.interactable = enabled;
            view.Collector.interactable = enabled;
            view.Close.interactable = inputReady;
            view.Cancel.interactable = running && inputReady;
            Show(view.Window, true);
        }
        /// <summary>
        /// LCIDs 1028 and 2052 are Chinese (Taiwan) and Chinese (PRC); all other languages get
        /// English text.
        /// </summary>
        private static bool Chinese
        {
            get
            {
                int language = Localization.CurrentLanguageLCID;
                return language == 1028 || language == 2052;
            }
        }

        private static string Say(bool chinese, string zh, string en)
        {
            return chinese ? zh : en;
        }
        /// <summary>
        /// Assigns only when the value differs, so unchanged labels are not marked for a rebuild on
        /// each Refresh.
        /// </summary>
        private static void SetText(Text text, string value)
        {
            if (text.text != value) text.text = value;
        }

        /// <summary>
        /// Calls SetActive only when the active flag would change.
        /// </summary>
        private static void Show(RectTransform rect, bool value)
        {
            if (rect.gameObject.activeSelf != value) rect.gameObject.SetActive(value);
        }

        /// <summary>
        /// Looks up the replacement for font in the Chinese (2052) font pairs of the template's
        /// layout locale, or of the global one when the template has none; otherwise loads a font
        /// resource, and otherwise returns font itself.
        /// </summary>
        private static Font FindChineseFont(Text template, Font font)
        {
            TextLayoutLocale locale = template != null ?
                template.layoutLocaleSettings :
                null;
            TextLayoutLocale active = locale != null ?
                locale :
                Text.gLayoutLocaleSettings;
            if (active != null)
            {
                TextLayoutLocale.LanguageFontPair[] pairs =
                    active.GetLanguageLayoutSettings(2052)?.fontPairs;
                if (pairs != null)
                {
                    foreach (TextLayoutLocale.LanguageFontPair pair in pairs)
                    {
                        if (pair != null && pair.oldFont == font &&
                            pair.newFont != null)
                            return pair.newFont;
                    }
                }
            }
            Font exact = Resources.Load<Font>("UI/Fonts/FZCDXJW");
            return exact != null ? exact : font;
        }

        /// <summary>
        /// The root is a zero-size rect whose top-right corner sits 26 units left of the detail's
        /// top-left corner; the entry button and the 296 by 331 window have right-edge pivots and
        /// so extend leftward from it.
        /// </summary>
        private View CreateView(RectTransform detail, Font font, Font chineseFont)
        {
            RectTransform root = Box(detail, "AutoMiner Bulk",
                                    TopLeft, TopRight, -26f, 0f, 0f, 0f);
            Show(root, false);
            View built = new View
            {
                Root = root,
                DefaultFont = font,
                ChineseFont = chineseFont,
                ActiveFont = font
            };
            // Right-aligned with width 146, so the button spans from 146 units left of the root to
            // the root itself.
            built.Entry = ButtonAt(root, "Open", font, 0f, 0f, 146f, 30f,
                                  Open, out built.EntryLabel, true);
            // Placed 38 units down, under the 30-unit entry button with an 8-unit gap.
            built.Window = Box(root, "Bulk Panel", TopLeft, TopRight,
                               0f, 38f, 296f, 331f);
            Image background = built.Window.gameObject.AddComponent<Image>();
            background.color = new Color32(11, 27, 35, 245);
            built.Window.gameObject.AddComponent<UIScrollZone>();
            Show(built.Window, false);
            // A 2-unit strip along the window's top edge; raycastTarget is off so it does not take
            // clicks.
            Image accent = Box(built.Window, "Accent", TopLeft, TopLeft,
                               0f, 0f, 296f, 2f).gameObject.AddComponent<Image>();
            accent.color = new Color32(85, 189, 202, 255);
            accent.raycastTarget = false;
            // Window rows from the top: title at 7, planet at 39, mode at 65, the three start
            // buttons every 45 units from 107, progress at 242, and cancel at 291 ending at 320 of
            // the 331 height.
            built.Title = LabelAt(built.Window, "Title", font, 12f, 7f, 228f, 28f, 19, Ink);
            built.Close = ButtonAt(built.Window, "Close", font, 252f, 7f, 32f, 28f, Close, out Text closeText);
            closeText.text = "×";
            built.Planet = LabelAt(built.Window, "Planet", font, 12f, 39f, 272f, 23f, 15, Ink);
            built.Mode = LabelAt(built.Window, "Mode", font, 12f, 65f, 272f, 36f, 14, Muted);
            built.Solid = ButtonAt(built.Window, "Solid", font, 12f, 107f, 272f, 39f,
                                  StartSolid, out built.SolidLabel);
            built.Oil = ButtonAt(built.Window, "Oil", font, 12f, 152f, 272f, 39f,
                                StartOil, out built.OilLabel);
            built.Collector = ButtonAt(built.Window, "Collector", font, 12f, 197f,
                272f, 39f, StartCollector, out built.CollectorLabel);
            built.Progress = LabelAt(built.Window, "Progress", font, 12f, 242f, 272f, 44f, 14, Muted);
            built.Cancel = ButtonAt(built.Window, "Cancel", font, 12f, 291f, 272f, 29f,
                                   CancelRunning, out built.CancelLabel);
            return built;
        }

        /// <summary>
        /// top is measured downward and negated into anchoredPosition; the new object takes the
        /// parent's layer.
        /// </summary>
        private static RectTransform Box(RectTransform parent, string name,
            Vector2 anchor, Vector2 pivot, float x, float top,
            float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform))
            {
                layer = parent.gameObject.layer
            }.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Rich text is off, so the planet name shown in the panel cannot carry markup; labels do
        /// not block raycasts.
        /// </summary>
        private static Text LabelAt(RectTransform parent, string name, Font font,
            float x, float top, float width, float height, int fontSize, Color color,
            TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            Text text = Box(parent, name, TopLeft, TopLeft, x, top, width, height)
                .gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Navigation is off so keyboard or gamepad focus does not move between these buttons; the
        /// label is inset 4 units on each side.
        /// </summary>
        private static Button ButtonAt(RectTransform parent, string name, Font font,
            float x, float top, float width, float height, UnityAction click,
            out Text label, bool rightAligned = false)
        {
            RectTransform rect = Box(parent, name, TopLeft,
                                    rightAligned ? TopRight : TopLeft,
                                    x, top, width, height);
            Image image = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = button.colors;
            colors.normalColor = new Color32(40, 82, 99, 255);
            colors.highlightedColor = new Color32(58, 117, 132, 255);
            colors.pressedColor = new Color32(29, 61, 74, 255);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color32(26, 45, 53, 255);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.onClick.AddListener(click);
            label = LabelAt(rect, "Label", font, 4f, 0f, width - 8f, height, 14, Ink,
                            TextAnchor.MiddleCenter);
            return button;
        }

        /// <summary>
        /// Approved starts true for fill requests, so only replacement requests need a dialog
        /// answer.
        /// </summary>
        private sealed class StartRequest
        {
            internal readonly PlanetData Planet;
            internal readonly int Mode;
            internal readonly bool Replace;
            internal bool Approved;
            internal UIMessageBox Dialog;
            internal StartRequest(PlanetData planet, int mode, bool replace)
            {
                Planet = planet;
                Mode = mode;
                Replace = replace;
                Approved = !replace;
            }
        }

        /// <summary>
        /// Holds the built controls and fonts; UseFont switches all nine labels only when the font
        /// actually changes.
        /// </summary>
        private sealed class View
        {
            internal RectTransform Root, Window;
            internal Button Entry, Close, Solid, Oil, Collector, Cancel;
            internal Text EntryLabel, Title, Planet, Mode, SolidLabel, OilLabel,
                CollectorLabel, Progress, CancelLabel;
            internal Font DefaultFont;
            internal Font ChineseFont;
            internal Font ActiveFont;

            internal void UseFont(Font font)
            {
                if (ActiveFont == font) return;
                ActiveFont = font;
                Text[] texts = {
                    EntryLabel, Title, Planet, Mode, SolidLabel, OilLabel,
                    CollectorLabel, Progress, CancelLabel
                };
                foreach (Text text in texts) text.font = font;
            }
        }
    }
}
