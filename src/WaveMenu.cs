using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WaveDefense
{
    /// The entry on the menus: a button cloned from Campaign, placed after Roguelike, on each of the game mode
    /// pages (single player, online and direct IP), so the mode is reached the way the game reaches any other mode.
    public static class WaveMenu
    {
        public const string ButtonName = "Button (Wave Defense)";

        /// The name on the button.
        public const string Label = "Wave Defense";

        /// <summary>
        /// The reason shown under a locked button.
        /// </summary>
        public const string Why = "Needs a level 30 campaign hero";

        private sealed class Entry
        {
            public GameObject Page;

            public Button Button;

            public TextMeshProUGUI Text;

            public GameObject Reason;

            public Color TextColor;
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        /// Whether the main menu's first page was showing last frame, so that returning to it is noticed once.
        private static bool _onFirstPage;

        private static float _nextCheck;

        /// <summary>
        /// The last result of the once-a-second check, reused on the frames between checks.
        /// </summary>
        private static bool _qualifies;

        /// <summary>
        /// Set only when this code hid the create button, so it is shown again only if it was
        /// visible before.
        /// </summary>
        private static bool _hidCreate;

        public static void Add(MainMenu menu)
        {
            // Entries whose buttons were destroyed along with their menu are dropped before the
            // pages are scanned again.
            Entries.RemoveAll(e => e.Button == null);
            foreach (var page in new[] { menu.gameModeControlsSinglePlayer, menu.gameModeControlsOnline, menu.gameModeControlsIP })
            {
                if (page == null)
                {
                    continue;
                }
                var parent = page.transform.Find("Buttons");
                if (parent == null)
                {
                    Plugin.ModLog.LogWarning("Wave Defense: menu page " + page.name + " has no Buttons group");
                    continue;
                }
                // A page that already has the button is skipped, so calling this again adds no
                // second copy.
                if (parent.Find(ButtonName) != null)
                {
                    continue;
                }
                var buttons = Enumerable.Range(0, parent.childCount).Select(index => parent.GetChild(index))
                    .Select(child => child.GetComponent<Button>()).Where(button => button != null).ToList();
                // The buttons are found by the first method their click calls rather than by name
                // or position.
                var campaign = buttons.FirstOrDefault(b => FirstHandler(b) == "ChooseNormalMode");
                var roguelike = buttons.FirstOrDefault(b => FirstHandler(b) == "ChooseRoguelikeMode");
                if (campaign == null)
                {
                    Plugin.ModLog.LogWarning("Wave Defense: no Campaign button on " + page.name);
                    continue;
                }
                var copy = UnityEngine.Object.Instantiate(campaign.gameObject, parent);
                copy.name = ButtonName;
                // After Roguelike, whatever the order the controls list them in.
                copy.transform.SetSiblingIndex((roguelike != null ? roguelike : campaign).transform.GetSiblingIndex() + 1);
                var button = copy.GetComponent<Button>();
                // The clone carries Campaign's listeners; they are replaced by one that chooses the mode and then
                // runs Campaign's own handler.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Enter(campaign));
                // The reason line is cloned from this label and its colour kept, so the dimmed
                // colour can be restored later.
                var label = copy.GetComponentInChildren<TextMeshProUGUI>(true);
                // Every text under the clone is renamed, in case Campaign's button holds more than
                // one.
                foreach (var text in copy.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    text.text = Label;
                }
                Entries.Add(new Entry
                {
                    Page = page,
                    Button = button,
                    Text = label,
                    TextColor = label != null ? label.color : Color.white,
                    Reason = label != null ? AddReason(copy, label) : null,
                });
            }
            Plugin.ModLog.LogInfo("Wave Defense: button added to " + Entries.Count + " menu page(s)");
        }

        public static void Remove()
        {
            foreach (var entry in Entries)
            {
                if (entry.Button == null)
                {
                    continue;
                }
                var obj = entry.Button.gameObject;
                // The page's own lookup repeats on reload; the copy has to be gone before another copy is made.
                obj.name = obj.name + " (removed)";
                obj.SetActive(false);
                UnityEngine.Object.Destroy(obj);
            }
            Entries.Clear();
        }

        /// The line that shows under the button while the mode cannot be started yet.
        private static GameObject AddReason(GameObject button, TextMeshProUGUI label)
        {
            var copy = UnityEngine.Object.Instantiate(label.gameObject, button.transform);
            copy.name = "Wave Defense Reason";
            var rect = (RectTransform)copy.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            // Anchored to the bottom edge across the button's full width, hanging 2 units below it
            // and 60 units wider.
            rect.sizeDelta = new Vector2(60f, 24f);
            var text = copy.GetComponent<TextMeshProUGUI>();
            text.enableAutoSizing = false;
            // Half the label's size, but never smaller than 12.
            text.fontSize = Mathf.Max(12f, label.fontSize * 0.5f);
            text.alignment = TextAlignmentOptions.Top;
            text.raycastTarget = false;
            text.color = new Color(1f, 0.85f, 0.6f, 0.9f);
            text.text = Why;
            copy.SetActive(false);
            return copy;
        }

        private static string FirstHandler(Button button)
        {
            return button.onClick.GetPersistentEventCount() > 0 ? button.onClick.GetPersistentMethodName(0) : null;
        }

        private static void Enter(Button campaign)
        {
            // A click can still arrive on the frame before the button is locked, so the checks are
            // made again here.
            if (!Plugin.Enabled.Value || !WaveMode.AnyQualifies())
            {
                return;
            }
            WaveMode.Choose();
            // The flag is raised only while Campaign's handler runs, and the finally block lowers
            // it even when that handler throws.
            WaveMode.Entering = true;
            try
            {
                campaign.onClick.Invoke();
            }
            catch (Exception e)
            {
                Plugin.ModLog.LogWarning("Wave Defense: the menu step failed: " + e);
            }
            finally
            {
                WaveMode.Entering = false;
            }
        }

        /// Every frame: the entries follow the off switch, and the buttons stay locked while no hero qualifies;
        /// whether one does is checked once a second.
        internal static void Tick()
        {
            var menu = MainMenu.Instance;
            var shown = menu != null
                        && GUIManager.instance != null && GUIManager.instance.CurrentGuiState == GUIState.GameMode;
            var onFirst = shown && menu.mainControls != null && menu.mainControls.activeInHierarchy;
            // Noticed on the one frame the first page comes back, not on every frame it stays
            // open.
            if (onFirst && !_onFirstPage)
            {
                WaveMode.Forget("back on the main menu");
            }
            _onFirstPage = onFirst;
            // The menu-return check above runs even when there are no entries or the menu is not
            // shown.
            if (!shown || Entries.Count == 0)
            {
                return;
            }
            if (Time.realtimeSinceStartup >= _nextCheck)
            {
                _qualifies = WaveMode.AnyQualifies();
                _nextCheck = Time.realtimeSinceStartup + 1f;
            }
            var enabled = Plugin.Enabled.Value;
            foreach (var entry in Entries)
            {
                // Only the entries on the page now showing are updated; the others catch up when
                // their page opens.
                if (entry.Button == null || !entry.Page.activeInHierarchy)
                {
                    continue;
                }
                // SetActive and the colour change are done only on a change, never every frame.
                if (entry.Button.gameObject.activeSelf != enabled)
                {
                    entry.Button.gameObject.SetActive(enabled);
                }
                if (entry.Button.interactable != _qualifies)
                {
                    entry.Button.interactable = _qualifies;
                }
                if (entry.Text != null)
                {
                    entry.Text.color = _qualifies
                        ? entry.TextColor
                        : new Color(entry.TextColor.r, entry.TextColor.g, entry.TextColor.b, 0.4f);
                }
                if (entry.Reason != null && entry.Reason.activeSelf == _qualifies)
                {
                    entry.Reason.SetActive(!_qualifies);
                }
            }
        }

        /// While the mode is chosen, the character screen hides its button for creating a new hero, and shows it
        /// again afterwards.
        internal static void TickCharacterScreen()
        {
            var chooser = CharacterChoiceManager.Instance;
            if (chooser == null || chooser.createCharacterBtn == null)
            {
                return;
            }
            var create = chooser.createCharacterBtn.gameObject;
            // The button is hidden only while the character screen is active, and remembered so it
            // is put back just once.
            if (WaveMode.Chosen && CharacterChoiceManager.IsNotNullAndIsActive)
            {
                if (create.activeSelf)
                {
                    create.SetActive(false);
                    _hidCreate = true;
                }
            }
            else if (_hidCreate)
            {
                _hidCreate = false;
                create.SetActive(true);
            }
        }
    }
}
