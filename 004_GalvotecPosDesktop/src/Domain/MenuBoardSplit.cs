using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Menü pano grubu içerik bölüşümü — saf, yan etkisiz, XAML/IO yok.
///
/// Sıralama girdi sırasına göre deterministiktir; böylece gruptaki her ekran
/// aynı parçalamayı kendi başına yapar ve her ürün yalnız bir ekranda gösterilir.
///
/// Kategori sayısı ekran sayısından azsa kategoriler ürün düzeyinde bölünür;
/// aksi hâlde kategoriler atomiktir ve ürün sayısına göre dengelenir.
/// </summary>
public static class MenuBoardSplit
{
    /// <summary>
    /// An empty category still weighs 1, so it is never treated as free and still pulls a boundary
    /// toward itself.
    /// </summary>
    private static int Weight(MenuBoardRules.BoardCategory a) => Math.Max(1, a.Items.Count);

    /// <summary>Kategorileri sırayı bozmadan k ardışık parçaya böler; en ağır parçanın
    /// ürün sayısını en aza indirir. Eşitlikte sınır olabildiğince geriye kaydırılır.</summary>
    public static IReadOnlyList<IReadOnlyList<MenuBoardRules.BoardCategory>> Partition(IReadOnlyList<MenuBoardRules.BoardCategory> cats, int k)
    {
        if (k <= 1)
            return [cats];
        if (cats.Count == 0)
            return Enumerable.Range(0, k).Select(_ => (IReadOnlyList<MenuBoardRules.BoardCategory>)Array.Empty<MenuBoardRules.BoardCategory>()).ToList();
        // With fewer categories than screens, whole categories would leave screens empty, so items
        // are split instead.
        if (cats.Count < k)
            return _parcalaAralik(cats, k);

        int adet = cats.Count;
        var onek = new int[adet + 1];
        for (int i = 0; i < adet; i++)
            onek[i + 1] = onek[i] + Weight(cats[i]);

        var enIyi = new long[k + 1, adet + 1];
        var kesim = new int[k + 1, adet + 1];
        for (int p = 0; p <= k; p++)
            for (int j = 0; j <= adet; j++)
                enIyi[p, j] = long.MaxValue;
        enIyi[0, 0] = 0L;

        for (int p = 1; p <= k; p++)
        {
            // Each of the p pieces needs at least one category, so piece p cannot end before index
            // p.
            for (int son = p; son <= adet; son++)
            {
                for (int bas = p - 1; bas < son; bas++)
                {
                    // Unreachable states stay at long.MaxValue; skipping them keeps Math.Max from
                    // taking the sentinel as a real cost.
                    if (enIyi[p - 1, bas] == long.MaxValue)
                        continue;
                    // Cost of ending piece p at son is the heavier of the best earlier split and
                    // this piece's weight; e.g. weights 3,1,2 with k=2 give cuts {3}|{1,2} at cost
                    // 3.
                    long maliyet = Math.Max(enIyi[p - 1, bas], (long)(onek[son] - onek[bas]));
                    // On equal cost the later cut wins, since bas only grows; this pushes each
                    // boundary as far back as the tie allows.
                    if (maliyet < enIyi[p, son] || (maliyet == enIyi[p, son] && bas > kesim[p, son]))
                    {
                        enIyi[p, son] = maliyet;
                        kesim[p, son] = bas;
                    }
                }
            }
        }

        var parcalar = new List<IReadOnlyList<MenuBoardRules.BoardCategory>>();
        int sinir = adet;
        // Walks the cut table back from the last category; pieces come out in reverse, hence the
        // insert at the front.
        for (int p = k; p >= 1; p--)
        {
            int bas = kesim[p, sinir];
            parcalar.Insert(0, cats.Skip(bas).Take(sinir - bas).ToList());
            sinir = bas;
        }
        return parcalar;
    }

    /// <summary>Ürünleri (kategori sırasıyla) k eşit aralığa böler; bir kategori birden çok
    /// parçaya düşebilir, her parçada yalnız kendi ürünleriyle yer alır.</summary>
    private static IReadOnlyList<IReadOnlyList<MenuBoardRules.BoardCategory>> _parcalaAralik(IReadOnlyList<MenuBoardRules.BoardCategory> a, int k)
    {
        var satirlar = a.SelectMany(c => c.Items.Select(i => (kat: c, urn: i))).ToList();

        var parcalar = new List<IReadOnlyList<MenuBoardRules.BoardCategory>>();
        for (int i = 0; i < k; i++)
        {
            // Rounded bounds spread items evenly and cover every item once; e.g. 5 items over 2
            // screens give ranges 0–3 and 3–5.
            int lo = (int)Math.Round((double)i       * satirlar.Count / k, MidpointRounding.AwayFromZero);
            int hi = (int)Math.Round((double)(i + 1) * satirlar.Count / k, MidpointRounding.AwayFromZero);
            var parca = new List<MenuBoardRules.BoardCategory>();
            foreach (var (kat, urn) in satirlar.Skip(lo).Take(hi - lo))
            {
                // Only adjacent items of the same category merge, so a category cut across two
                // pieces appears once in each with just its own items.
                if (parca.Count > 0 && parca[^1].Id == kat.Id)
                    parca[^1] = parca[^1] with { Items = [.. parca[^1].Items, urn] };
                else
                    parca.Add(new MenuBoardRules.BoardCategory(kat.Id, kat.Name, [urn]));
            }
            parcalar.Add(parca);
        }
        return parcalar;
    }

    /// <summary>
    /// Bu ekranın göstereceği kategoriler. Atama yoksa kategoriler grup üyeleri arasında
    /// bölünür; ekranın ataması varsa yalnız atanan kategoriler verilir; atanmamış ekranlar
    /// kimseye atanmamış kategorileri kendi aralarında böler.
    /// </summary>
    public static IReadOnlyList<MenuBoardRules.BoardCategory> Share(
        IReadOnlyList<MenuBoardRules.BoardCategory> cats,
        IReadOnlyList<Guid> members,
        IReadOnlyList<MenuBoardSplitAssignment> assignments,
        Guid screenId)
    {
        int paydas = Math.Max(1, members.Count);
        // An unknown screen falls back to position 0 and gets the first piece.
        int sira = Math.Max(0, members.ToList().IndexOf(screenId));

        // Aktif atamalar (ekranId → kategoriler). Üyesi olmayan ekranın ataması yok sayılır.
        var atama = (assignments ?? Array.Empty<MenuBoardSplitAssignment>())
            .Where(a => members.Contains(a.ScreenId) && a.CategoryIds.Count > 0)
            .GroupBy(a => a.ScreenId)
            .ToDictionary(g => g.Key, g => g.First().CategoryIds.ToHashSet());

        // With no usable assignment every member splits all categories, so each screen computing
        // this alone gets the same split.
        if (atama.Count == 0)
            return Partition(cats, paydas)[sira];

        if (atama.TryGetValue(screenId, out var benimKimlikler))
            return cats.Where(c => benimKimlikler.Contains(c.Id)).ToList();

        // Bu ekrana atanan yok — kimseye atanmamış kategorileri atanmamış ekranlar arasında böl.
        var alinmis = atama.Values.SelectMany(s => s).ToHashSet();
        var sahipsiz = members.Where(m => !atama.ContainsKey(m)).ToList();
        // Categories assigned to no one go to the unassigned screens; if every member is assigned,
        // this piece goes unused.
        var parca = Partition(cats.Where(c => !alinmis.Contains(c.Id)).ToList(), Math.Max(1, sahipsiz.Count));
        int pos = sahipsiz.IndexOf(screenId);
        // An assigned-less screen that is not a member gets nothing.
        return pos < 0 || pos >= parca.Count ? Array.Empty<MenuBoardRules.BoardCategory>() : parca[pos];
    }

    /// <summary>Gruptaki <paramref name="index"/>. ekranın slotu; plan dışındaysa tek parça menü.</summary>
    public static Slot GroupSlot(MenuBoardGroupMode mode, IReadOnlyList<SceneKind> scenes, int slot, int index, int count)
    {
        var plan = GroupPlan(mode, scenes, slot, count);
        // Screens beyond the plan show the whole menu as a single share.
        return index >= plan.Count ? new Slot(null, 0, 1, null) : plan[index];
    }

    /// <summary>Slayt gösterim planı — her ekran için bir slot.
    /// <para/>
    /// Grup modunda sıradaki sahne menüyse tüm ekranlar menüyü paylaşır; değilse menü dışı
    /// sahneler ekranlara dağıtılır, artan ekranlar ilk menü sahnesini paylaşır.
    /// Diğer modda her ekran sırayla kaydırılmış kendi sahnesini gösterir; menüye düşen
    /// ekranlar menüyü aralarında paylaşır.</summary>
    public static IReadOnlyList<Slot> GroupPlan(MenuBoardGroupMode mode, IReadOnlyList<SceneKind> scenes, int slot, int count)
    {
        int n = scenes.Count;
        // No scenes: every screen takes its share of the menu with no scene index.
        if (n == 0)
            return Enumerable.Range(0, count).Select(i => new Slot(null, i, count, null)).ToList();
        int firstMenu = scenes.ToList().IndexOf(SceneKind.Menu);
        if (mode == MenuBoardGroupMode.SplitMenu)
        {
            if (scenes[slot % n] == SceneKind.Menu)
                return Enumerable.Range(0, count).Select(i => new Slot(null, i, count, slot % n)).ToList();
            // Non-menu scenes are handed out starting from the current one, so neighbouring
            // screens show consecutive scenes.
            var others = scenes.Select((k, i) => (k, i)).Where(x => x.k != SceneKind.Menu).Select(x => x.i).ToList();
            int pos = others.IndexOf(slot % n);
            return Enumerable.Range(0, count).Select(i =>
                i >= others.Count
                    ? new Slot(null, i - others.Count, count - others.Count, firstMenu >= 0 ? firstMenu : null)
                    : new Slot(others[(pos + i) % others.Count], 0, 0, null)).ToList();
        }
        // In independent mode screen i is offset by i; screens past the scene count get -1 and
        // join the menu pool.
        var r = Enumerable.Range(0, count).Select(i => i < n ? (slot + i) % n : -1).ToList();
        var pool = r.Select((sc, i) => (sc, i)).Where(x => x.sc < 0 || scenes[x.sc] == SceneKind.Menu).ToList();
        // The pool shows the first menu scene that landed in it, else the playlist's first menu
        // scene.
        int? baseScene = pool.Where(x => x.sc >= 0).Select(x => (int?)x.sc).FirstOrDefault() ?? (firstMenu >= 0 ? firstMenu : null);
        return r.Select((sc, i) =>
        {
            int slayt = pool.FindIndex(x => x.i == i);
            return slayt >= 0 ? new Slot(null, slayt, pool.Count, baseScene) : new Slot(sc, 0, 0, null);
        }).ToList();
    }

    public sealed record Slot(int? Scene, int Share, int Of, int? MenuScene)
    {
        public bool IsMenu => Scene is null;
    }

    public static MenuBoardGroupMode Recommend(MenuBoardPlaylistDto playlist)
    {
        // An empty or missing playlist defaults to group mode.
        if (playlist is null || playlist.Scenes.Count == 0) return MenuBoardGroupMode.SplitMenu;
        int full = playlist.Scenes.Count(s => s.Kind is SceneKind.Image or SceneKind.Video or SceneKind.Featured);
        // Group is chosen unless full-screen scenes outnumber the rest; a tie stays in group.
        return full <= playlist.Scenes.Count - full ? MenuBoardGroupMode.SplitMenu : MenuBoardGroupMode.Stagger;
    }

    public static string ModeText(MenuBoardGroupMode mode) => mode == MenuBoardGroupMode.SplitMenu
        ? "Grup — dörtülü ekranlar aynı slaydı birlikte gösterir"
        : "Ayrı — her ekranın kendi sırası plain";
}
