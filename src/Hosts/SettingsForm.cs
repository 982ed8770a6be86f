using TorroNex.Core;
using TorroNex.Rendering;

namespace TorroNex.Hosts;

/// <summary>
/// The /c settings dialog, built in code. It edits a clone of the settings: OK saves the clone
/// through the store (clamped) and Cancel drops it. Each input is named after the SaverSettings
/// property it edits, and an effect parameter's input after its GetParam key, e.g. "fractal.shape".
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>The caps SaverSettings.Clamp keeps; 0 is uncapped.</summary>
    private static readonly int[] FpsCaps = { 0, 24, 30, 60, 120, 144 };
    /// <summary>A parameter slider moves in this many steps from Min to Max.</summary>
    private const int SliderSteps = 100;

    private readonly ISettingsStore _store;
    private readonly SaverSettings _settings;
    /// <summary>Every effect except the test pattern, then Shuffle as an effect with no parameters.</summary>
    private readonly List<EffectDescriptor> _choices;
    private readonly ComboBox _effect, _palette, _fps;
    private readonly NumericUpDown _shuffleSeconds, _speed, _brightness, _quality;
    private readonly CheckedListBox _excluded;
    private readonly TableLayoutPanel _params = Grid();

    public SettingsForm(ISettingsStore store, SaverSettings settings, EffectRegistry registry)
    {
        _store = store;
        _settings = settings.Clone().Clamp();
        _choices = registry.Descriptors().Where(d => d.Id != "test")
            .Append(new EffectDescriptor(SaverSettings.ShuffleId, "Shuffle", Array.Empty<EffectParam>())).ToList();
        var effects = _choices.Take(_choices.Count - 1).ToList();

        Text = "TorroNex Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var grid = Grid();
        grid.Padding = new Padding(8);
        // An unknown id selects the first effect, as EffectRegistry.Create falls back to it.
        _effect = Row(grid, "Effect", nameof(SaverSettings.EffectId), List(_choices.Select(d => d.DisplayName),
            Math.Max(0, _choices.FindIndex(d => string.Equals(d.Id, _settings.EffectId, StringComparison.OrdinalIgnoreCase)))));
        _shuffleSeconds = Row(grid, "Shuffle every (s)", nameof(SaverSettings.ShuffleSeconds),
            Number(SaverSettings.ShuffleSecondsMin, SaverSettings.ShuffleSecondsMax, _settings.ShuffleSeconds, 0));
        _excluded = Row(grid, "Shuffle skips", nameof(SaverSettings.ShuffleExcluded),
            new CheckedListBox { CheckOnClick = true, Width = 220, Height = 120 });
        foreach (var d in effects) _excluded.Items.Add(d.DisplayName, _settings.IsExcluded(d.Id));
        _speed = Row(grid, "Speed", nameof(SaverSettings.Speed),
            Number(SaverSettings.SpeedMin, SaverSettings.SpeedMax, _settings.Speed));
        _palette = Row(grid, "Palette", nameof(SaverSettings.Palette),
            List(Palettes.Names, Palettes.IndexOf(_settings.Palette)));
        _brightness = Row(grid, "Brightness", nameof(SaverSettings.Brightness),
            Number(SaverSettings.BrightnessMin, SaverSettings.BrightnessMax, _settings.Brightness));
        _quality = Row(grid, "Quality scale", nameof(SaverSettings.QualityScale),
            Number(SaverSettings.QualityMin, SaverSettings.QualityMax, _settings.QualityScale));
        _fps = Row(grid, "FPS cap", nameof(SaverSettings.FpsCap),
            List(FpsCaps.Select(f => f == 0 ? "Uncapped" : f.ToString()), Array.IndexOf(FpsCaps, _settings.FpsCap)));

        _params.Margin = Padding.Empty;
        grid.Controls.Add(_params);
        grid.SetColumnSpan(_params, 2);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        ok.Click += (_, _) => Save();
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        grid.Controls.Add(buttons);
        grid.SetColumnSpan(buttons, 2);
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(grid);

        _effect.SelectedIndexChanged += (_, _) => BuildParams();
        BuildParams();
    }

    /// <summary>
    /// Shows the dialog for /c, with the throttled update check in the background and a downloaded
    /// update applied on exit. The parent handle Windows passes belongs to another process, so it
    /// is used as owner only when it is a window of this one; otherwise the dialog has no owner.
    /// </summary>
    public static void Run(RegistrySettingsStore store, SaverSettings settings, EffectRegistry registry, nint parent)
    {
        _ = Task.Run(() => UpdateService.RunUpdateCheckAsync(store, false));
        try
        {
            using var form = new SettingsForm(store, settings, registry);
            var owner = Control.FromHandle(parent);
            if (owner is null) form.ShowDialog();
            else form.ShowDialog(owner);
        }
        finally
        {
            UpdateService.ApplyPendingOnExit();
        }
    }

    private void Save()
    {
        _settings.EffectId = _choices[_effect.SelectedIndex].Id;
        _settings.ShuffleSeconds = (int)_shuffleSeconds.Value;
        _settings.SetExcluded(_excluded.CheckedIndices.Cast<int>().Select(i => _choices[i].Id));
        _settings.Speed = (float)_speed.Value;
        _settings.Palette = Palettes.Names[_palette.SelectedIndex];
        _settings.Brightness = (float)_brightness.Value;
        _settings.QualityScale = (float)_quality.Value;
        _settings.FpsCap = FpsCaps[_fps.SelectedIndex];
        _store.Save(_settings.Clamp());
    }

    /// <summary>
    /// Replaces the parameter rows with the selected effect's. Each input writes into the clone when
    /// it changes, so untouched parameters stay unset and keep their defaults.
    /// </summary>
    private void BuildParams()
    {
        while (_params.Controls.Count > 0) _params.Controls[0].Dispose();
        var effect = _choices[_effect.SelectedIndex];
        foreach (var p in effect.Parameters)
        {
            var value = Math.Clamp(_settings.GetParam(effect.Id, p.Key, p.Default), p.Min, p.Max);
            Row(_params, p.Label, $"{effect.Id}.{p.Key}", ParamInput(p, value, v => _settings.SetParam(effect.Id, p.Key, v)));
        }
    }

    /// <summary>A dropdown of choice indices, a checkbox (0 or 1) or a slider from Min to Max.</summary>
    private static Control ParamInput(EffectParam p, double value, Action<double> set)
    {
        switch (p.Kind)
        {
            case EffectParamKind.Choice:
                var list = List(p.Choices ?? Array.Empty<string>(), (int)Math.Round(value));
                list.SelectedIndexChanged += (_, _) => set(list.SelectedIndex);
                return list;
            case EffectParamKind.Toggle:
                var box = new CheckBox { Checked = value >= 0.5, AutoSize = true };
                box.CheckedChanged += (_, _) => set(box.Checked ? 1 : 0);
                return box;
            default:
                var slider = new TrackBar
                {
                    Maximum = SliderSteps, TickStyle = TickStyle.None, Width = 220,
                    Value = (int)Math.Round((value - p.Min) / (p.Max - p.Min) * SliderSteps),
                };
                slider.ValueChanged += (_, _) => set(p.Min + (p.Max - p.Min) * slider.Value / SliderSteps);
                return slider;
        }
    }

    /// <summary>Two columns, labels then inputs; the label column is fixed so nested grids line up.</summary>
    private static TableLayoutPanel Grid() => new()
    {
        ColumnCount = 2,
        AutoSize = true,
        ColumnStyles = { new ColumnStyle(SizeType.Absolute, 130), new ColumnStyle(SizeType.AutoSize) },
    };

    private static T Row<T>(TableLayoutPanel grid, string label, string name, T input) where T : Control
    {
        input.Name = name;
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        grid.Controls.Add(input);
        return input;
    }

    private static ComboBox List(IEnumerable<string> items, int index)
    {
        var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        list.Items.AddRange(items.ToArray<object>());
        list.SelectedIndex = index;
        return list;
    }

    /// <summary>The value is clamped first, since NumericUpDown rejects one out of range.</summary>
    private static NumericUpDown Number(double min, double max, double value, int decimals = 2) => new()
    {
        Minimum = (decimal)min,
        Maximum = (decimal)max,
        DecimalPlaces = decimals,
        Increment = decimals == 0 ? 1 : 0.05m,
        Value = (decimal)Math.Clamp(value, min, max),
        Width = 80,
    };
}
