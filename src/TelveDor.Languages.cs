namespace TelveDor;

/// <summary>An output language for writing mode: tab cycles through these, each with its own
/// instruction added to the prompt (e.g. "write the final text in Bangla, in Bengali
/// script"), so the same animation just asks for a different language.</summary>
internal sealed record OutputLanguage(string Id, string Label, string Prompt)
{
    /// <summary>Every output language, plain English first (English / বাংলা /
    /// हिन्दी Hindi / اردو Urdu / العربية Arabic / Français / Español / Deutsch /
    /// 中文 / 日本語 / Bahasa Melayu).</summary>
    public static readonly OutputLanguage[] All =
    {
        new("en", "English", "English"),
        new("bn", "বাংলা", "Bangla, in Bengali script (বাংলা)"),
        new("hi", "हिन्दी Hindi", "Hindi, in Devanagari script (हिन्दी)"),
        new("ur", "اردو Urdu", "Urdu, in Urdu script (اردو)"),
        new("ar", "العربية Arabic", "Arabic, in Arabic script (العربية)"),
        new("fr", "Français", "French"),
        new("es", "Español", "Spanish"),
        new("de", "Deutsch", "German"),
        new("zh", "中文", "Simplified Chinese (中文)"),
        new("ja", "日本語", "Japanese (日本語)"),
        new("ms", "Bahasa Melayu", "Malay"),
    };
    /// <summary>
    /// Never returns null: an unknown id gives All[0], so English must stay first in the array.
    /// </summary>
    public static OutputLanguage Find(string id) => All.FirstOrDefault(l => l.Id == id) ?? All[0];
    public bool IsEnglish => Id == "en";
}
