using System;
using System.Collections.Generic;
using System.Linq;

namespace RewardTrack
{
    /// <summary>
    /// A kind of thing the catalog holds, and that can be put on the track.
    /// </summary>
    public sealed class KindInfo
    {
        /// <summary>
        /// Ids are compared ordinally, so case and spelling must match exactly.
        /// </summary>
        public string Id = "";
        public string Name = "";

        /// <summary>No fixed shelf at all; any name of its own (cosmetics, emotes, ...).</summary>
        public bool FreeForm;

        /// <summary>One item can be earned several times.</summary>
        public bool Stackable;

        /// <summary>What a player is warned about when earning it.</summary>
        public string Warning = "";

        public string Hint = "";
    }

    /// <summary>
    /// An item's kind is not stored separately. Changing Id also changes Kind, so an item's Id
    /// should not change once it is in a catalog.
    /// </summary>
    [Serializable]
    public sealed class CatalogItem
    {
        public string Id = "";

        /// <summary>Its kind, carried in the id itself (<see cref="Ids"/>).</summary>
        public string Kind => Ids.KindOf(Id);

        public string Name = "";
        public string Swatch = "";
        public bool StartsOwned;
        public bool Paid;
    }

    /// <summary>
    /// A game's catalog: the kinds and items the track's rewards are from.
    /// </summary>
    public sealed class Catalog
    {
        /// <summary>
        /// The lists keep insertion order for Kinds, Items and ItemsOf. The dictionaries only serve
        /// lookups and duplicate checks, and both must be updated together.
        /// </summary>
        private readonly List<KindInfo> kinds = new List<KindInfo>();
        private readonly List<CatalogItem> items = new List<CatalogItem>();
        private readonly Dictionary<string, KindInfo> kindById = new Dictionary<string, KindInfo>(StringComparer.Ordinal);
        private readonly Dictionary<string, CatalogItem> itemById = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);

        // What a track of one's own put in: the items added by hand (ByHand), and the ids the
        // catalog knew already besides (KnownToo).
        private readonly HashSet<string> byHand = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// This is a list, not a set, so ids stay in the order they were first met. Duplicates are
        /// kept out by the check in AddByHand.
        /// </summary>
        private readonly List<string> knownToo = new List<string>();

        public IReadOnlyList<KindInfo> Kinds => kinds;
        public IReadOnlyList<CatalogItem> Items => items;

        public Catalog Add(KindInfo kind)
        {
            // Duplicate kind ids are refused rather than replaced, so an earlier KindInfo is never
            // silently lost.
            if (kindById.ContainsKey(kind.Id)) throw new ArgumentException("the catalog has the kind \"" + kind.Id + "\" already");
            kinds.Add(kind);
            kindById[kind.Id] = kind;
            return this;
        }

        public Catalog Add(CatalogItem item)
        {
            // The kind must be added before any item of it. AddByHand does this for unknown kinds.
            if (!kindById.ContainsKey(item.Kind)) throw new ArgumentException("\"" + item.Id + "\" is of no kind the catalog has");
            if (itemById.ContainsKey(item.Id)) throw new ArgumentException("the catalog has \"" + item.Id + "\" already");
            items.Add(item);
            itemById[item.Id] = item;
            return this;
        }

        /// <summary>
        /// What a track of one's own put in. Items without a kind or a name are skipped. An item the
        /// catalog already knows is noted in <see cref="KnownToo"/> (unless it was put in by hand
        /// before); any other is added, with its kind made known first if the catalog has none of it.
        /// </summary>
        public Catalog AddByHand(IEnumerable<CatalogItem> items)
        {
            foreach (var item in items ?? Enumerable.Empty<CatalogItem>())
            {
                // Null items, ids with no kind part and ids whose name part is blank are skipped
                // without error.
                if (item == null || item.Kind.Length == 0 || Ids.NameOf(item.Id).Trim().Length == 0) continue;
                // For a free-form kind, Knows is true for any non-blank name. Such an item is
                // noted in KnownToo and never added as an item, even when the catalog holds no
                // item with that id.
                if (Knows(item.Id))
                {
                    // An id put in by hand earlier and met again is not noted, so KnownToo only
                    // lists ids the catalog had before any hand entry.
                    if (!byHand.Contains(item.Id) && !knownToo.Contains(item.Id)) knownToo.Add(item.Id);
                    continue;
                }

                // A kind made up here takes its id as its name and is neither free-form nor
                // stackable.
                if (!kindById.ContainsKey(item.Kind)) Add(new KindInfo { Id = item.Kind, Name = item.Kind });
                Add(item);
                byHand.Add(item.Id);
            }

            return this;
        }

        /// <summary>Whether the item was put in by <see cref="AddByHand"/>.</summary>
        public bool ByHand(string id) => id != null && byHand.Contains(id);

        /// <summary>Ids a track of one's own put in that the catalog knew already.</summary>
        public IReadOnlyList<string> KnownToo => knownToo;

        public KindInfo KindOf(string id) => kindById.TryGetValue(Ids.KindOf(id), out var kind) ? kind : null;

        public CatalogItem ItemOf(string id) => id != null && itemById.TryGetValue(id, out var item) ? item : null;

        /// <summary>
        /// Whether the game could hand this out at all: one of its things outright, or (for a kind with
        /// no fixed shelf) of any name of its own.
        /// </summary>
        public bool Knows(string id)
        {
            var kind = KindOf(id);
            if (kind == null) return false;
            // Only free-form kinds accept ids that have no catalog item.
            return kind.FreeForm ? Ids.NameOf(id).Trim().Length > 0 : itemById.ContainsKey(id);
        }

        /// <summary>Everything of a kind, in order.</summary>
        public IEnumerable<CatalogItem> ItemsOf(string kind)
        {
            foreach (var item in items)
                if (item.Kind == kind) yield return item;
        }

        /// <summary>The name a player sees: the catalog's own, else the one in the id.</summary>
        public string NameOf(string id) => ItemOf(id)?.Name is {Length: >0} name ? name : Ids.NameOf(id);
    }
}
