/*
 * Turns a .wav file path into a short display name: camel-case joins are split, only runs of
 * letters and digits are kept and joined by single spaces, and any result over 40 characters is
 * shortened.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace TreeSong;

internal static partial class SoundPresetName
{
    private const int MaximumSuggestedLength = 40;

    /// <summary>
    /// For example, "bigDrum_Hit-02.wav" becomes "big Drum Hit 02". For a long name, up to five
    /// words that are neither generic nor all digits are kept in order, stopping at the first word
    /// that would pass 40 characters. If no word qualifies, the first 40 characters of the full
    /// name are used.
    /// </summary>
    public static string FromWavFileName(string path)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);
        string spaced = CamelCaseBoundaryRegex().Replace(fileName, "$1 $2");
        string[] words = FileNameWordRegex().Matches(spaced).Select(match => match.Value).ToArray();
        string full = string.Join(" ", words);
        if (full.Length <= MaximumSuggestedLength)
            return full;

        // Choose meaningful words before truncating the full name.
        var selectedWords = new List<string>();
        foreach (string word in words.Where(word => !GenericWords.Contains(word) && !word.All(char.IsDigit)))
        {
            int separatorLength = selectedWords.Count;
            if (selectedWords.Sum(candidate => candidate.Length) + separatorLength + word.Length > MaximumSuggestedLength)
                break;
            if (selectedWords.Count == 5)
                break;
            selectedWords.Add(word);
        }

        string compact = string.Join(" ", selectedWords);
        if (!string.IsNullOrWhiteSpace(compact))
            return compact;
        return full[..MaximumSuggestedLength].TrimEnd();
    }

    private static readonly HashSet<string> GenericWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "at", "audio", "by", "download", "effect", "for", "free", "from", "in",
        "mixkit", "of", "on", "sample", "sound", "the", "to", "wav", "with"
    };

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex FileNameWordRegex();

    /// <summary>
    /// Splits only a lowercase letter followed by an uppercase one, so "kickDrum" splits but
    /// "HTTPServer" stays whole.
    /// </summary>
    [GeneratedRegex(@"([a-z])([A-Z])")]
    private static partial Regex CamelCaseBoundaryRegex();
}
