/*
 * Creates a small toolbar control that shows a button plate and three dots on hover and, when
 * clicked, opens a draggable settings popup for either the player inventory or a storage
 * container. Build creates the control under a toolbar parent. Initialize adds the hit area, the
 * visuals and a popup that sits beside the control under the same parent, and the popup hosts the
 * window from PlayerInventorySettingsWindow.Build. Static arrays indexed 0 for player and 1 for
 * storage carry popup state across instances: PrepareForUiRefresh(true) records an open popup,
 * OnDestroy leaves it alive, the replacement's CreatePopup finds and rewires it by name, and
 * SetVisible(true) reopens it at the saved spot. Every popup position is in the parent's local
 * space and passes through ClampPopupPosition.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VanillaInventoryPlus;

/// <summary>
/// The pointer enter and exit handlers let the plate and dots appear only while the pointer is over
/// the control.
/// </summary>
internal sealed class PlayerToolbarPlacementQuickControl : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// Game object names for the player and storage variants; Build picks one from its storage
	/// flag.
	/// </summary>
	internal const string ObjectName = "VIT_PlayerToolbarPlacementOptions";
	internal const string StorageObjectName = "VIT_StorageToolbarPlacementOptions";
	private const float DotSize = 4f;
	/// <summary>
	/// These static arrays outlive any single instance and are indexed by GetStateIndex. The first
	/// two hold whether a popup should reopen after a UI rebuild, and where. The last two remember
	/// where the popup first opened, so later opens reuse that spot until CancelPendingPopupRestore
	/// clears it.
	/// </summary>
	private static readonly bool[] _restorePopupAfterRefresh = new bool[2];
	private static readonly Vector2[] _popupPositionAfterRefresh = new Vector2[2];
	private static readonly bool[] _hasInitialPopupPosition = new bool[2];
	private static readonly Vector2[] _initialPopupPosition = new Vector2[2];
	/// <summary>
	/// Width of the button plate; CreateRadioRow also uses it as the side length of its radio
	/// rings.
	/// </summary>
	internal const float PlateWidth = 14f;
	internal const float ControlWidth = 24f;
	internal const float ControlHeight = 32f;
	internal const float HorizontalOffsetPixels = 7f;
	internal const float PopupWidth = 400f;
	internal const float StoragePopupWidth = 400f;
	internal const float PopupHeight = 512f;
	internal const float StoragePopupHeight = 478f;
	internal const float CompactPopupHeight = 426f;
	internal const float StorageCompactPopupHeight = 392f;
	/// <summary>
	/// Procedural sprites, created once on first use and shared by all instances.
	/// </summary>
	private static Sprite _dotSprite;
	private static Sprite _radioRingSprite;
	private RectTransform _rect;
	private RectTransform _visualRoot;
	private RectTransform _popupRect;
	/// <summary>
	/// The control's parent. Popup positions, drag points and clamp bounds are all expressed in
	/// this rect's local space.
	/// </summary>
	private RectTransform _popupParentRect;
	private RectTransform[] _dots;
	private CanvasGroup _canvasGroup;
	private CanvasGroup _visualGroup;
	private Button _toggleButton;
	private PlayerInventorySettingsWindow _settingsWindow;
	private bool _storage;
	/// <summary>
	/// _popupOpen is this instance's view of the popup; _isVisible and _pointerInside together
	/// decide whether the plate and dots show.
	/// </summary>
	private bool _popupOpen;
	private bool _isVisible;
	private bool _pointerInside;
	private bool _draggingPopup;
	private Vector2 _popupDragOffset;

	/// <summary>
	/// Returns null when there is no parent. _storage must be set before Initialize, because
	/// CreatePopup reads it for the popup size, the settings window variant and the state index.
	/// Moving the control to last sibling draws it above earlier siblings and lets it take raycasts
	/// first.
	/// </summary>
	internal static PlayerToolbarPlacementQuickControl Build(Transform parent, GameObject textTemplate, bool storage = false)
	{
		if (parent == null)
		{
			return null;
		}

		GameObject gameObject = new GameObject(storage ? StorageObjectName : ObjectName, typeof(RectTransform), typeof(CanvasGroup));
		gameObject.transform.SetParent(parent, false);
		PlayerToolbarPlacementQuickControl instance = gameObject.AddComponent<PlayerToolbarPlacementQuickControl>();
		instance._storage = storage;
		instance.Initialize(textTemplate);
		gameObject.transform.SetAsLastSibling();
		return instance;
	}

	private void Initialize(GameObject textTemplate)
	{
		_rect = GetComponent<RectTransform>();
		// Anchored to the parent's lower-left corner; SetLayout later gives it its actual
		// position.
		_rect.anchorMin = _rect.anchorMax = Vector2.zero;
		_rect.pivot = new Vector2(0.5f, 0.5f);
		// Keep the interaction box narrower than the old 40 px control. It is anchored
		// to the toolbar edge, so the wider transparent area reduced the useful right
		// edge of the bottom-row cells.
		_rect.sizeDelta = new Vector2(ControlWidth, ControlHeight);

		// The root group shows or hides the whole control; SetVisible and PrepareForUiRefresh
		// drive it.
		_canvasGroup = GetComponent<CanvasGroup>();
		_canvasGroup.alpha = 1f;
		_canvasGroup.interactable = true;
		_canvasGroup.blocksRaycasts = true;

		// Plate and dots live under a separate group that starts transparent and non-blocking.
		// They appear only through UpdateVisualVisibility, while the root's clear image still
		// catches clicks.
		GameObject visualObject = new GameObject("Visuals", typeof(RectTransform), typeof(CanvasGroup));
		visualObject.transform.SetParent(transform, false);
		_visualRoot = visualObject.GetComponent<RectTransform>();
		_visualRoot.anchorMin = Vector2.zero;
		_visualRoot.anchorMax = Vector2.one;
		_visualRoot.offsetMin = Vector2.zero;
		_visualRoot.offsetMax = Vector2.zero;
		_visualGroup = visualObject.GetComponent<CanvasGroup>();
		_visualGroup.alpha = 0f;
		_visualGroup.interactable = false;
		_visualGroup.blocksRaycasts = false;

		// A fully transparent image gives the button a raycast target across the whole 24 x 32
		// box. With transition None, hovering and pressing change nothing visually.
		Image image = gameObject.AddComponent<Image>();
		image.color = new Color(1f, 1f, 1f, 0f);
		image.raycastTarget = true;
		_toggleButton = gameObject.AddComponent<Button>();
		_toggleButton.targetGraphic = image;
		_toggleButton.transition = Selectable.Transition.None;
		_toggleButton.onClick.AddListener(TogglePopup);

		CreateButtonPlate(textTemplate);
		CreateDots();
		// The popup goes under the control's parent, not under the control. That way the root
		// canvas group's alpha and raycast settings do not hide it, and it can stay alive when
		// this control is destroyed.
		CreatePopup(textTemplate, transform.parent);
	}

	private void CreateButtonPlate(GameObject textTemplate)
	{
		GameObject plateObject = new GameObject("VanillaButtonPlate", typeof(RectTransform), typeof(Image));
		plateObject.transform.SetParent(_visualRoot, false);
		RectTransform rect = plateObject.GetComponent<RectTransform>();
		rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
		rect.pivot = new Vector2(0.5f, 0.5f);
		rect.sizeDelta = new Vector2(PlateWidth, 30f);
		Image plate = plateObject.GetComponent<Image>();
		CopyVanillaButtonStyle(plate, textTemplate);
		plate.raycastTarget = false;
	}

	/// <summary>
	/// Prefers the image that the template's Button targets and falls back to an Image on the
	/// template itself. If neither exists, or either argument is null, the destination is left
	/// unchanged.
	/// </summary>
	internal static void CopyVanillaButtonStyle(Image destination, GameObject template)
	{
		if (destination == null || template == null)
		{
			return;
		}

		Button button = template.GetComponent<Button>();
		Image source = button != null ? button.targetGraphic as Image : null;
		if (source == null)
		{
			source = template.GetComponent<Image>();
		}
		if (source == null)
		{
			return;
		}

		destination.sprite = source.sprite;
		destination.type = source.type;
		destination.fillCenter = source.fillCenter;
		destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
		destination.material = source.material;
		destination.color = source.color;
	}

	private void CreateDots()
	{
		// Stacks three dots 8 px apart, centred on the control from top to bottom. SetLayout
		// recomputes the same values as (1 - i) * 8.
		float[] offsets = { 8f, 0f, -8f };
		_dots = new RectTransform[offsets.Length];
		for (int i = 0; i < offsets.Length; i++)
		{
			GameObject dotObject = new GameObject("Dot" + (i + 1).ToString(), typeof(RectTransform), typeof(Image));
			dotObject.transform.SetParent(_visualRoot, false);
			RectTransform dot = dotObject.GetComponent<RectTransform>();
			dot.anchorMin = dot.anchorMax = new Vector2(0.5f, 0.5f);
			dot.pivot = new Vector2(0.5f, 0.5f);
			dot.sizeDelta = new Vector2(DotSize, DotSize);
			dot.anchoredPosition = new Vector2(0f, offsets[i]);
			_dots[i] = dot;
			Image image = dotObject.GetComponent<Image>();
			image.sprite = GetDotSprite();
			image.color = new Color(1f, 1f, 1f, 0.62f);
			image.raycastTarget = false;
		}
	}

	private void CreatePopup(GameObject textTemplate, Transform parent)
	{
		// Looks under the same parent for a popup left by an earlier instance and reuses it rather
		// than creating a second one; this is how a popup survives a rebuild together with
		// OnDestroy.
		Transform existingPopup = parent.Find("PlacementPopup");
		bool reusePopup = existingPopup != null;
		GameObject popupObject = reusePopup
			? existingPopup.gameObject
			: new GameObject("PlacementPopup", typeof(RectTransform), typeof(Image));
		if (!reusePopup)
		{
			popupObject.transform.SetParent(parent, false);
		}
		_popupRect = popupObject.GetComponent<RectTransform>();
		// If the parent is not a RectTransform this stays null, and both dragging and mouse
		// placement then return early.
		_popupParentRect = parent as RectTransform;
		// The pivot sits at the top-left corner, so localPosition places that corner, and
		// ClampPopupPosition relies on this. The size is reset on every build, whether the popup
		// is reused or new.
		_popupRect.anchorMin = _popupRect.anchorMax = Vector2.zero;
		_popupRect.pivot = new Vector2(0f, 1f);
		_popupRect.sizeDelta = new Vector2(_storage ? StoragePopupWidth : PopupWidth, _storage ? StoragePopupHeight : PopupHeight);
		if (!reusePopup)
		{
			Image background = popupObject.GetComponent<Image>();
			background.raycastTarget = true;
			background.color = Color.white;
			// Starts opaque white; CopyBackgroundStyle overrides that with the parent's Bkg look
			// when one exists.
			CopyBackgroundStyle(background, parent);
			CreateDragSurface(_popupRect);
		}
		// The settings window is built for reused popups as well as new ones, and it receives this
		// instance.
		_settingsWindow = PlayerInventorySettingsWindow.Build(_popupRect, parent, textTemplate, this, _storage);
		if (!reusePopup)
		{
			// Created after the drag surface and settings window, so it is the later sibling. It
			// is drawn above them and is hit first where it overlaps the drag strip.
			CreateCloseButton(_popupRect, textTemplate);
			popupObject.SetActive(false);
		}
		else
		{
			// A reused popup still points its drag handle and close button at the old instance, so
			// both are rewired here. RemoveAllListeners drops the old ClosePopup listener before
			// this one is added.
			PlayerToolbarPopupDragHandle existingDrag = popupObject.GetComponentInChildren<PlayerToolbarPopupDragHandle>(true);
			if (existingDrag != null)
			{
				existingDrag.Initialize(this);
			}
			Transform closeTransform = popupObject.transform.Find("Close");
			Button closeButton = closeTransform != null ? closeTransform.GetComponent<Button>() : null;
			if (closeButton != null)
			{
				closeButton.onClick.RemoveAllListeners();
				closeButton.onClick.AddListener(ClosePopup);
			}
			// The popup counts as open only if a restore was requested for this kind and the old
			// popup is still active; otherwise it is hidden. The restore flag itself stays set
			// until SetVisible(true) consumes it.
			int stateIndex = GetStateIndex();
			_popupOpen = _restorePopupAfterRefresh[stateIndex] && popupObject.activeSelf;
			if (!_popupOpen)
			{
				popupObject.SetActive(false);
			}
		}
		// A new popup, or one still open, goes to the front of its siblings. Build then moves the
		// control after it, and every later open brings the popup back to the front.
		if (_popupOpen || !reusePopup)
		{
			popupObject.transform.SetAsLastSibling();
		}
	}

	/// <summary>
	/// Adds a clear strip across the popup top that takes the pointer events used for dragging. It
	/// is 54 px high and 48 px narrower than the popup, 24 px in from each side.
	/// </summary>
	private void CreateDragSurface(RectTransform parent)
	{
		GameObject dragObject = new GameObject("DragHandle", typeof(RectTransform), typeof(Image), typeof(PlayerToolbarPopupDragHandle));
		dragObject.transform.SetParent(parent, false);
		RectTransform drag = dragObject.GetComponent<RectTransform>();
		drag.anchorMin = new Vector2(0f, 1f);
		drag.anchorMax = new Vector2(1f, 1f);
		drag.pivot = new Vector2(0.5f, 1f);
		drag.sizeDelta = new Vector2(-48f, 54f);
		drag.anchoredPosition = Vector2.zero;
		Image image = dragObject.GetComponent<Image>();
		image.color = new Color(1f, 1f, 1f, 0f);
		image.raycastTarget = true;
		dragObject.GetComponent<PlayerToolbarPopupDragHandle>().Initialize(this);
	}

	private void CreateCloseButton(RectTransform parent, GameObject buttonTemplate)
	{
		GameObject closeObject = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
		closeObject.transform.SetParent(parent, false);
		RectTransform close = closeObject.GetComponent<RectTransform>();
		close.anchorMin = close.anchorMax = Vector2.one;
		close.pivot = Vector2.one;
		// 26 x 26, pinned 8 px in from the top-right corner of the popup.
		close.sizeDelta = new Vector2(26f, 26f);
		close.anchoredPosition = new Vector2(-8f, -8f);
		Image image = closeObject.GetComponent<Image>();
		CopyVanillaButtonStyle(image, buttonTemplate);
		image.raycastTarget = true;
		Button button = closeObject.GetComponent<Button>();
		button.targetGraphic = image;
		button.transition = Selectable.Transition.ColorTint;
		ColorBlock colors = button.colors;
		// The normal tint keeps the colour copied from the template; hover and press switch to
		// warm tints.
		colors.normalColor = image.color;
		colors.highlightedColor = new Color(0.62f, 0.36f, 0.16f, 1f);
		colors.pressedColor = new Color(0.78f, 0.46f, 0.2f, 1f);
		button.colors = colors;
		button.onClick.AddListener(ClosePopup);
		// Two 12 x 2 strokes rotated +45 and -45 degrees form the X.
		CreateCloseCross(close, 45f);
		CreateCloseCross(close, -45f);
	}
	private static void CreateCloseCross(RectTransform parent, float angle)
	{
		GameObject strokeObject = new GameObject("CrossStroke", typeof(RectTransform), typeof(Image));
		strokeObject.transform.SetParent(parent, false);
		RectTransform stroke = strokeObject.GetComponent<RectTransform>();
		stroke.anchorMin = stroke.anchorMax = new Vector2(0.5f, 0.5f);
		stroke.pivot = new Vector2(0.5f, 0.5f);
		stroke.sizeDelta = new Vector2(12f, 2f);
		stroke.localRotation = Quaternion.Euler(0f, 0f, angle);
		Image image = strokeObject.GetComponent<Image>();
		image.color = new Color(1f, 0.72f, 0.34f, 1f);
		image.raycastTarget = false;
	}

	/// <summary>
	/// Builds a clickable row anchored to the parent's top-left. It has a tinted background button,
	/// a 14 px ring centred 16 px from the left, and a 7 px dot inside the ring, returned through
	/// selectionMark for the caller to show or hide. A localized label follows; for example, a 300
	/// x 30 row gets a label starting at x 31 that is 263 x 28.
	/// </summary>
	private Button CreateRadioRow(RectTransform parent, string objectName, string localizationKey, TMP_Text fontReference, Vector2 anchoredPosition, Vector2 size, System.Action onClick, out Image selectionMark)
	{
		GameObject rowObject = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button));
		rowObject.transform.SetParent(parent, false);
		RectTransform rect = rowObject.GetComponent<RectTransform>();
		rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
		rect.pivot = new Vector2(0f, 1f);
		rect.sizeDelta = size;
		rect.anchoredPosition = anchoredPosition;

		Image image = rowObject.GetComponent<Image>();
		image.color = new Color(0.12f, 0.09f, 0.07f, 0.22f);
		image.raycastTarget = true;
		Button button = rowObject.GetComponent<Button>();
		button.targetGraphic = image;
		button.transition = Selectable.Transition.ColorTint;
		ColorBlock colors = button.colors;
		colors.normalColor = image.color;
		colors.highlightedColor = new Color(0.48f, 0.3f, 0.16f, 0.9f);
		colors.pressedColor = new Color(0.72f, 0.42f, 0.18f, 1f);
		// Selected reuses the hover tint, so a row keeps its highlight while the EventSystem holds
		// it selected after a click.
		colors.selectedColor = colors.highlightedColor;
		button.colors = colors;
		button.onClick.AddListener(() => onClick());

		GameObject radioObject = new GameObject("Radio", typeof(RectTransform), typeof(Image));
		radioObject.transform.SetParent(rowObject.transform, false);
		RectTransform radio = radioObject.GetComponent<RectTransform>();
		radio.anchorMin = radio.anchorMax = new Vector2(0f, 0.5f);
		radio.pivot = new Vector2(0.5f, 0.5f);
		radio.sizeDelta = new Vector2(PlateWidth, PlateWidth);
		radio.anchoredPosition = new Vector2(16f, 0f);
		Image ring = radioObject.GetComponent<Image>();
		ring.sprite = GetRadioRingSprite();
		ring.color = new Color(0.95f, 0.91f, 0.83f, 0.92f);
		ring.raycastTarget = false;

		GameObject dotObject = new GameObject("Selected", typeof(RectTransform), typeof(Image));
		dotObject.transform.SetParent(radio.transform, false);
		RectTransform dot = dotObject.GetComponent<RectTransform>();
		dot.anchorMin = dot.anchorMax = new Vector2(0.5f, 0.5f);
		dot.pivot = new Vector2(0.5f, 0.5f);
		dot.sizeDelta = new Vector2(7f, 7f);
		Image mark = dotObject.GetComponent<Image>();
		mark.sprite = GetDotSprite();
		mark.color = new Color(1f, 0.66f, 0.22f, 1f);
		mark.raycastTarget = false;
		selectionMark = mark;

		CreateLabel("Label", rect, fontReference, LocalizationManager.Translate(localizationKey), 16f, FontStyles.Normal, Color.white, TextAlignmentOptions.Left, new Vector2(31f, 0f), new Vector2(size.x - 37f, size.y - 2f), false);
		return button;
	}

	/// <summary>
	/// With stretchHorizontally, the label spans the parent's width inset 8 px per side and hangs
	/// from the top at anchoredPosition.y; anchoredPosition.x and size.x are then ignored.
	/// Otherwise it is anchored mid-left at the given position and size.
	/// </summary>
	private static TMP_Text CreateLabel(string objectName, RectTransform parent, TMP_Text fontReference, string value, float fontSize, FontStyles fontStyle, Color color, TextAlignmentOptions alignment, Vector2 anchoredPosition, Vector2 size, bool stretchHorizontally)
	{
		GameObject textObject = new GameObject(objectName, typeof(RectTransform));
		// TMP_Text.Awake() rebuilds its TextMesh immediately when AddComponent runs.
		// Keep the object inactive until font, style and margins are assigned; otherwise
		// Unity/TMP can transiently parse the default font and emit a support warning.
		textObject.SetActive(false);
		textObject.transform.SetParent(parent, false);
		RectTransform rect = textObject.GetComponent<RectTransform>();
		if (stretchHorizontally)
		{
			rect.anchorMin = new Vector2(0f, 1f);
			rect.anchorMax = new Vector2(1f, 1f);
			rect.pivot = new Vector2(0.5f, 1f);
			rect.sizeDelta = new Vector2(-16f, size.y);
			rect.anchoredPosition = new Vector2(0f, anchoredPosition.y);
		}
		else
		{
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
			rect.pivot = new Vector2(0f, 0.5f);
			rect.sizeDelta = size;
			rect.anchoredPosition = anchoredPosition;
		}
		TextMeshProUGUI label = textObject.AddComponent<TextMeshProUGUI>();
		// Font and shared material are copied only when the reference has a font; otherwise TMP's
		// default font stays.
		if (fontReference != null && fontReference.font != null)
		{
			label.font = fontReference.font;
			label.fontSharedMaterial = fontReference.fontSharedMaterial;
		}
		label.text = value;
		label.fontSize = fontSize;
		label.fontStyle = fontStyle;
		label.color = color;
		label.alignment = alignment;
		// Keeps text on a single line; anything that does not fit is cut with an ellipsis.
		label.textWrappingMode = TextWrappingModes.NoWrap;
		label.overflowMode = TextOverflowModes.Ellipsis;
		label.raycastTarget = false;
		textObject.SetActive(true);
		return label;
	}

	/// <summary>
	/// Checks three places in order: the first text with a font anywhere under the template,
	/// inactive children included, then the parent's Weight/weight_text, then any text with a font
	/// under the parent. Returns null if none of them has a font.
	/// </summary>
	private static TMP_Text FindFontReference(GameObject template, Transform parent)
	{
		if (template != null)
		{
			foreach (TMP_Text text in template.GetComponentsInChildren<TMP_Text>(true))
			{
				if (text != null && text.font != null)
				{
					return text;
				}
			}
		}
		if (parent != null)
		{
			Transform weightText = parent.Find("Weight/weight_text");
			TMP_Text candidate = weightText != null ? weightText.GetComponent<TMP_Text>() : null;
			if (candidate != null && candidate.font != null)
			{
				return candidate;
			}
			foreach (TMP_Text text in parent.GetComponentsInChildren<TMP_Text>(true))
			{
				if (text != null && text.font != null)
				{
					return text;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Copies the look of the parent's child named Bkg so the popup matches its panel; without one,
	/// the destination keeps its current look.
	/// </summary>
	private static void CopyBackgroundStyle(Image destination, Transform parent)
	{
		Transform bkgTransform = parent != null ? parent.Find("Bkg") : null;
		Image source = bkgTransform != null ? bkgTransform.GetComponent<Image>() : null;
		if (source == null)
		{
			return;
		}
		destination.sprite = source.sprite;
		destination.type = source.type;
		destination.fillCenter = source.fillCenter;
		destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
		destination.material = source.material;
		destination.color = source.color;
	}

	/// <summary>
	/// Builds and caches a 16 x 16 white disc whose alpha falls from 1 to 0 over about one pixel at
	/// radius 7.5 from the centre (7.5, 7.5). For example, pixel (1, 7) is about 6.52 from the
	/// centre, giving alpha 0.98. Pixel (0, 7) is about 7.52 away, so its alpha clamps to 0, and
	/// the corners are 0.
	/// </summary>
	internal static Sprite GetDotSprite()
	{
		if (_dotSprite != null)
		{
			return _dotSprite;
		}
		Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
		texture.name = "VIT_OptionsDotTexture";
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		// HideAndDontSave keeps the texture and sprite out of the hierarchy and stops scene loads
		// or unused-asset unloading from destroying them, so the static cache stays valid.
		texture.hideFlags = HideFlags.HideAndDontSave;
		Color[] pixels = new Color[16 * 16];
		Vector2 center = new Vector2(7.5f, 7.5f);
		for (int y = 0; y < 16; y++)
		{
			for (int x = 0; x < 16; x++)
			{
				float distance = Vector2.Distance(new Vector2(x, y), center);
				float alpha = Mathf.Clamp01(7.5f - distance);
				pixels[y * 16 + x] = new Color(1f, 1f, 1f, alpha);
			}
		}
		texture.SetPixels(pixels);
		// Uploads without mipmaps and discards the CPU-side pixel copy, so the texture cannot be
		// read back afterwards.
		texture.Apply(false, true);
		_dotSprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
		_dotSprite.name = "VIT_OptionsDot";
		_dotSprite.hideFlags = HideFlags.HideAndDontSave;
		return _dotSprite;
	}

	/// <summary>
	/// Uses the same 16 x 16 disc minus an inner disc of radius 5.3, leaving a ring about 2.2 px
	/// thick. At distance 3 both terms are 1, so alpha is 0. At 5 the outer term is 1 and the inner
	/// 0.3, so alpha is 0.7, and at 6.5 alpha is 1.
	/// </summary>
	internal static Sprite GetRadioRingSprite()
	{
		if (_radioRingSprite != null)
		{
			return _radioRingSprite;
		}
		Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
		texture.name = "VIT_RadioRingTexture";
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.hideFlags = HideFlags.HideAndDontSave;
		Color[] pixels = new Color[16 * 16];
		Vector2 center = new Vector2(7.5f, 7.5f);
		for (int y = 0; y < 16; y++)
		{
			for (int x = 0; x < 16; x++)
			{
				float distance = Vector2.Distance(new Vector2(x, y), center);
				float outer = Mathf.Clamp01(7.5f - distance);
				float inner = Mathf.Clamp01(5.3f - distance);
				float alpha = Mathf.Max(0f, outer - inner);
				pixels[y * 16 + x] = new Color(1f, 1f, 1f, alpha);
			}
		}
		texture.SetPixels(pixels);
		texture.Apply(false, true);
		_radioRingSprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
		_radioRingSprite.name = "VIT_RadioRing";
		_radioRingSprite.hideFlags = HideFlags.HideAndDontSave;
		return _radioRingSprite;
	}

	/// <summary>
	/// Places the control's centre at (x, y) through localPosition, which is relative to the
	/// parent's pivot rather than the anchor. Anchors and size are reasserted first. Does nothing
	/// before Initialize has run.
	/// </summary>
	internal void SetLayout(float x, float y)
	{
		if (_rect == null)
		{
			return;
		}

		_rect.anchorMin = _rect.anchorMax = Vector2.zero;
		_rect.pivot = new Vector2(0.5f, 0.5f);
		_rect.sizeDelta = new Vector2(ControlWidth, ControlHeight);
		_rect.localPosition = new Vector3(x, y, 0f);

		if (_dots != null)
		{
			// Keep the dot geometry adjacent to the player's left edge. Adding the
			// native backpack horizontal offset moved the hover target itself.
			for (int i = 0; i < _dots.Length; i++)
			{
				if (_dots[i] == null)
				{
					continue;
				}

				_dots[i].anchorMin = _dots[i].anchorMax = new Vector2(0.5f, 0.5f);
				_dots[i].anchoredPosition = new Vector2(0f, (1 - i) * 8f);
			}
		}
	}

	internal void SetVisible(bool visible)
	{
		// A storage control is forced hidden whenever no storage window is open, whatever the
		// caller asked for.
		if (_storage && visible && !UniversalSideModuleMirror.IsStorageWindowOpen())
		{
			visible = false;
		}

		if (_canvasGroup == null)
		{
			return;
		}

		_canvasGroup.alpha = visible ? 1f : 0f;
		_canvasGroup.interactable = visible;
		_canvasGroup.blocksRaycasts = visible;
		_isVisible = visible;
		UpdateVisualVisibility();

		// Hiding clears the hover flag, so the plate and dots stay hidden on the next show until
		// the pointer enters again.
		if (!visible)
		{
			_pointerInside = false;
			int hiddenStateIndex = GetStateIndex();
			// pendingRestore holds only while a restore saved by PrepareForUiRefresh for this kind
			// is still live and the popup is actually open and active.
			bool restoreAllowed = !_storage || UniversalSideModuleMirror.IsStorageWindowOpen();
			bool pendingRestore = restoreAllowed && _restorePopupAfterRefresh[hiddenStateIndex] && _popupOpen && _popupRect != null && _popupRect.gameObject.activeSelf;
			// Hiding the toolbar normally cancels the menu. During rebuilds, however, VIT
			// intentionally hides both halves of the toolbar for an instant while it
			// recreates the label pool. Preserve only that pending restore; user opens
			// and closes remain unaffected.
			if (!pendingRestore)
			{
				_restorePopupAfterRefresh[hiddenStateIndex] = false;
				ClosePopup();
			}
		}
		else
		{
			// Showing consumes a pending restore: the saved position is clamped again in case the
			// screen changed, settings are re-read, and the popup is activated and brought
			// forward. The flag is then cleared so a later show does not reopen it. Storage
			// controls reach this branch only while a storage window is open.
			int state = GetStateIndex();
			if (_restorePopupAfterRefresh[state] && _popupRect != null)
			{
				_popupRect.localPosition = ClampPopupPosition(_popupPositionAfterRefresh[state], GetPopupEventCamera());
				_popupOpen = true;
				UpdateSelectionMark();
				_popupRect.gameObject.SetActive(true);
				_popupRect.SetAsLastSibling();
				_restorePopupAfterRefresh[state] = false;
			}
		}
	}

	/// <summary>
	/// Called before the UI is torn down and rebuilt. With preservePopup and an open popup, it
	/// records the position and a restore flag for this kind and hides only the control, leaving
	/// the popup active for the replacement to reuse. Otherwise it drops any pending restore and
	/// the remembered first-open spot, then hides the control, which also closes the popup.
	/// </summary>
	internal void PrepareForUiRefresh(bool preservePopup)
	{
		bool restoreAllowed = !_storage || UniversalSideModuleMirror.IsStorageWindowOpen();
		if (preservePopup && restoreAllowed && _popupOpen && _popupRect != null && _popupRect.gameObject.activeSelf)
		{
			int stateIndex = GetStateIndex();
			_popupPositionAfterRefresh[stateIndex] = _popupRect.localPosition;
			_restorePopupAfterRefresh[stateIndex] = true;
			// Do not call SetVisible(false) here: that path also closes any existing popup.
			if (_canvasGroup != null)
			{
				_canvasGroup.alpha = 0f;
				_canvasGroup.interactable = false;
				_canvasGroup.blocksRaycasts = false;
			}
			_isVisible = false;
			_pointerInside = false;
			UpdateVisualVisibility();
		}
		else
		{
			CancelPendingPopupRestore(_storage);
			SetVisible(false);
		}
	}

	/// <summary>
	/// Static, so callers can cancel without an instance. Clearing _hasInitialPopupPosition makes
	/// the next open place the popup at the mouse again.
	/// </summary>
	internal static void CancelPendingPopupRestore(bool storage = false)
	{
		int stateIndex = storage ? 1 : 0;
		_restorePopupAfterRefresh[stateIndex] = false;
		_hasInitialPopupPosition[stateIndex] = false;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		_pointerInside = true;
		UpdateVisualVisibility();
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		_pointerInside = false;
		UpdateVisualVisibility();
	}

	/// <summary>
	/// Plate and dots show only while the control is visible and the pointer is over it.
	/// </summary>
	private void UpdateVisualVisibility()
	{
		if (_visualGroup != null)
		{
			_visualGroup.alpha = _isVisible && _pointerInside ? 1f : 0f;
		}
	}

	/// <summary>
	/// Records the offset from the pointer to the popup's top-left pivot in parent space, so the
	/// corner does not snap to the pointer. Nothing happens if the popup is closed or the point
	/// cannot be mapped into the parent rect, and DragPopup then stays inactive.
	/// </summary>
	internal void BeginPopupDrag(PointerEventData eventData)
	{
		if (!_popupOpen || _popupRect == null || _popupParentRect == null)
		{
			return;
		}
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_popupParentRect, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
		{
			_draggingPopup = true;
			_popupDragOffset = (Vector2)_popupRect.localPosition - localPoint;
		}
	}

	/// <summary>
	/// Example: a popup at (100, 300) and a press at (150, 280) give an offset of (-50, 20). Moving
	/// the pointer to (200, 250) puts the popup at (150, 270), which is then clamped on screen.
	/// </summary>
	internal void DragPopup(PointerEventData eventData)
	{
		if (!_draggingPopup || _popupRect == null || _popupParentRect == null)
		{
			return;
		}
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_popupParentRect, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
		{
			_popupRect.localPosition = ClampPopupPosition(localPoint + _popupDragOffset, eventData.pressEventCamera);
		}
	}

	/// <summary>
	/// Only ends the drag; the popup stays where it was left.
	/// </summary>
	internal void EndPopupDrag()
	{
		_draggingPopup = false;
	}

	/// <summary>
	/// Click handler for the control. On open it re-reads settings, then places the popup at the
	/// spot remembered for this kind or, on the first open since the last cancel, near the mouse,
	/// and remembers that spot. Dragged positions are not remembered, so a reopen returns to the
	/// first-open spot.
	/// </summary>
	private void TogglePopup()
	{
		if (_popupRect == null)
		{
			return;
		}
		_popupOpen = !_popupOpen;
		if (_popupOpen)
		{
			UpdateSelectionMark();
			int state = GetStateIndex();
			if (_hasInitialPopupPosition[state])
			{
				_popupRect.localPosition = ClampPopupPosition(_initialPopupPosition[state], GetPopupEventCamera());
			}
			else
			{
				PositionPopupAtMouse();
				_initialPopupPosition[state] = _popupRect.localPosition;
				_hasInitialPopupPosition[state] = true;
			}
			_popupRect.gameObject.SetActive(true);
			_popupRect.SetAsLastSibling();
		}
		else
		{
			_popupRect.gameObject.SetActive(false);
		}
	}
	/// <summary>
	/// Uses the legacy Input mouse position and falls back to the control's own position if that
	/// cannot be mapped into the parent rect. The top-left corner lands 12 px right of and 52 px
	/// below that point, before clamping.
	/// </summary>
	private void PositionPopupAtMouse()
	{
		if (_popupRect == null || _popupParentRect == null)
		{
			return;
		}

		Camera eventCamera = GetPopupEventCamera();
		// Create the panel near the point of the screen where the player opened it
		// instead of anchoring it near the small control.
		if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_popupParentRect, Input.mousePosition, eventCamera, out Vector2 localPoint))
		{
			localPoint = _rect.localPosition;
		}
		localPoint.x += 12f;
		localPoint.y -= 52f;
		_popupRect.localPosition = ClampPopupPosition(localPoint, eventCamera);
	}

	/// <summary>
	/// Screen-space overlay canvases need a null camera for RectTransformUtility, and other modes
	/// use the canvas's world camera. The result is also null when no canvas is found.
	/// </summary>
	private Camera GetPopupEventCamera()
	{
		Canvas canvas = _popupRect != null ? _popupRect.GetComponentInParent<Canvas>() : null;
		return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
	}

	/// <summary>
	/// Keeps the whole popup inside Screen.safeArea converted into parent space, with the size
	/// including local scale. With the top-left pivot, x ranges from the left edge to the right
	/// edge minus the width, and y from the bottom edge plus the height to the top edge. For
	/// example, an area of 0..1920 by 0..1080 and a 400 x 512 popup clamp (1700, 300) to (1520,
	/// 512).
	/// </summary>
	private Vector2 ClampPopupPosition(Vector2 position, Camera eventCamera)
	{
		Rect safeArea = Screen.safeArea;
		Vector2 min = Vector2.zero;
		Vector2 max = Vector2.zero;
		bool convertedBounds =
			RectTransformUtility.ScreenPointToLocalPointInRectangle(_popupParentRect, safeArea.min, eventCamera, out min) &&
			RectTransformUtility.ScreenPointToLocalPointInRectangle(_popupParentRect, safeArea.max, eventCamera, out max);
		if (convertedBounds)
		{
			float popupWidth = _popupRect.rect.width * Mathf.Abs(_popupRect.localScale.x);
			float popupHeight = _popupRect.rect.height * Mathf.Abs(_popupRect.localScale.y);
			float maxX = max.x - popupWidth;
			float minY = min.y + popupHeight;
			// A popup wider or taller than the area is pinned to the left or top edge instead. If
			// either corner fails to convert, the position is returned unchanged.
			position.x = maxX >= min.x ? Mathf.Clamp(position.x, min.x, maxX) : min.x;
			position.y = minY <= max.y ? Mathf.Clamp(position.y, minY, max.y) : max.y;
		}
		return position;
	}

	/// <summary>
	/// Also ends any drag in progress, and leaves the static restore state untouched.
	/// </summary>
	internal void CloseSettingsPopup()
	{
		_popupOpen = false;
		_draggingPopup = false;
		if (_popupRect != null)
		{
			_popupRect.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Changes only the height. Because the pivot is top-left, the popup grows or shrinks downward,
	/// so an open popup is clamped again to keep its bottom inside the safe area. Nothing happens
	/// when the height is already about equal.
	/// </summary>
	internal void ResizeSettingsPopup(float height)
	{
		if (_popupRect == null)
		{
			return;
		}
		Vector2 size = _popupRect.sizeDelta;
		if (Mathf.Approximately(size.y, height))
		{
			return;
		}
		size.y = height;
		_popupRect.sizeDelta = size;
		if (_popupOpen)
		{
			_popupRect.localPosition = ClampPopupPosition(_popupRect.localPosition, GetPopupEventCamera());
		}
	}

	private void ClosePopup()
	{
		CloseSettingsPopup();
	}

	/// <summary>
	/// Flips the configured toolbar between left and right while keeping its row: storage controls
	/// write the container setting and player controls the player setting. Returns early when the
	/// entry is null or the value would not change, so Save runs only after a real change.
	/// </summary>
	private void SelectSide(bool rightSide)
	{
		if (_storage)
		{
			if (ModConfig.ContainerToolbarSide == null)
			{
				return;
			}
			ToolbarSide current = ModConfig.ContainerToolbarSide.Value;
			ToolbarSide selected = WithSide(current, rightSide);
			if (current == selected)
			{
				return;
			}
			ModConfig.ContainerToolbarSide.Value = selected;
		}
		else
		{
			if (ModConfig.PlayerInventoryToolbarSide == null)
			{
				return;
			}
			PlayerToolbarSide current = ModConfig.PlayerInventoryToolbarSide.Value;
			PlayerToolbarSide selected = WithSide(current, rightSide);
			if (current == selected)
			{
				return;
			}
			ModConfig.PlayerInventoryToolbarSide.Value = selected;
		}
		ModConfig.Save();
	}

	/// <summary>
	/// Keeps the same row and applies the requested side; for example, LeftDown with rightSide true
	/// gives RightDown. Any value not listed falls back to the bottom pair.
	/// </summary>
	private static PlayerToolbarSide WithSide(PlayerToolbarSide current, bool rightSide)
	{
		return current switch
		{
			PlayerToolbarSide.LeftTop or PlayerToolbarSide.RightTop => rightSide ? PlayerToolbarSide.RightTop : PlayerToolbarSide.LeftTop,
			PlayerToolbarSide.LeftDown or PlayerToolbarSide.RightDown => rightSide ? PlayerToolbarSide.RightDown : PlayerToolbarSide.LeftDown,
			PlayerToolbarSide.DownLeft or PlayerToolbarSide.DownRight => rightSide ? PlayerToolbarSide.DownRight : PlayerToolbarSide.DownLeft,
			_ => rightSide ? PlayerToolbarSide.DownRight : PlayerToolbarSide.DownLeft
		};
	}

	/// <summary>
	/// Same mapping as above, applied to the container enum.
	/// </summary>
	private static ToolbarSide WithSide(ToolbarSide current, bool rightSide)
	{
		return current switch
		{
			ToolbarSide.RightTop or ToolbarSide.LeftTop => rightSide ? ToolbarSide.RightTop : ToolbarSide.LeftTop,
			ToolbarSide.LeftDown or ToolbarSide.RightDown => rightSide ? ToolbarSide.RightDown : ToolbarSide.LeftDown,
			ToolbarSide.DownLeft or ToolbarSide.DownRight => rightSide ? ToolbarSide.DownRight : ToolbarSide.DownLeft,
			_ => rightSide ? ToolbarSide.DownRight : ToolbarSide.DownLeft
		};
	}

	/// <summary>
	/// Re-reads the config into the settings window so the popup shows current values each time it
	/// opens or is restored.
	/// </summary>
	private void UpdateSelectionMark()
	{
		if (_settingsWindow != null)
		{
			_settingsWindow.RefreshFromConfig();
		}
	}

	/// <summary>
	/// True only for the two bottom placements.
	/// </summary>
	private static bool IsBottomPosition(PlayerToolbarSide side)
	{
		return side == PlayerToolbarSide.DownLeft || side == PlayerToolbarSide.DownRight;
	}

	/// <summary>
	/// Index into the static per-kind arrays: 0 for the player control, 1 for storage.
	/// </summary>
	private int GetStateIndex()
	{
		return _storage ? 1 : 0;
	}

	/// <summary>
	/// The popup lives beside the control, not under it, so it would otherwise outlive the control;
	/// it is deactivated and destroyed here. Deactivating first hides it at once, because Destroy
	/// only takes effect at the end of the frame.
	/// </summary>
	private void OnDestroy()
	{
		if (_popupRect != null)
		{
			int stateIndex = GetStateIndex();
			if (_restorePopupAfterRefresh[stateIndex] && _popupOpen && _popupRect.gameObject.activeSelf)
			{
				// Destroyed and recreated UI panels use OnDestroy as their normal teardown.
				// Let the replacement panel own the popup instead of letting an old panel
				// close the newly rebuilt menu.
				return;
			}
			_popupRect.gameObject.SetActive(false);
			Destroy(_popupRect.gameObject);
		}
	}
}
