using TorroNex.Core;
using TorroNex.Effects;
using TorroNex.Hosts;

namespace TorroNex.Tests;

/// <summary>
/// Drives the /c dialog's inputs and its OK and Cancel buttons against the real registry store,
/// each test under a key of its own.
/// </summary>
[Collection("Display")]
public class SettingsDialogTests
{
    private readonly string _keyPath = $@"Software\TorroNex.Tests\{Guid.NewGuid():N}";

    [Fact]
    public void Ok_saves_what_the_inputs_show()
    {
        var store = new RegistrySettingsStore(_keyPath);
        using (var form = Open(store))
        {
            Find<ComboBox>(form, "EffectId").SelectedItem = "Reaction-Diffusion";
            Find<ComboBox>(form, "Palette").SelectedItem = "magma";
            Find<NumericUpDown>(form, "Speed").Value = 2.5m;
            var skips = Find<CheckedListBox>(form, "ShuffleExcluded");
            skips.SetItemChecked(skips.Items.IndexOf("Black Hole"), true);
            // The parameter inputs are rebuilt for the newly selected effect.
            Find<ComboBox>(form, "reaction.pattern").SelectedIndex = 2;
            ((Button)form.AcceptButton).PerformClick();
        }

        var saved = new RegistrySettingsStore(_keyPath).Load();
        Assert.Equal("reaction", saved.EffectId);
        Assert.Equal("magma", saved.Palette);
        Assert.Equal(2.5f, saved.Speed);
        Assert.Equal("blackhole", saved.ShuffleExcluded);
        Assert.Equal(2, saved.GetParam("reaction", "pattern", -1));
    }

    [Fact]
    public void Cancel_leaves_the_store_unchanged()
    {
        var store = new RegistrySettingsStore(_keyPath);
        store.Save(new SaverSettings { Palette = "ice", Speed = 1.5f });
        var before = SettingsSerializer.ToMap(store.Load()).OrderBy(p => p.Key).ToList();
        using (var form = Open(store))
        {
            Find<ComboBox>(form, "Palette").SelectedItem = "neon";
            Find<NumericUpDown>(form, "Speed").Value = 3m;
            Find<ComboBox>(form, "fractal.shape").SelectedIndex = 1;
            ((Button)form.CancelButton).PerformClick();
        }

        var after = SettingsSerializer.ToMap(new RegistrySettingsStore(_keyPath).Load()).OrderBy(p => p.Key).ToList();
        Assert.Equal(before, after);
    }

    /// <summary>Shown without owner, as /c does: buttons only click while their form is visible.</summary>
    private static SettingsForm Open(RegistrySettingsStore store)
    {
        var form = new SettingsForm(store, store.Load(), EffectCatalog.Create());
        form.Show();
        return form;
    }

    private static T Find<T>(Form form, string name) where T : Control =>
        Assert.IsType<T>(Assert.Single(form.Controls.Find(name, true)));
}
