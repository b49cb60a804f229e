/*
 * Marks equipped hotbar slots by placing a tinted overlay image over each slot's background. Unity
 * calls Update each frame, and each frame runs in order: poll the config file for outside edits,
 * find or reuse the cached Hotbar and its slot children, rebuild the mask sprite when _styleDirty
 * is set, then read row 0 of the local player's inventory and show or hide each slot's overlay.
 * Game and UI types are reached through reflection handles resolved once in Awake; if that fails,
 * _broken stays true and Update does nothing. A frame that throws clears the cache, and enough
 * consecutive failures disable the plugin.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HotbarTint;

[BepInPlugin("nova.hotbartint", "Hotbar Tint", HotbarTintPlugin.Version)]
public class HotbarTintPlugin : BaseUnityPlugin
{
    public const string Version = "1.0.5";

    /// <summary>
    /// Seconds between full scene scans while no usable Hotbar is cached; measured with unscaled
    /// time so a paused game does not stall the search.
    /// </summary>
    private const float SearchInterval = 2f;
    private const float ConfigPollInterval = 1f;
    /// <summary>
    /// ScanSlots deletes any existing child with this name, so a rescan does not stack a second
    /// overlay on a slot.
    /// </summary>
    private const string OverlayName = "novaTint";
    /// <summary>
    /// With 3, FindSlotParent accepts the Hotbar itself, one of its children or one of its
    /// grandchildren as the parent of the slots.
    /// </summary>
    private const int MaxSlotDepth = 3;

    private ConfigEntry<string> _mode, _color;
    private ConfigEntry<float> _opacity;
    private ConfigEntry<int> _glowWidth;
    private ConfigEntry<bool> _debugLog, _fixFill;

    /// <summary>
    /// Filled by ResolveReflection; _shared and _itemName may stay null because they only feed
    /// debug item names.
    /// </summary>
    private FieldInfo _localPlayer;
    private MethodInfo _getInventory, _getItemAt;
    private FieldInfo _equipped, _shared, _itemName;
    private Type _imageType;
    private PropertyInfo _imgSprite, _imgColor, _imgRaycast;

    /// <summary>
    /// Once true, Update returns immediately for the rest of the plugin's lifetime.
    /// </summary>
    private bool _broken;
    private Transform _hotbar, _slotParent;
    /// <summary>
    /// _emptySearches counts searches that found an active Hotbar with no usable slots; it returns
    /// to zero only after a successful search.
    /// </summary>
    private int _emptySearches, _errorsInARow;
    private float _nextSearch, _nextConfigPoll;
    /// <summary>
    /// Last-write UTC time of the config file, or DateTime.MinValue when the file does not exist.
    /// </summary>
    private DateTime _configStamp;
    /// <summary>
    /// Starts true so the first Hotbar found gets a sprite and color before any overlay is created.
    /// </summary>
    private bool _styleDirty = true;

    private readonly List<Slot> _slots = new();
    private Sprite _sprite;
    private TintMode _activeMode;
    private Color _activeColor;
    private string _lastEquippedLog;

    /// <summary>
    /// Per-slot cache; Column is the 0-based inventory column, and Overlay and Image stay null
    /// until the slot first needs marking.
    /// </summary>
    private class Slot
    {
        public int Column;
        public Transform Root;
        public RectTransform Bg;
        public Behaviour Fill;
        public GameObject Overlay;
        public Component Image;
        public bool Shown;
    }

    /// <summary>
    /// Any setting change only sets _styleDirty; the sprite is rebuilt on the next frame that has a
    /// Hotbar. The file stamp is taken here, so the first poll reloads only if the file changes
    /// after startup.
    /// </summary>
    private void Awake()
    {
        _mode = Config.Bind("General", "Mode", "Background",
            new ConfigDescription("How an equipped hotbar slot is marked.", new AcceptableValueList<string>("Background", "Glow", "Off")));
        _color = Config.Bind("General", "Color", TintLogic.DefaultColor, "Marker color, #RRGGBB or #RRGGBBAA.");
        _opacity = Config.Bind("General", "Opacity", TintLogic.DefaultOpacity,
            new ConfigDescription("Marker opacity.", new AcceptableValueRange<float>(0f, 1f)));
        _glowWidth = Config.Bind("General", "GlowWidth", 3,
            new ConfigDescription("Rim width in px for Glow mode.", new AcceptableValueRange<int>(1, 6)));
        _fixFill = Config.Bind("Compatibility", "FixSeneaLFill", true,
            "SeneaL UI 1.2.2 leaves a slot's fill off after its item is unequipped, so the slot looks washed out. "
            + "On = turn the fill back on for occupied, unequipped slots.");
        _debugLog = Config.Bind("Debug", "DebugLog", false,
            "Log slot -> inventory cell -> item whenever the equipped set changes.");
        Config.SettingChanged += (_, _) => _styleDirty = true;
        _configStamp = ConfigStamp();

        _broken = !ResolveReflection();
    }

    /// <summary>
    /// Finds the inventory and item types from the return types of GetInventory and GetItemAt, so
    /// their names never need to be known. A missing type throws because throwOnError is true; a
    /// missing method throws at .ReturnType. Both cases end in the catch, which logs the error and
    /// returns false.
    /// </summary>
    private bool ResolveReflection()
    {
        try
        {
            var player = Type.GetType("Player, assembly_valheim", true);
            _localPlayer = player.GetField("m_localPlayer", BindingFlags.Static | BindingFlags.Public);
            _getInventory = player.GetMethod("GetInventory", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);

            var inventory = _getInventory.ReturnType;
            _getItemAt = inventory.GetMethod("GetItemAt", [typeof(int), typeof(int)]);

            var itemData = _getItemAt.ReturnType;
            _equipped = itemData.GetField("m_equipped");
            _shared = itemData.GetField("m_shared");
            _itemName = _shared?.FieldType.GetField("m_name");

            _imageType = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI", true);
            _imgSprite = _imageType.GetProperty("sprite");
            _imgColor = _imageType.GetProperty("color");
            _imgRaycast = _imageType.GetProperty("raycastTarget");

            // _getInventory and _getItemAt are left out here because a null value there has
            // already thrown.
            if (_localPlayer == null || _equipped == null || _imgSprite == null || _imgColor == null || _imgRaycast == null)
            {
                throw new MissingMemberException("a required game/UI member is missing");
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError("HotbarTint disabled: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Order matters: a config reload sets _styleDirty before ApplyStyle runs in the same frame,
    /// and ApplyStyle runs before MarkEquipped so new overlays get the current sprite.
    /// </summary>
    private void Update()
    {
        if (_broken)
        {
            return;
        }

        try
        {
            PollConfigFile();
            if (!FindHotbar())
            {
                return;
            }

            if (_styleDirty)
            {
                ApplyStyle();
            }

            MarkEquipped();
            _errorsInARow = 0;
        }
        catch (Exception ex)
        {
            // With MaxErrorsInARow at 3, errors 1 and 2 clear the cache and retry on the next
            // frame, and a third consecutive error disables the plugin; one clean frame resets the
            // count.
            if (TintLogic.OnFrameError(++_errorsInARow) == ErrorAction.Disable)
            {
                _broken = true;
                Logger.LogError($"HotbarTint disabled after {_errorsInARow} errors in a row: {ex}");
            }
            else
            {
                Logger.LogWarning($"HotbarTint: error {_errorsInARow}/{TintLogic.MaxErrorsInARow}, resetting the Hotbar cache: {ex}");
                ResetCache();
            }
        }
    }

    private void ResetCache()
    {
        _hotbar = null;
        _slotParent = null;
        _slots.Clear();
    }

    /// <summary>
    /// Picks up edits made to the file outside the game, checking at most once per
    /// ConfigPollInterval.
    /// </summary>
    private void PollConfigFile()
    {
        if (Time.unscaledTime < _nextConfigPoll)
        {
            return;
        }

        _nextConfigPoll = Time.unscaledTime + ConfigPollInterval;
        var stamp = ConfigStamp();
        if (stamp == _configStamp)
        {
            return;
        }

        // The stamp is stored before Reload, so a reload that throws is not retried until the file
        // changes again.
        _configStamp = stamp;
        // Saving is switched off so the reloaded values are not written back to the file; the
        // finally block restores the old setting even if Reload throws.
        var saveOnSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        try
        {
            Config.Reload();
        }
        finally
        {
            Config.SaveOnConfigSet = saveOnSet;
        }
        _styleDirty = true;
    }

    private DateTime ConfigStamp()
        => File.Exists(Config.ConfigFilePath) ? File.GetLastWriteTimeUtc(Config.ConfigFilePath) : DateTime.MinValue;

    /// <summary>
    /// Fast path: the cached Hotbar is still active and has slots; if any slot's Root or Bg has
    /// been destroyed, the slots are rescanned under the same Hotbar. Otherwise a full search runs
    /// at most once per SearchInterval and takes the first active Hotbar that yields slots.
    /// </summary>
    private bool FindHotbar()
    {
        if (_hotbar != null && _hotbar.gameObject.activeInHierarchy && _slots.Count > 0)
        {
            if (_slots.Exists(s => s.Root == null || s.Bg == null))
            {
                ScanSlots();
            }
            return _slots.Count > 0;
        }

        if (Time.unscaledTime < _nextSearch)
        {
            return false;
        }

        _nextSearch = Time.unscaledTime + SearchInterval;
        ResetCache();

        var foundHotbar = false;
        // FindObjectsOfTypeAll also returns inactive and non-scene objects, which is why the
        // activeInHierarchy check follows.
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (t.name != "Hotbar" || !t.gameObject.activeInHierarchy)
            {
                continue;
            }

            foundHotbar = true;
            _hotbar = t;
            ScanSlots();
            if (_slots.Count > 0)
            {
                break;
            }
        }

        if (_slots.Count > 0)
        {
            _emptySearches = 0;
            if (_debugLog.Value)
            {
                Logger.LogInfo($"HotbarTint: found Hotbar with {_slots.Count} slots under {_slotParent?.name}");
            }
            return true;
        }

        _hotbar = null;
        // The check uses == 3, so the warning is logged once per run of failed searches, not on
        // every later one.
        if (foundHotbar && ++_emptySearches == 3)
        {
            Logger.LogWarning("HotbarTint: found SeneaL's Hotbar but no slot1..slot8 with a bg under it; the HUD layout may have changed.");
        }
        return false;
    }

    // Probe the Hotbar itself first, then its children, down to the given depth.
    private static Transform FindSlotParent(Transform root, int depth)
    {
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child.name == "slot1" && child.Find("bg") != null)
            {
                return root;
            }
        }

        if (depth <= 1)
        {
            return null;
        }

        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindSlotParent(root.GetChild(i), depth - 1);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a Behaviour from the slot's opq child, or null when that child is missing.
    /// MarkEquipped re-enables it when the fill fix applies.
    /// </summary>
    private static Behaviour FindFill(Transform slot)
    {
        var opq = slot.Find("opq");
        return opq != null ? opq.GetComponent<Behaviour>() : null;
    }

    /// <summary>
    /// Keeps only children whose name maps to a column and whose bg child is a RectTransform. Every
    /// new Slot starts without an overlay, so the method sets _styleDirty.
    /// </summary>
    private void ScanSlots()
    {
        _slots.Clear();
        _slotParent = _hotbar != null ? FindSlotParent(_hotbar, MaxSlotDepth) : null;
        if (_slotParent == null)
        {
            return;
        }

        for (var i = 0; i < _slotParent.childCount; i++)
        {
            var t = _slotParent.GetChild(i);
            var column = TintLogic.SlotColumn(t.name);
            if (column < 0)
            {
                continue;
            }

            if (!(t.Find("bg") is RectTransform bg))
            {
                continue;
            }

            var existing = t.Find(OverlayName);
            if (existing != null)
            {
                Destroy(existing.gameObject);
            }

            _slots.Add(new Slot { Column = column, Root = t, Bg = bg, Fill = FindFill(t) });
        }

        _styleDirty = true;
    }

    /// <summary>
    /// The old texture is destroyed along with the old sprite because each sprite owns a texture
    /// made in BuildSprite. Only existing overlays are updated here; CreateOverlay reads _sprite
    /// and _activeColor when it builds a new one.
    /// </summary>
    private void ApplyStyle()
    {
        _styleDirty = false;
        _activeMode = TintLogic.ParseMode(_mode.Value);
        var parsed = TintLogic.ParseColor(_color.Value, _opacity.Value);
        _activeColor = new Color(parsed.R, parsed.G, parsed.B, parsed.A);

        if (_sprite != null)
        {
            Destroy(_sprite.texture);
            Destroy(_sprite);
        }
        _sprite = BuildSprite(TintLogic.BuildMask(_activeMode, _glowWidth.Value));

        foreach (var s in _slots)
        {
            if (s.Overlay == null)
            {
                continue;
            }
            _imgSprite.SetValue(s.Image, _sprite, null);
            _imgColor.SetValue(s.Image, _activeColor, null);
        }
    }

    /// <summary>
    /// The texture is white, so the Image color supplies the tint and the mask supplies per-pixel
    /// alpha. Mask row y is written to texture row size-1-y, so row 0 of a 68-pixel mask lands in
    /// row 67. The mask is symmetric about its center, so this flip does not change the image.
    /// </summary>
    private static Sprite BuildSprite(float[] mask)
    {
        const int size = TintLogic.MaskSize;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "HotbarTintMask" };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                pixels[(size - 1 - y) * size + x] = new Color(1f, 1f, 1f, mask[y * size + x]);
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Reads the item at (column, 0) for each slot. The cast to UnityEngine.Object uses Unity's
    /// equality, so a destroyed or absent player counts as no inventory, and then every slot is
    /// unmarked.
    /// </summary>
    private void MarkEquipped()
    {
        var player = _localPlayer.GetValue(null);
        var inventory = player as UnityEngine.Object != null ? _getInventory.Invoke(player, null) : null;
        // When debug logging is on, log starts empty and collects entries such as "
        // slot1=(0,0):name". It is printed only when it differs from the last one, so it appears
        // only when the equipped set changes.
        var log = _debugLog.Value ? "" : null;

        foreach (var s in _slots)
        {
            var item = inventory != null ? _getItemAt.Invoke(inventory, [s.Column, 0]) : null;
            var equipped = item != null && (bool)_equipped.GetValue(item);
            // In Off mode every overlay is hidden, but the fill restoration below still runs.
            var show = _activeMode != TintMode.Off && TintLogic.ShouldMark(item != null, equipped);

            if (show && log != null)
            {
                log += $" {s.Root.name}=({s.Column},0):{ItemName(item)}";
            }

            SetShown(s, show);

            // Re-find before restoring: the game may rebuild the slot under the same name without
            // re-running ScanSlots, leaving a stale Behaviour reference pointing at a destroyed object.
            if (s.Fill == null)
            {
                s.Fill = FindFill(s.Root);
            }
            if (s.Fill != null && TintLogic.ShouldRestoreFill(_fixFill.Value, item != null, equipped, s.Fill.enabled))
            {
                s.Fill.enabled = true;
            }
        }

        if (log != null && log != _lastEquippedLog)
        {
            _lastEquippedLog = log;
            Logger.LogInfo("HotbarTint equipped:" + (log.Length == 0 ? " none" : log));
        }
    }

    /// <summary>
    /// Returns "?" when the shared data or its name cannot be read.
    /// </summary>
    private string ItemName(object item)
    {
        var shared = _shared?.GetValue(item);
        return shared == null ? "?" : _itemName?.GetValue(shared) as string ?? "?";
    }

    /// <summary>
    /// Overlays are built lazily on the first show. A new or destroyed overlay resets Shown to
    /// false, and a new overlay starts inactive, so the comparison below activates it.
    /// </summary>
    private void SetShown(Slot s, bool show)
    {
        if (s.Overlay == null)
        {
            s.Shown = false;
            if (!show)
            {
                return; // never equipped here: don't build UI we won't tint
            }
            CreateOverlay(s);
        }

        if (show == s.Shown)
        {
            return;
        }

        s.Shown = show;
        s.Overlay.SetActive(show);
    }

    /// <summary>
    /// Copies bg's anchors, pivot, position, size and scale so the overlay covers the same
    /// rectangle. Raycast is off so clicks pass through to the slot. The overlay is created
    /// inactive, and SetShown activates it.
    /// </summary>
    private void CreateOverlay(Slot s)
    {
        var go = new GameObject(OverlayName, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(s.Root, false);
        rt.SetSiblingIndex(s.Bg.GetSiblingIndex() + 1); // directly above bg
        rt.anchorMin = s.Bg.anchorMin;
        rt.anchorMax = s.Bg.anchorMax;
        rt.pivot = s.Bg.pivot;
        rt.anchoredPosition = s.Bg.anchoredPosition;
        rt.sizeDelta = s.Bg.sizeDelta;
        rt.localScale = s.Bg.localScale;

        var image = go.AddComponent(_imageType);
        _imgSprite.SetValue(image, _sprite, null);
        _imgColor.SetValue(image, _activeColor, null);
        _imgRaycast.SetValue(image, false, null);

        go.SetActive(false);
        s.Overlay = go;
        s.Image = image;
    }

    /// <summary>
    /// Cleans up the overlays of the slots still cached, then the sprite and its texture.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var s in _slots)
        {
            if (s.Overlay != null)
            {
                Destroy(s.Overlay);
            }
        }
        if (_sprite != null)
        {
            Destroy(_sprite.texture);
            Destroy(_sprite);
        }
    }
}
