using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace WaveDefense
{
    /// The wave's name on the screen rather than in the log: a roman numeral and the boss's name, shown with a copy
    /// of the game's own victory announcement; and on the results screen, in the place the victory text goes when
    /// the wave is beaten.
    internal static class Titles
    {
        internal const string Gold = "#FFE4AC";

        internal const string Red = "#FF8C83";

        private const float Speed = 0.75f;

        private const float Lift = 30f;

        private static GameObject _shown;

        private static string _victoryText;

        /// <summary>
        /// Greedy subtraction from the largest value down; the two-letter pairs such as CM and IV
        /// give the subtractive forms, so 1994 becomes M, CM, XC, IV, that is MCMXCIV.
        /// </summary>
        internal static string Roman(int n)
        {
            // Zero, negatives and values of 4000 and above have no standard numeral here and come
            // back as plain digits.
            if (n <= 0 || n >= 4000)
            {
                return n.ToString();
            }
            var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var symbols = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var builder = new StringBuilder();
            for (var i = 0; i < values.Length; i++)
            {
                while (n >= values[i])
                {
                    builder.Append(symbols[i]);
                    n -= values[i];
                }
            }
            return builder.ToString();
        }

        /// The first letter at a large size, so that it stands on its own like a drop cap; the rest of the word is
        /// set in capitals.
        private static string Big(string word)
        {
            // An empty word is returned unchanged, since Substring(0, 1) would throw on it.
            return word.Length == 0 ? word : "<size=120>" + word.Substring(0, 1) + "</size>" + word.Substring(1).ToUpperInvariant();
        }

        internal static string WaveTitle(int wave, string boss)
        {
            // Without a boss name the title is a single line; with one, the name goes on a second,
            // smaller red line.
            return Big("Wave") + " <size=120>" + Roman(wave) + "</size>" +
                   (string.IsNullOrEmpty(boss) ? "" : "\n<size=56><color=" + Red + ">" + boss.ToUpperInvariant() + "</color></size>");
        }

        internal static string EndTitle(int wave, bool fell)
        {
            // A fallen party is shown the wave it fell on, and a surviving one the wave it
            // reached.
            return fell ? Big("Fallen") + "\n<size=44>ON WAVE " + Roman(wave) + "</size>" : Big("Survived") + "\n<size=44>WAVE " + Roman(wave) + "</size>";
        }

        /// The game's own victory announcement, whose font, materials and animation the title reuses.
        private static GameObject Template()
        {
            // The instance may not have been looked up yet when a wave starts, so the reference is
            // loaded on demand.
            if (PostBattleManager.Instance == null)
            {
                PostBattleManager.LoadInstanceReference();
            }
            var anim = PostBattleManager.Instance != null ? PostBattleManager.Instance.VictoryAnim : null;
            return anim != null ? anim.gameObject : null;
        }

        internal static void Show(string text)
        {
            try
            {
                var title = Template();
                var gui = GUIManager.instance;
                // Without the template or the interface root there is nothing to copy onto, so the
                // wave is announced as plain text instead.
                if (title == null || gui == null)
                {
                    Waves.Banner(StripTags(text));
                    return;
                }
                // Only one title is kept at a time; a new wave removes the previous one before it
                // has finished.
                HideShown();
                var holder = new GameObject("Wave Defense Title", typeof(RectTransform));
                var rect = (RectTransform)holder.transform;
                rect.SetParent(gui.transform, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = Vector2.zero;
                // Every element scales with the holder, so the numeral's place follows from where it sits in the
                // template: how far it stands off the middle, whatever scale the template was authored at.
                rect.localScale = Vector3.one * 1.2f;
                // Example: a template authored at y = 100 puts the holder at 30 - 120 = -90, so
                // the copy's own offset of 100 at scale 1.2 (120) lands 30 units above the middle.
                var authored = ((RectTransform)title.transform).anchoredPosition.y;
                rect.anchoredPosition = new Vector2(0f, Lift - (authored * 1.2f));
                rect.SetAsLastSibling();
                // Its own canvas sorts the title above the rest of the interface.
                var canvas = holder.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 30000;
                var group = holder.AddComponent<CanvasGroup>();
                // The title only overlays the screen and must never take clicks from the buttons
                // beneath it.
                group.blocksRaycasts = false;
                group.interactable = false;
                var copy = UnityEngine.Object.Instantiate(title, rect, false);
                foreach (var one in copy.GetComponentsInChildren<Text>(true))
                {
                    one.text = text;
                    one.verticalOverflow = VerticalWrapMode.Overflow;
                    one.raycastTarget = false;
                    var shadow = one.gameObject.AddComponent<Shadow>();
                    shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
                    shadow.effectDistance = new Vector2(3f, -3f);
                }
                copy.SetActive(true);
                var animation = copy.GetComponent<Animation>();
                var lifetime = 3f;
                if (animation != null && animation.clip != null)
                {
                    // The grow is slowed down so the title reads before it shrinks back out.
                    animation[animation.clip.name].speed = Speed;
                    animation.Play(animation.clip.name);
                    // The clip runs slower, so it lasts longer: a 1.5 second clip at 0.75 speed
                    // plays for 2 seconds.
                    lifetime = animation.clip.length / Speed;
                }
                // The extra tenth of a second lets the last frame play before the copy is
                // destroyed; with no clip it stays up for three seconds.
                UnityEngine.Object.Destroy(holder, lifetime + 0.1f);
                _shown = holder;
            }
            catch (Exception e)
            {
                // Any failure in building the title still leaves the wave announced as plain text.
                Plugin.ModLog.LogWarning("Wave Defense: title failed: " + e.Message);
                Waves.Banner(StripTags(text));
            }
        }

        internal static void HideShown()
        {
            if (_shown != null)
            {
                UnityEngine.Object.Destroy(_shown);
            }
            _shown = null;
        }

        internal static void OnResults(bool victory)
        {
            HideShown();
            var template = Template();
            var text = template != null ? template.GetComponentInChildren<Text>(true) : null;
            if (text == null)
            {
                return;
            }
            // The template's text is rewritten in place, so its first value is saved once and put
            // back on results that have no wave title.
            if (_victoryText == null)
            {
                _victoryText = text.text;
            }
            // The end title is taken here whatever the outcome, so a defeat also clears it.
            var title = Waves.TakeEndTitle();
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = victory && title != null ? title : _victoryText;
            if (victory && title != null)
            {
                Plugin.ModLog.LogInfo("Wave Defense: results title '" + StripTags(title) + "'");
            }
        }

        private static string StripTags(string s)
        {
            // Removes the rich-text tags and joins the lines so the plain banner and the log read
            // as one line.
            return System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "").Replace("\n", " ");
        }
    }
}
