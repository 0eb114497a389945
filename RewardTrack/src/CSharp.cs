using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp;

namespace RewardTrack;

/// <summary>Names that can stand in the C# code the seasons are written into.</summary>
public static class CSharp
{
    /// <summary>
    /// A letter or _ first, then letters, digits or _, and no C# keyword; null or empty is not.
    /// </summary>
    public static bool IsIdentifier(string? text) =>
        !string.IsNullOrEmpty(text)
        && (char.IsLetter(text[0]) || text[0] == '_')
        && text.All(c => char.IsLetterOrDigit(c) || c == '_')
        && SyntaxFacts.GetKeywordKind(text) == SyntaxKind.None;

    /// <summary>
    /// The words of a name joined, the first lower-case and each later one capitalised, with all
    /// but letters and digits dropped: "Season 3" gives "season3".
    /// </summary>
    public static string IdentifierFrom(string? name)
    {
        var code = new StringBuilder();
        foreach (var word in Regex.Split(name ?? "", @"[^\p{L}\p{Nd}]+"))
        {
            if (word.Length == 0) continue;
            code.Append(code.Length == 0
                ? word.ToLowerInvariant()
                : char.ToUpperInvariant(word[0]) + word.Substring(1).ToLowerInvariant());
        }
        return code.ToString();
    }
}
