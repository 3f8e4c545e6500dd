// Stand-in for TextMeshPro (Il2CppTMPro, not the real one): text components holding what is set, fonts with a character set, plain text measuring.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro;

// Low bits: 1 left, 2 centre; high bits: 256 top, 512 middle.
public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

public class TMP_Asset : ScriptableObject { }

// A font asset: the characters it has, and fallbacks.
public class TMP_FontAsset : TMP_Asset
{
    private readonly HashSet<char> _chars = new HashSet<char>();
    public TMP_FontAsset(string name, string characters) { this.name = name; _chars.UnionWith(characters ?? ""); }
    // Extra hook: a font asset with a name and the characters it can draw.
    public static TMP_FontAsset Create(string name, string characters) => new TMP_FontAsset(name, characters);

    public List<TMP_FontAsset> fallbackFontAssetTable { get; } = new List<TMP_FontAsset>();
    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        => _chars.Contains(character) || (searchFallbacks && fallbackFontAssetTable.Any(f => f != null && f != this && f.HasCharacter(character)));
}

public abstract class TMP_Text : MaskableGraphic
{
    private string _text = "";
    public string text { get => _text; set => _text = value ?? ""; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public bool richText { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool overrideColorTags { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public float lineSpacing { get; set; }

    // Plain measuring: rich-text tags dropped, each character half the font size wide, each line 1.2 font sizes high.
    public Vector2 GetPreferredValues(string value)
    {
        if (string.IsNullOrEmpty(value)) return Vector2.zero;
        string[] lines = (richText ? Regex.Replace(value, "<[^>]*>", "") : value).Split('\n');
        return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
    }

    // The text's box inside the rect, placed by the alignment; zero-size when there is no text.
    public Bounds textBounds
    {
        get
        {
            Vector2 size = GetPreferredValues(_text);
            if (size.x <= 0f) return default;
            Rect r = rectTransform != null ? rectTransform.rect : default;
            int a = (int)alignment;
            float x = (a & 1) != 0 ? r.xMin + size.x / 2f : r.center.x;
            float y = (a & 256) != 0 ? r.yMax - size.y / 2f : r.center.y;
            return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
        }
    }
}

public class TextMeshProUGUI : TMP_Text { }

// The world-space text: carries a MeshRenderer like the real one.
public class TextMeshPro : TMP_Text
{
    internal override void OnAttached()
    {
        base.OnAttached();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
    }
}
