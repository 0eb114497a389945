/*
 * Checks how Catalog takes items. Add refuses duplicates and items of an unknown kind, while
 * AddByHand skips or notes what it cannot take and makes up a kind for a new prefix.
 */
using System;
using Xunit;

namespace RewardTrack.Tests;

public class CatalogTests
{
    [Fact]
    public void AddRefusesADuplicateAndAnItemOfNoKnownKind()
    {
        var catalog = Build.Catalog();

        Assert.Throws<ArgumentException>(() => catalog.Add(new KindInfo { Id = "skin" }));
        Assert.Throws<ArgumentException>(() => catalog.Add(new CatalogItem { Id = "skin:red" }));
        Assert.Throws<ArgumentException>(() => catalog.Add(new CatalogItem { Id = "hat:top" }));
        // Still the five items Build adds, so none of the refused calls left anything behind.
        Assert.Equal(5, catalog.Items.Count);
    }

    [Fact]
    public void AddByHandSkipsBlanksNotesKnownIdsOnceAndMakesUpKinds()
    {
        var catalog = Build.Catalog();
        var flag = new CatalogItem { Id = "season1:flag", Name = "Flag" };

        catalog.AddByHand(
        [
            null, new CatalogItem { Id = "nokind" }, new CatalogItem { Id = ":x" }, new CatalogItem { Id = "skin: " },
            new CatalogItem { Id = "skin:red" }, new CatalogItem { Id = "skin:red" }, flag, new CatalogItem { Id = "emote:wave" },
        ]);
        catalog.AddByHand([new CatalogItem { Id = "season1:flag" }]);

        Assert.Equal(["skin:red", "emote:wave"], catalog.KnownToo);
        // Six items: the five built ones plus the flag. The later season1:flag entry neither
        // replaces the first nor is noted in KnownToo.
        Assert.Equal(6, catalog.Items.Count);
        Assert.Same(flag, catalog.ItemOf("season1:flag"));
        Assert.True(catalog.ByHand("season1:flag"));
        Assert.False(catalog.ByHand("skin:red"));
        var made = catalog.KindOf("season1:flag");
        // The made-up kind takes the part before the colon as both id and name, with neither flag
        // set, so only its listed names are known.
        Assert.Equal(("season1", "season1", false, false), (made.Id, made.Name, made.FreeForm, made.Stackable));
        Assert.False(catalog.Knows("season1:other"));
        // A free-form kind knows any name, so its entry is noted, never added.
        Assert.Null(catalog.ItemOf("emote:wave"));
        Assert.True(catalog.Knows("emote:anything"));
        Assert.False(catalog.Knows("emote: "));
    }
}
