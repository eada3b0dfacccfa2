/*
 * Reads and writes the plan catalog as indented web-style JSON in plans.json under the local
 * profile. Load falls back to PlanCatalog.Default when the file is missing, holds malformed JSON,
 * or doesn't hold exactly the three required plan codes. SaveAsync writes a .tmp file first and
 * moves it over the catalog, so an interrupted write leaves the previous file in place.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Threading.Tasks;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop.Services;

/// <summary>Persiste o catálogo de planos no perfil local do Windows, preservando a cópia anterior se a gravação falhar.</summary>
public sealed class PlanCatalogService
{
    private readonly string _catalogPath;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public PlanCatalogService(string? dataDirectory = null)
    {
        var directory = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleVex");
        Directory.CreateDirectory(directory);
        _catalogPath = Path.Combine(directory, "plans.json");
    }

    public PlanCatalog Load()
    {
        if (!File.Exists(_catalogPath)) return PlanCatalog.Default;
        try
        {
            // Only JsonException is caught, so file read errors still propagate to the caller.
            var catalog = JsonSerializer.Deserialize<PlanCatalog>(File.ReadAllText(_catalogPath, Encoding.UTF8), _jsonOptions);
            // A count of 3 plus the presence of every required code rules out both duplicates and
            // extras. For example, codes initial, team, team lack professional, so Default is
            // used.
            return catalog?.Plans is { Count: 3 } &&
                new[] { "initial", "team", "professional" }.All(code => catalog.Plans.Any(plan => plan.Code == code))
                ? catalog
                : PlanCatalog.Default;
        }
        catch (JsonException)
        {
            return PlanCatalog.Default;
        }
    }

    public async Task SaveAsync(PlanCatalog catalog)
    {
        var temporaryPath = _catalogPath + ".tmp";
        var json = JsonSerializer.Serialize(catalog, _jsonOptions);
        await File.WriteAllTextAsync(temporaryPath, json, Encoding.UTF8);
        // The move replaces the old catalog in one step, and only after the new JSON is fully
        // written.
        File.Move(temporaryPath, _catalogPath, overwrite: true);
    }
}
