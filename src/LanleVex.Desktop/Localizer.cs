using System.Globalization;

namespace LanleVex.Shared;

/// <summary>The pt-BR texts of the program, looked up by key.</summary>
public static class Localizer
{
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["LogErrorCode"] = "Falha na transmissão da tela (código {0})."
    };

    public static string Format(string key, params object?[] args) =>
        string.Format(Culture, Texts.GetValueOrDefault(key, key), args);
}
