using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Interface language of this computer: Automatic (the OS UI language), English or Polski. English
/// texts are the keys; the Polish ones ship in the embedded pl.txt, one "English TAB Polish" line
/// each. A text without a translation stays English.
/// </summary>
internal static class MacLocalization
{
    private static readonly List<WeakReference<Control>> Trees = [];
    // The English source of each translated property, and the text last shown for it: a control
    // whose text no longer matches was given a new text by the code, which becomes the source.
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, (string Source, string Shown)>> Sources = new();
    private static readonly Lazy<Dictionary<string, string>> Polish = new(LoadPolish);
    private static string _code = MacLocalPreferences.Get("language") ?? "auto";

    internal sealed record LanguageOption(string Code, string Name)
    {
        public override string ToString() => Name;
    }

    public static IReadOnlyList<LanguageOption> LanguageOptions { get; } =
        [new("auto", "Automatic"), new("en", "English"), new("pl", "Polski")];

    public static LanguageOption CurrentOption => LanguageOptions.FirstOrDefault(x => x.Code == _code) ?? LanguageOptions[0];

    private static bool IsPolish => _code == "pl" ||
                                    (_code == "auto" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl");

    public static string T(string text) => IsPolish && Polish.Value.TryGetValue(text, out var polish) ? polish : text;

    /// <summary>Saves the choice for this computer and translates every tracked tree at once.</summary>
    public static bool SetLanguage(string code, out string error)
    {
        try
        {
            MacLocalPreferences.Set("language", code);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }

        _code = code;
        Trees.RemoveAll(x => !x.TryGetTarget(out _));
        foreach (var tree in Trees.ToList())
            if (tree.TryGetTarget(out var root)) Translate(root);
        error = "";
        return true;
    }

    /// <summary>Translates the tree now and again whenever the language changes.</summary>
    public static void TrackTree(Control root)
    {
        if (!Trees.Any(x => x.TryGetTarget(out var tracked) && tracked == root))
            Trees.Add(new WeakReference<Control>(root));
        Translate(root);
    }

    private static void Translate(Control root)
    {
        foreach (var item in root.GetSelfAndLogicalDescendants())
        {
            switch (item)
            {
                case TextBlock textBlock:
                    Apply(textBlock, TextBlock.TextProperty);
                    break;
                case TextBox textBox:
                    Apply(textBox, TextBox.WatermarkProperty);
                    break;
                case Window window:
                    Apply(window, Window.TitleProperty);
                    break;
                case Button button when button.Content is string:
                    Apply(button, ContentControl.ContentProperty);
                    break;
            }
        }
    }

    private static void Apply(AvaloniaObject target, AvaloniaProperty property)
    {
        var texts = Sources.GetOrCreateValue(target);
        // A text the code sets later, such as a status, is translated as it is set.
        if (texts.TryAdd(property, ("", "")))
            target.PropertyChanged += (_, e) =>
            {
                if (e.Property == property) Apply(target, property);
            };
        if (target.GetValue(property) is not string current || current.Length == 0) return;
        var source = texts[property].Shown == current ? texts[property].Source : current;
        var shown = T(source);
        texts[property] = (source, shown);
        if (shown != current) target.SetValue(property, shown);
    }

    private static Dictionary<string, string> LoadPolish()
    {
        using var stream = typeof(MacLocalization).Assembly.GetManifestResourceStream("pl.txt");
        using var reader = new StreamReader(stream!);
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
            if (line.Split('\t') is [var english, var polish]) texts[english] = polish;
        return texts;
    }
}
