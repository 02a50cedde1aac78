/*
 * Checks that AppSettings values outlive the instance that saved them, and that PropertyMerge
 * copies values by property name.
 */
using Pribevel.PribevelPlugin;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadFromTheRegistry()
    {
        new AppSettings { Workspace = "Pit", Dataset = "Survey 2026", DataSeriesType = "Ortho", ImageryType = "RGB" }.Save();

        // A fresh instance shows what Save stored, not state left on the instance that saved.
        var loaded = new AppSettings();

        Assert.Equal(("Pit", "Survey 2026", "Ortho", "RGB"), (loaded.Workspace, loaded.Dataset, loaded.DataSeriesType, loaded.ImageryType));
    }

    [Fact]
    public void MergeCopiesSameNamedValuesAndSkipsTheOthers()
    {
        var target = new AppSettings { Workspace = "Old", DataSeriesType = "Kept" };

        // Unknown has no matching property and is skipped. DataSeriesType is absent from the
        // source, so it keeps "Kept".
        PropertyMerge.Merge<AppSettings>(new { Workspace = "Pit", Dataset = "Survey", Unknown = "x" }, target);

        Assert.Equal(("Pit", "Survey", "Kept"), (target.Workspace, target.Dataset, target.DataSeriesType));
    }
}
