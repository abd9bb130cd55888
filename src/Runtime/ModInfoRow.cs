/*
 * Builds a read-only information row for a mod's settings page from cloned template objects,
 * showing version, author, store links and description. The templates' own layout and slider
 * behaviour are switched off. Create clones the slider template as the row and adds a text clone
 * sized to the text's preferred height, plus a thin divider near the bottom. It then remembers the
 * row and its link ranges. Repair runs later, once the row sits in a laid-out canvas: it stretches
 * the row to its parent's width, re-measures the rendered text and, the first time only, lays
 * invisible click buttons over each link's on-screen characters, which underline the link on
 * hover.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ModSettingsMenu.Api;
using ModSettingsMenu.Configuration;
using ModSettingsMenu.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime
{
    /// <summary>
    /// One instance tracks a single row at a time; each Create call forgets the previous row and
    /// links before building a new one.
    /// </summary>
    internal sealed class ModInfoRow
    {
        /// <summary>
        /// Parent that every new row is cloned into.
        /// </summary>
        private readonly Transform _content;
        private readonly GameObject _slider;
        private readonly GameObject _divider;
        private readonly GameObject _linkButton;
        private readonly GameObject _description;
        /// <summary>
        /// Read only for its font size, which sets the info text size and the minimum text height.
        /// </summary>
        private readonly TMPro.TMP_Text _descriptionFont;
        private GameObject _row;
        /// <summary>
        /// Guards Repair so link buttons are built at most once per created row.
        /// </summary>
        private bool _linksCreated;
        /// <summary>
        /// Character ranges in the row text that open a URL; empty until Create succeeds.
        /// </summary>
        private IReadOnlyList<ModLink> _links = Array.Empty<ModLink>();

        public ModInfoRow(Transform content, GameObject slider, GameObject divider, GameObject linkButton, GameObject description, TMPro.TMP_Text descriptionFont)
        {
            _content = content;
            _slider = slider;
            _divider = divider;
            _linkButton = linkButton;
            _description = description;
            _descriptionFont = descriptionFont;
        }

        /// <summary>
        /// Returns null, with no row kept, when the mod has no registration, the built text is
        /// blank, or a template lacks a needed component; objects already made on those paths are
        /// destroyed.
        /// </summary>
        public GameObject Create(ModConfig mod)
        {
            // Reset first so a failed build leaves Repair with nothing to do rather than acting on
            // an older row.
            _row = null;
            _links = Array.Empty<ModLink>();
            _linksCreated = false;

            ModSettingsRegistration registration = mod?.Registration;
            if (registration == null)
            {
                return null;
            }

            string text = BuildText(registration, out List<ModLink> links);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            GameObject row = NewRow();
            // The slider clone supplies only the row's frame; its children and slider logic are
            // hidden so only the added text and divider show.
            HideRowContents(row);

            RectTransform rowRect = row.GetComponent<RectTransform>();
            RectTransform sliderRect = _slider.GetComponent<RectTransform>();
            RectTransform descriptionRect = _description.GetComponent<RectTransform>();
            RectTransform dividerRect = _divider.GetComponent<RectTransform>();

            if (rowRect == null || sliderRect == null || descriptionRect == null || dividerRect == null)
            {
                UnityEngine.Object.Destroy(row);
                return null;
            }

            // Never narrower than 765 units; the text gets 10 units of padding on each side, so a
            // 700-wide slider yields a 765-wide row with 745 units for text.
            float rowWidth = Mathf.Max(765f, sliderRect.sizeDelta.x);
            float contentWidth = Mathf.Max(1f, rowWidth - 20f);
            GameObject infoObject = CreateText(row, text, contentWidth, out RectTransform infoRect, out TMPro.TMP_Text infoText, out float textHeight);
            if (infoObject == null)
            {
                UnityEngine.Object.Destroy(row);
                return null;
            }
            const float dividerAreaHeight = 12f;
            const float verticalPadding = 6f;
            // Text height plus 2 for the divider line, 12 for the divider area and 6 for top
            // padding; 40 units of text give a 60-unit row.
            float rowHeight = textHeight + 2f + dividerAreaHeight + verticalPadding;
            rowRect.sizeDelta = new Vector2(rowWidth, rowHeight);

            SetTextRect(infoRect, descriptionRect, textHeight, rowHeight, verticalPadding, 10f);
            infoObject.SetActive(true);

            // Child objects of the divider template are hidden so only its own Image draws the
            // line.
            GameObject dividerObject = UnityEngine.Object.Instantiate(_divider, row.transform);
            dividerObject.name = "Information Divider";
            dividerObject.SetActive(false);
            HideChildren(dividerObject);

            Image dividerImage = dividerObject.GetComponent<Image>();
            RectTransform dividerTransform = dividerObject.GetComponent<RectTransform>();
            if (dividerImage == null || dividerTransform == null)
            {
                UnityEngine.Object.Destroy(dividerObject);
                UnityEngine.Object.Destroy(row);
                return null;
            }

            dividerImage.raycastTarget = false;
            DisableLayoutDrivers(dividerObject);
            dividerTransform.anchorMin = new Vector2(0f, 0.5f);
            dividerTransform.anchorMax = new Vector2(1f, 0.5f);
            dividerTransform.pivot = new Vector2(0.5f, 0.5f);
            dividerTransform.sizeDelta = new Vector2(0f, 2f);
            // Centre sits 7 units above the row's bottom edge (for a 60-unit row, -30 + 6 + 1 =
            // -23), so the 2-unit line spans 6 to 8 above the bottom, below the text.
            dividerTransform.anchoredPosition = new Vector2(0f, -rowHeight * 0.5f + verticalPadding + 1f);
            dividerTransform.localScale = dividerRect.localScale;
            dividerTransform.localRotation = dividerRect.localRotation;
            dividerObject.SetActive(true);

            // Stored only after every step succeeded, which is what lets Repair act.
            _row = row;
            _links = links;
            return row;
        }

        /// <summary>
        /// Finds the text and divider by the names Create gave them, so renaming them there breaks
        /// this method. Does nothing until Create has succeeded.
        /// </summary>
        public void Repair()
        {
            if (_row == null)
            {
                return;
            }

            Transform root = _row.transform;
            RectTransform rowRect = root as RectTransform;
            RectTransform infoRect = root.Find("Information Text") as RectTransform;
            RectTransform dividerRect = root.Find("Information Divider") as RectTransform;
            if (rowRect == null || infoRect == null || dividerRect == null)
            {
                return;
            }

            TMPro.TMP_Text infoText = infoRect.GetComponent<TMPro.TMP_Text>() ?? infoRect.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (infoText == null)
            {
                return;
            }

            const float verticalPadding = 6f;
            const float horizontalPadding = 10f;
            const float rowWidth = 765f;
            const float dividerAreaHeight = 12f;

            // This first pass keeps the current height and only widens the row, so the text
            // re-wraps at its final width before it is measured.
            StretchRow(rowRect, rowWidth, rowRect.rect.height);
            rowRect.localScale = Vector3.one;

            infoRect.anchorMin = Vector2.zero;
            infoRect.anchorMax = Vector2.one;
            infoRect.offsetMin = new Vector2(horizontalPadding, infoRect.offsetMin.y);
            infoRect.offsetMax = new Vector2(-horizontalPadding, infoRect.offsetMax.y);
            infoRect.localScale = Vector3.one;
            // Forces a layout and text mesh rebuild so renderedHeight and character geometry
            // reflect the new width rather than stale values.
            Canvas.ForceUpdateCanvases();
            infoText.ForceMeshUpdate(true, true);

            // Same height formula as Create, but taken from the rendered text instead of the
            // preferred-size estimate.
            float textHeight = Mathf.Max(_descriptionFont.fontSize, infoText.renderedHeight);
            float rowHeight = textHeight + 2f + dividerAreaHeight + verticalPadding;
            StretchRow(rowRect, rowWidth, rowHeight);
            SetTextRect(infoRect, null, textHeight, rowHeight, verticalPadding, horizontalPadding);

            dividerRect.anchorMin = new Vector2(0f, 0.5f);
            dividerRect.anchorMax = new Vector2(1f, 0.5f);
            dividerRect.sizeDelta = new Vector2(0f, 2f);
            dividerRect.anchoredPosition = new Vector2(0f, -rowHeight * 0.5f + verticalPadding + 1f);
            dividerRect.localScale = Vector3.one;

            // Links are placed from the text's character geometry, so they are built only here
            // after the mesh update, never in Create.
            if (!_linksCreated && _links.Count > 0)
            {
                Canvas.ForceUpdateCanvases();
                infoText.ForceMeshUpdate(true, true);
                CreateLinkButtons(_row, infoRect, infoText, _links);
            }

            // Set even when there are no links, so later calls only redo the layout.
            _linksCreated = true;
        }

        /// <summary>
        /// Clones the description template as the row's text. The out height is the preferred
        /// wrapped height at the given width, never less than the font size. Returns null and
        /// clears the outs if the clone or font source lacks a needed component.
        /// </summary>
        private GameObject CreateText(GameObject row, string text, float width, out RectTransform infoRect, out TMPro.TMP_Text infoLabel, out float height)
        {
            infoRect = null;
            infoLabel = null;
            height = 0f;

            GameObject infoObject = UnityEngine.Object.Instantiate(_description, row.transform);
            infoObject.name = "Information Text";
            infoObject.SetActive(false);
            NativeUi.DisableLocalization(infoObject);

            infoRect = infoObject.GetComponent<RectTransform>();
            // The label may sit on the clone itself or on a child, inactive children included.
            infoLabel = infoObject.GetComponent<TMPro.TMP_Text>() ?? infoObject.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (infoRect == null || infoLabel == null || _descriptionFont == null)
            {
                UnityEngine.Object.Destroy(infoObject);
                infoRect = null;
                infoLabel = null;
                return null;
            }

            infoLabel.enableAutoSizing = false;
            infoLabel.enableWordWrapping = true;
            infoLabel.richText = true;
            // Overflow with auto-sizing off lets the row grow to fit the text instead of the text
            // shrinking or being clipped.
            infoLabel.overflowMode = TMPro.TextOverflowModes.Overflow;
            infoLabel.alignment = TMPro.TextAlignmentOptions.Left;
            infoLabel.fontSize = _descriptionFont.fontSize;
            infoLabel.text = text.Trim();
            DisableLayoutDrivers(infoObject);
            // Passing height 0 constrains only the width, so the y value is the wrapped height; an
            // empty text still gets a one-line minimum.
            height = Mathf.Max(_descriptionFont.fontSize, infoLabel.GetPreferredValues(infoLabel.text, width, 0f).y);
            return infoObject;
        }

        /// <summary>
        /// Produces one button per visual line a link spans, so a link wrapped over two lines gets
        /// two buttons, suffixed with segment 0 and 1.
        /// </summary>
        private void CreateLinkButtons(GameObject row, RectTransform infoRect, TMPro.TMP_Text infoText, IReadOnlyList<ModLink> links)
        {
            if (infoRect == null || infoText == null)
            {
                return;
            }

            infoText.ForceMeshUpdate(true, true);
            for (int linkIndex = 0; linkIndex < links.Count; linkIndex++)
            {
                ModLink link = links[linkIndex];
                List<Rect> lineBounds = GetLinkBounds(infoText, link);
                for (int segment = 0; segment < lineBounds.Count; segment++)
                {
                    CreateLinkButton(row, infoRect, infoText, link, lineBounds[segment], segment);
                }
            }
        }

        /// <summary>
        /// Clones the link template into an invisible hit box centred over one line segment of a
        /// link; a click opens the link URL and hovering underlines it. The clone is destroyed when
        /// it lacks a Button or RectTransform.
        /// </summary>
        private void CreateLinkButton(GameObject row, RectTransform infoRect, TMPro.TMP_Text infoText, ModLink link, Rect bounds, int segment)
        {
            GameObject buttonObject = UnityEngine.Object.Instantiate(_linkButton, row.transform);
            buttonObject.name = link.Name + " Link " + segment;
            buttonObject.SetActive(false);
            NativeUi.DisableLocalization(buttonObject);
            NativeUi.SetText(buttonObject, string.Empty);

            Button button = buttonObject.GetComponent<Button>();
            Image transparentImage = buttonObject.GetComponent<Image>();
            // Without an Image on the root, a full-size child Image is added to catch pointer
            // events.
            if (transparentImage == null)
            {
                GameObject hitArea = new GameObject("Link Hit Area", typeof(RectTransform), typeof(Image));
                hitArea.transform.SetParent(buttonObject.transform, false);
                RectTransform hitRect = hitArea.GetComponent<RectTransform>();
                hitRect.anchorMin = Vector2.zero;
                hitRect.anchorMax = Vector2.one;
                hitRect.offsetMin = Vector2.zero;
                hitRect.offsetMax = Vector2.zero;
                transparentImage = hitArea.GetComponent<Image>();
            }
            if (button == null || transparentImage == null)
            {
                UnityEngine.Object.Destroy(buttonObject);
                return;
            }

            // Every other graphic is made transparent and non-raycast, so the template draws
            // nothing and only the hit image receives clicks.
            foreach (Graphic graphic in buttonObject.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == transparentImage)
                {
                    continue;
                }

                Color color = graphic.color;
                color.a = 0f;
                graphic.color = color;
                graphic.raycastTarget = false;
            }

            // A clear Image still takes raycasts, so the area stays clickable while the text
            // underneath shows through.
            transparentImage.color = Color.clear;
            transparentImage.raycastTarget = true;
            button.targetGraphic = transparentImage;
            // Replacing the event drops any listeners the template carried.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Application.OpenURL(link.Url));
            button.transition = Selectable.Transition.None;
            button.interactable = true;

            Navigation navigation = button.navigation;
            // Kept out of keyboard and gamepad navigation; the links are reached only by pointer.
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();
            if (buttonRect == null)
            {
                UnityEngine.Object.Destroy(buttonObject);
                return;
            }

            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            // Adds 2 units of margin on each side of the character bounds.
            buttonRect.sizeDelta = bounds.size + new Vector2(4f, 4f);
            buttonRect.localScale = infoRect.localScale;
            buttonRect.localRotation = infoRect.localRotation;
            // Bounds are in the text's local space; they go to world space through the text
            // transform and back into row space, where the button's localPosition lives, and the
            // centred pivot puts the button's centre on that point.
            buttonRect.localPosition = row.transform.InverseTransformPoint(infoRect.TransformPoint(new Vector3(bounds.center.x, bounds.center.y, 0f)));
            ConfigureHover(buttonObject, infoText, link);
            buttonObject.SetActive(true);
        }

        /// <summary>
        /// Both strings are fixed at setup, so leaving the button restores the text as it was then.
        /// A link whose range falls outside the text gets no hover effect.
        /// </summary>
        private static void ConfigureHover(GameObject buttonObject, TMPro.TMP_Text infoText, ModLink link)
        {
            if (buttonObject == null || infoText == null || link.Start < 0 || link.Start + link.Length > infoText.text.Length)
            {
                return;
            }

            string normalText = infoText.text;
            // For example, a link at 16 of length 5 in a 30-character text becomes the first 16
            // characters + "<u>" + the 5 link characters + "</u>" + the remaining 9.
            string hoverText = normalText.Substring(0, link.Start) +
                "<u>" + normalText.Substring(link.Start, link.Length) + "</u>" +
                normalText.Substring(link.Start + link.Length);
            EventTrigger trigger = buttonObject.GetComponent<EventTrigger>() ?? buttonObject.AddComponent<EventTrigger>();
            // Cleared so a reused trigger does not keep older entries.
            trigger.triggers.Clear();

            EventTrigger.Entry enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => infoText.text = hoverText);
            trigger.triggers.Add(enter);

            EventTrigger.Entry exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => infoText.text = normalText);
            trigger.triggers.Add(exit);
        }

        /// <summary>
        /// Walks the link's characters in the laid-out text and returns one rectangle per line,
        /// each the union of that line's visible character boxes in the text's local space.
        /// Characters past the laid-out count are ignored, and a link with no visible characters
        /// yields an empty list.
        /// </summary>
        private static List<Rect> GetLinkBounds(TMPro.TMP_Text text, ModLink link)
        {
            List<Rect> bounds = new List<Rect>();
            TMPro.TMP_TextInfo textInfo = text.textInfo;
            int end = Math.Min(link.Start + link.Length, textInfo.characterCount);
            int currentLine = -1;
            float minX = 0f;
            float minY = 0f;
            float maxX = 0f;
            float maxY = 0f;

            for (int i = link.Start; i < end; i++)
            {
                TMPro.TMP_CharacterInfo characterInfo = textInfo.characterInfo[i];
                // Invisible characters such as spaces are skipped, so they neither widen a box nor
                // start a line.
                if (!characterInfo.isVisible)
                {
                    continue;
                }

                // A new line number closes the previous line's box and starts a new one from this
                // character.
                if (currentLine != characterInfo.lineNumber)
                {
                    if (currentLine >= 0)
                    {
                        bounds.Add(Rect.MinMaxRect(minX, minY, maxX, maxY));
                    }

                    currentLine = characterInfo.lineNumber;
                    minX = characterInfo.bottomLeft.x;
                    minY = characterInfo.bottomLeft.y;
                    maxX = characterInfo.topRight.x;
                    maxY = characterInfo.topRight.y;
                    continue;
                }

                minX = Mathf.Min(minX, characterInfo.bottomLeft.x);
                minY = Mathf.Min(minY, characterInfo.bottomLeft.y);
                maxX = Mathf.Max(maxX, characterInfo.topRight.x);
                maxY = Mathf.Max(maxY, characterInfo.topRight.y);
            }

            if (currentLine >= 0)
            {
                bounds.Add(Rect.MinMaxRect(minX, minY, maxX, maxY));
            }

            return bounds;
        }

        /// <summary>
        /// Joins version, author, Nexus and Thunderstore entries with " · " in that order, then
        /// adds the description after a blank line. The links output records the offset and length
        /// of each entry that has a URL. Returns an empty string when nothing is set.
        /// </summary>
        private static string BuildText(ModSettingsRegistration registration, out List<ModLink> links)
        {
            List<MetadataPart> metadata = new List<MetadataPart>();
            bool hasNexus = registration.NexusModsId.HasValue;
            bool hasThunderstore = !string.IsNullOrWhiteSpace(registration.ThunderstoreTeam);
            // With both stores present, the short store names are shown; with only one, the longer
            // localized label is used.
            bool hasBoth = hasNexus && hasThunderstore;

            if (!string.IsNullOrWhiteSpace(registration.Version))
            {
                metadata.Add(new MetadataPart("V" + registration.Version.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(registration.Author))
            {
                metadata.Add(new MetadataPart(registration.Author.Trim()));
            }
            if (hasNexus)
            {
                metadata.Add(new MetadataPart(
                    hasBoth ? "Nexus" : I18n.Text("menu.open_nexus_page"),
                    "Nexus Mods",
                    ModSettingsRegistry.GetNexusModsUrl(registration.NexusModsId.Value)));
            }
            if (hasThunderstore)
            {
                metadata.Add(new MetadataPart(
                    hasBoth ? "Thunderstore" : I18n.Text("menu.open_thunderstore_page"),
                    "Thunderstore",
                    ModSettingsRegistry.GetThunderstoreUrl(registration.ThunderstoreTeam, registration.ThunderstoreModName)));
            }

            links = new List<ModLink>();
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < metadata.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(" · ");
                }

                MetadataPart part = metadata[i];
                // The length before appending is the link start: for "V1.2 · Author · " followed
                // by a Nexus label, the label starts at 4 + 3 + 6 + 3 = 16.
                int start = builder.Length;
                builder.Append(part.Text);
                if (!string.IsNullOrWhiteSpace(part.Url))
                {
                    links.Add(new ModLink(part.Name, part.Url, start, part.Text.Length));
                }
            }

            if (!string.IsNullOrWhiteSpace(registration.Description))
            {
                if (builder.Length > 0)
                {
                    // Blank line between the metadata line and the description; skipped when there
                    // is no metadata.
                    builder.Append("\n\n");
                }
                builder.Append(registration.Description.Trim());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Clones the slider template under the content parent and returns it still inactive.
        /// </summary>
        private GameObject NewRow()
        {
            GameObject row = UnityEngine.Object.Instantiate(_slider, _content);
            row.name = "Mod Settings Information";
            row.SetActive(false);
            NativeUi.DisableLocalization(row);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                // Disabled so the layout group does not override the manual positions of the added
                // children.
                layout.enabled = false;
            }
            return row;
        }

        /// <summary>
        /// Hides direct children, then the slider wherever it sits in the subtree, and disables the
        /// slider component on the root.
        /// </summary>
        private static void HideRowContents(GameObject row)
        {
            HideChildren(row);
            Slider slider = row.GetComponentInChildren<Slider>(true);
            if (slider != null)
            {
                slider.gameObject.SetActive(false);
            }
            CustomTMPSlider customSlider = row.GetComponent<CustomTMPSlider>();
            if (customSlider != null)
            {
                customSlider.enabled = false;
            }
        }

        /// <summary>
        /// Only direct children are deactivated; their descendants keep their own active flags.
        /// </summary>
        private static void HideChildren(GameObject root)
        {
            for (int i = 0; i < root.transform.childCount; i++)
            {
                root.transform.GetChild(i).gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Stretches the rect over the row with horizontal padding, leaving verticalPadding at the
        /// top and an area of the given height below it. With rowHeight 60, padding 6 and height
        /// 40, the bottom offset is 14, so the text spans from 14 to 54. A null source resets scale
        /// and rotation.
        /// </summary>
        private static void SetTextRect(RectTransform rect, RectTransform source, float height, float rowHeight, float verticalPadding, float horizontalPadding)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(horizontalPadding, rowHeight - verticalPadding - height);
            rect.offsetMax = new Vector2(-horizontalPadding, -verticalPadding);
            rect.localScale = source == null ? Vector3.one : source.localScale;
            rect.localRotation = source == null ? Quaternion.identity : source.localRotation;
        }

        /// <summary>
        /// Stretches the rect across its parent's full width with zero side offsets and the given
        /// height. If that leaves it under 1 unit wide, as when the parent has no width yet, the
        /// width falls back to nativeWidth.
        /// </summary>
        private static void StretchRow(RectTransform rect, float nativeWidth, float height)
        {
            rect.anchorMin = new Vector2(0f, rect.anchorMin.y);
            rect.anchorMax = new Vector2(1f, rect.anchorMax.y);
            Vector2 size = rect.sizeDelta;
            size.x = 0f;
            size.y = height;
            rect.sizeDelta = size;
            rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
            rect.offsetMax = new Vector2(0f, rect.offsetMax.y);
            if (rect.rect.width < 1f)
            {
                rect.sizeDelta = new Vector2(nativeWidth, height);
            }
        }

        /// <summary>
        /// Disables every layout group, content or aspect fitter and layout element in the subtree,
        /// inactive ones included, so none can resize or move the manually placed rects.
        /// </summary>
        private static void DisableLayoutDrivers(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            foreach (LayoutGroup layout in root.GetComponentsInChildren<LayoutGroup>(true))
            {
                layout.enabled = false;
            }
            foreach (ContentSizeFitter fitter in root.GetComponentsInChildren<ContentSizeFitter>(true))
            {
                fitter.enabled = false;
            }
            foreach (AspectRatioFitter fitter in root.GetComponentsInChildren<AspectRatioFitter>(true))
            {
                fitter.enabled = false;
            }
            foreach (LayoutElement element in root.GetComponentsInChildren<LayoutElement>(true))
            {
                element.enabled = false;
            }
        }

        /// <summary>
        /// One metadata entry; Name and Url stay null for plain text such as version and author.
        /// </summary>
        private sealed class MetadataPart
        {
            public MetadataPart(
                string text,
                string name = null,
                string url = null)
            {
                Text = text;
                Name = name;
                Url = url;
            }

            public string Text { get; }
            public string Name { get; }
            public string Url { get; }
        }

        /// <summary>
        /// Name labels the button objects; Start and Length are character offsets into the built
        /// text, used both for the character geometry and for the hover underline.
        /// </summary>
        private sealed class ModLink
        {
            public ModLink(
                string name,
                string url,
                int start,
                int length)
            {
                Name = name;
                Url = url;
                Start = start;
                Length = length;
            }

            public string Name { get; }
            public string Url { get; }
            public int Start { get; }
            public int Length { get; }
        }
    }
}
