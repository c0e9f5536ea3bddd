/*
 * Named absorption-only presets and a way to turn each into a Material. MaterialPreset stores a
 * name, per-band absorption and one scattering value. ToMaterial repeats that scattering value in
 * every band and sets transmission to zero. MaterialPresets.All lists 23 presets, each with six
 * absorption bands and scattering 0.1, so every Material made from them has BandCount 6.
 */
using System.Collections.Generic;
namespace Orca.Core.Scenes;

/// <summary>
/// A single overall scattering value covers the whole surface, since these
/// presets only store band-dependent absorption.
/// </summary>
public sealed class MaterialPreset
{
    public string Name { get; }
    public double[] Absorption { get; }
    public double Scattering { get; }

    /// <summary>
    /// Nothing is checked here. A null, empty or out-of-range absorption array, or scattering
    /// outside 0 to 1, only throws later, when ToMaterial hands the values to the Material
    /// constructor.
    /// </summary>
    public MaterialPreset(string name, double[] absorption, double scattering)
    {
        Name = name;
        Absorption = absorption;
        Scattering = scattering;
    }

    /// <summary>
    /// Each call builds a new Material. For a six-band preset with scattering 0.1, sc becomes six
    /// copies of 0.1 and transmission is new double[6], all zeros. Material copies the absorption
    /// array rather than sharing the preset's.
    /// </summary>
    public Material ToMaterial()
    {
        int bands = Absorption.Length;
        var sc = new double[bands];
        for (int i = 0; i < bands; i++) sc[i] = Scattering;
        // Transmission of zero in every band means nothing passes through a preset surface.
        return new Material(Absorption, sc, new double[bands]);
    }
}

/// <summary>
/// All presets share one frequency axis of six absorption bands, lowest first.
/// Each preset uses a single overall scattering value.
/// </summary>
public static class MaterialPresets
{
    /// <summary>
    /// The entries are used as ordered in this list. Every entry has six bands, so these Materials
    /// can be mixed with each other in one SoundScene. They cannot be mixed with materials that use
    /// a different band count, because SoundScene rejects that.
    /// </summary>
    public static readonly IReadOnlyList<MaterialPreset> All = new[]
    {
        new MaterialPreset("Exposed concrete",                          [0.01, 0.02, 0.02, 0.02, 0.03, 0.04],        0.1),
        new MaterialPreset("Mortar / plaster / tile / marble finish",   [0.01, 0.01, 0.02, 0.02, 0.02, 0.03],        0.1),
        new MaterialPreset("Wall cloth on concrete",                    [0.03, 0.03, 0.03, 0.04, 0.06, 0.08],        0.1),
        new MaterialPreset("Wood joist / stage floor",                  [0.16, 0.14, 0.11, 0.08, 0.08, 0.07],        0.1),
        new MaterialPreset("Gypsum board 9-12 mm + 45 mm air",          [0.26, 0.13, 0.09, 0.05, 0.05, 0.05],        0.1),
        new MaterialPreset("Lauan plywood 6-9 mm + 45 mm air",          [0.15, 0.28, 0.12, 0.07, 0.07, 0.08],        0.1),
        new MaterialPreset("Glass window, wood sash",                   [0.35, 0.25, 0.18, 0.12, 0.07, 0.04],        0.1),
        new MaterialPreset("Needle-punch carpet",                       [0.03, 0.04, 0.06, 0.1, 0.2, 0.35],          0.1),
        new MaterialPreset("Pile carpet 10 mm",                         [0.09, 0.1, 0.2, 0.25, 0.3, 0.4],            0.1),
        new MaterialPreset("Velvet curtain, flat",                      [0.05, 0.07, 0.13, 0.22, 0.32, 0.35],        0.1),
        new MaterialPreset("Velvet curtain, 2x pleats + 100 mm air",    [0.1, 0.25, 0.55, 0.65, 0.7, 0.7],           0.1),
        new MaterialPreset("Glass wool 50 mm, no air space",            [0.2, 0.65, 0.9, 0.85, 0.8, 0.85],           0.1),
        new MaterialPreset("Rock wool 50 mm, no air space",             [0.2, 0.65, 0.95, 0.9, 0.85, 0.9],           0.1),
        new MaterialPreset("Sprayed rock wool 25 mm",                   [0.12, 0.35, 0.8, 0.88, 0.85, 0.9],          0.1),
        new MaterialPreset("Wood-wool cement board 25 mm",              [0.03, 0.14, 0.3, 0.55, 0.65, 0.6],          0.1),
        new MaterialPreset("Perforated board 13% + glass wool 50 mm + 45 mm air", [0.13, 0.32, 0.78, 0.69, 0.4, 0.31], 0.1),
        new MaterialPreset("P-tile floor on concrete",                  [0.01, 0.02, 0.02, 0.02, 0.03, 0.04],        0.1),
        new MaterialPreset("Glass window 10 mm, no sash",               [0.15, 0.06, 0.04, 0.03, 0.02, 0.02],        0.1),
        new MaterialPreset("Stage reflector panel",                     [0.2, 0.13, 0.1, 0.07, 0.06, 0.06],          0.1),
        new MaterialPreset("Proscenium opening",                        [0.3, 0.35, 0.4, 0.45, 0.5, 0.55],           0.1),
        new MaterialPreset("Rock wool acoustic board 12 mm + 300 mm air", [0.35, 0.3, 0.4, 0.55, 0.65, 0.7],        0.1),
        new MaterialPreset("Perforated board 6% + 45 mm air (no infill)", [0.03, 0.09, 0.46, 0.31, 0.18, 0.15],     0.1),
        new MaterialPreset("Perforated board 6% + rock wool 25 mm + 300 mm air", [0.68, 0.82, 0.58, 0.53, 0.33, 0.23], 0.1),
    };
}
