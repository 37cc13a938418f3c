/*
 * Admin view model for floor areas and their tables. LoadAsync pulls the floor and products from
 * the API, keeps only active areas and tables in sort order, and restores the selected area by id.
 * The selected area drives the table rows, the defaults of the add-tables form and the time-charge
 * form. Each write command first passes Guard and input checks, then calls the API inside Run, and
 * then ReloadAsync fetches everything again. Computed layout flags do not notify on their own, so
 * RaiseLayout raises them after any change to areas, selection, tables or form state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Salon ve masa yönetimi: hazır plan uygulamak, salon açmak, masa eklemek/düzenlemek/silmek,
/// pasif masaları geri açmak ve masa kirası ayarlarını kaydetmek.
/// </summary>
public sealed partial class FloorAdminSection : AdminSection
{
    /// <summary>
    /// Rows rebuilt on every load from _areas. Each row carries only its active tables, in
    /// SortOrder.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FloorAreaRow> Areas { get; } = new();
    /// <summary>
    /// Snapshot of the active areas from the last load, in SortOrder. It feeds the duplicate-name
    /// checks and the empty state, and ApplyTemplateAsync appends to it between requests.
    /// </summary>
    private IReadOnlyList<AreaDto> _areas = Array.Empty<AreaDto>();

    /// <summary>Seçili salonun masaları.</summary>
    public System.Collections.ObjectModel.ObservableCollection<FloorTableRow> Tables { get; } = new();

    /// <summary>
    /// Built once, with one choice for each template in FloorTemplates.All.
    /// </summary>
    public IReadOnlyList<FloorTemplateChoice> TemplateChoices { get; } = FloorTemplates.All
        .Select(t => new FloorTemplateChoice(t)).ToList();

    /// <summary>
    /// Fixed suggestions that PickAreaName copies into NewAreaName.
    /// </summary>
    public IReadOnlyList<string> QuickAreaNames { get; } = new[] { "Salon", "Bahçe", "Teras", "Üst kat", "Balkon" };

    [ObservableProperty] private bool _showPassive;
    public System.Collections.ObjectModel.ObservableCollection<PassiveTableRow> PassiveTables { get; } = new();
    /// <summary>
    /// HasPassive and PassiveHeader are computed from PassiveTables and do not follow its changes
    /// by themselves, so LoadPassiveAsync raises them after filling the list. With three passive
    /// tables the header reads "Pasif masalar (3)".
    /// </summary>
    public bool HasPassive => PassiveTables.Count > 0;
    public string PassiveHeader => PassiveTables.Count == 0
        ? "Pasif masalar"
        : string.Format(Money.Turkish, "{0} ({1})", "Pasif masalar", PassiveTables.Count);

    [ObservableProperty]
    private FloorAreaRow? _selectedArea;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _formOpen;

    [ObservableProperty]
    private bool _focusNewArea;

    [ObservableProperty]
    private string _newAreaName = string.Empty;

    [ObservableProperty]
    private string _newCount = "10";

    [ObservableProperty]
    private string _newPrefix = "Masa ";

    [ObservableProperty]
    private string _newStart = "1";

    [ObservableProperty]
    private string _newCapacity = "4";

    [ObservableProperty]
    private string _addCount = "1";

    [ObservableProperty]
    private string _addPrefix = "Masa ";

    [ObservableProperty]
    private string _addStart = "1";

    [ObservableProperty]
    private string _addCapacity = "4";

    /// <summary>
    /// Set once the user types a prefix through NewPrefixInput. While it is false,
    /// OnNewAreaNameChanged keeps replacing the prefix with a suggestion. NewArea resets it.
    /// </summary>
    private bool _prefixTouched;

    /// <summary>
    /// The commands treat a false result from the run delegate, reached through Run, as a failed
    /// call and stop without changing local state.
    /// </summary>
    public FloorAdminSection(PageContext ctx, Func<Func<System.Threading.CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Admin_Floor, "\uE80F", ctx, run)
    {
    }

    /// <summary>Ad ayarlanırken tetiklenen önek yenilemesi, kullanıcının elle söylediğini ezmesin diye.</summary>
    private void SetPrefixQuietly(string prefix)
    {
        // Writes NewPrefix directly instead of through NewPrefixInput, so _prefixTouched stays
        // false. It then raises NewPrefixInput so the bound textbox shows the new value.
        NewPrefix = prefix;
        OnPropertyChanged(nameof(NewPrefixInput));
    }

    /// <summary>
    /// IsLoaded keeps the empty card hidden until the first load has finished, even though _areas
    /// starts empty.
    /// </summary>
    public bool IsEmpty => IsLoaded && _areas.Count == 0;
    public bool ShowEmptyState => IsEmpty && !FormOpen;

    /// <summary>Yan tarafta masa paneli gösterilir mi — form açıkken ya da salon seçili değilken değil.</summary>
    public bool ShowDetail => !FormOpen && SelectedArea is not null;

    /// <summary>Alanlar sayfası liste + yanda detay; liste olmadan sadece boş kart.</summary>
    public bool ShowList => !ShowEmptyState;
    /// <summary>
    /// Only true when an area is selected. With no selection the detail panel is hidden anyway.
    /// </summary>
    public bool TablesEmpty => SelectedArea is not null && Tables.Count == 0;

    /// <summary>Yazdıkça "Açılacak masalar: Masa 1, Masa 2, …" önizlemesi. Sayı/başlangıç
    /// okunamıyorsa boş geçer; asıl hatayı kaydederken zaten okuyoruz.</summary>
    public string? NewPreview => Preview(NewPrefix, NewStart, NewCount);
    /// <summary>
    /// Same preview for the add-tables form of the selected area. The On…Changed handlers at the
    /// end raise both previews.
    /// </summary>
    public string? AddPreview => Preview(AddPrefix, AddStart, AddCount);
    /// <summary>
    /// Binding surface for the new-area prefix textbox. Any typed value marks the prefix as the
    /// user's own, so later name changes no longer overwrite it.
    /// </summary>
    public string NewPrefixInput
    {
        get => NewPrefix;
        set
        {
            _prefixTouched = true;
            NewPrefix = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns an empty string when count or start does not parse, when count is outside 1–200, or
    /// when start is negative. Otherwise it lists the names the server would be asked to create.
    /// </summary>
    private static string? Preview(string prefix, string start, string count)
    {
        if (!int.TryParse(start, out var s) || !int.TryParse(count, out var c) || c is < 1 or > 200 || s < 0)
        {
            return string.Empty;
        }

        // Past four tables, it shows the first three, an ellipsis and the last one. With start 1
        // and count 10 it shows numbers 1, 2, 3, …, 10. With count 3 it shows all three names.
        var names = c > 4
            ? new[]
            {
                FloorTemplates.TableName(prefix, s),
                FloorTemplates.TableName(prefix, s + 1),
                FloorTemplates.TableName(prefix, s + 2),
                "…",
                FloorTemplates.TableName(prefix, s + c - 1),
            }
            : Enumerable.Range(s, c).Select(i => FloorTemplates.TableName(prefix, i));
        return string.Format("Açılacak masalar: {0}", string.Join(", ", names));
    }

    /// <summary>
    /// Every flag raised here depends on _areas, IsLoaded, FormOpen, SelectedArea or Tables. Any of
    /// these changing without a call here leaves the view showing stale panels.
    /// </summary>
    private void RaiseLayout()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowDetail));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(TablesEmpty));
    }

    /// <summary>
    /// Order matters. Products come first so that setting SelectedArea, which runs LoadTimeCharge,
    /// can match time-charge product ids against TcProducts. Passive tables come next, and layout
    /// flags are raised last.
    /// </summary>
    protected override async Task LoadAsync(System.Threading.CancellationToken ct)
    {
        var floor = await Ctx.Api.GetFloorAsync(ct);
        await LoadTimeChargeProductsAsync(floor, ct);

        // Inactive areas are dropped here, so they appear nowhere in the list, the name checks or
        // IsEmpty.
        _areas = floor.Areas.Where(a => a.IsActive).OrderBy(a => a.SortOrder).ToList();
        IsLoaded = true;

        // Taken before Clear, because the rows are replaced with new objects and the selection is
        // restored by id.
        var selectedId = SelectedArea?.Id;
        Areas.Clear();
        foreach (var area in _areas)
        {
            // The record copy keeps only active tables, sorted, so Tables, NextNumber and the
            // time-charge rows never see inactive ones.
            Areas.Add(new FloorAreaRow(area with
            {
                Tables = area.Tables.Where(t => t.IsActive).OrderBy(t => t.SortOrder).ToList(),
            }));
        }

        // Keeps the previously selected area if it still exists, otherwise falls back to the first
        // area, or to null when there are none.
        SelectedArea = Areas.FirstOrDefault(a => a.Id == selectedId) ?? Areas.FirstOrDefault();
        // Seçim null'dan null'a kalırsa setter tetiklenmiyor; masa listesi ve ekleme formu yine de sıfırlansın.
        if (SelectedArea is null)
        {
            OnSelectedAreaChanged(null);
        }

        await LoadPassiveAsync(floor, ct);

        RaiseLayout();
    }

    /// <summary>
    /// An API error here gives an empty passive list instead of failing the whole load.
    /// </summary>
    private async Task LoadPassiveAsync(FloorDto floor, CancellationToken ct)
    {
        IReadOnlyList<TableDto> passive;
        try { passive = await Ctx.Api.GetPassiveTablesAsync(ct); }
        catch (ApiException) { passive = Array.Empty<TableDto>(); }
        PassiveTables.Clear();
        foreach (var t in passive)
        {
            // Looks the area up in the full floor.Areas, inactive areas included, so a passive
            // table still gets its area name. An unknown area gives an empty name.
            var area = floor.Areas.FirstOrDefault(a => a.Id == t.AreaId);
            PassiveTables.Add(new PassiveTableRow(t, area?.Name ?? string.Empty));
        }
        OnPropertyChanged(nameof(HasPassive));
        OnPropertyChanged(nameof(PassiveHeader));
    }

    /// <summary>Salondaki son masanın öneki ve bu önekle sıradaki numara; önek ve sayı aynı
    /// kaynaktan gelir. Son masanın adında numara yoksa varsayılan önek ve masa sayısı + 1.</summary>
    internal static (string Prefix, int Start) NextNumber(FloorAreaRow? area)
    {
        // Worked case: the tables are "Masa 1", "Masa 2" and "Masa 7". The last name gives digits
        // "7" and prefix "Masa ". The tables sharing that prefix parse to 1, 2 and 7, so the
        // result is ("Masa ", 8). A null area or an area with no tables gets the suggested prefix
        // and start 1.
        var tables = area?.Dto.Tables ?? Array.Empty<TableDto>();
        var last = tables.LastOrDefault();
        if (last is null)
        {
            return (FloorTemplates.SuggestedPrefix(area?.Name, true), 1);
        }

        // Only the trailing ASCII digits of the last table's name. "B12" gives "12", and "Bar"
        // gives an empty string.
        var digits = new string(last.Name.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        // When there are no trailing digits, this is the whole name. That prefix is not used,
        // because the no-digits branch below returns "Masa ".
        var prefix = last.Name[..^digits.Length];
        // Scans all tables, not just the last one, so "Masa 10" wins even if the last table is
        // "Masa 3". Names with another prefix, or whose remainder does not parse, count as 0.
        var max = tables
            .Select(t => t.Name.StartsWith(prefix, StringComparison.CurrentCulture)
                      && int.TryParse(t.Name[prefix.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // With no digits the count is used instead. An area whose last table is "Bar" and which
        // holds 5 tables gives ("Masa ", 6).
        return digits.Length == 0 ? ("Masa ", tables.Count + 1) : (prefix, max + 1);
    }

    /// <summary>
    /// Clears Error first, so every command that calls it starts without an earlier message.
    /// Without write permission it shows the read-only text and returns false.
    /// </summary>
    private bool Guard()
    {
        Error = null;
        if (CanWrite)
        {
            return true;
        }

        Error = Strings.Lic_ReadOnly;
        return false;
    }

    /// <summary>Kaydettikten sonra yeniden çek — <c>select</c>, ilk yükleme sonrası seçimi hangi id'ye
    /// sabitleyeceğimiz (örn. yeni eklenen salon).</summary>
    private async Task ReloadAsync(Guid? select = null)
    {
        if (!await Run(LoadAsync))
        {
            return;
        }

        if (select is not null)
        {
            var created = Areas.FirstOrDefault(a => a.Id == select.Value);
            if (created is not null)
            {
                SelectedArea = created;
            }
        }
    }

    [RelayCommand]
    private async Task ApplyTemplateAsync(FloorTemplateChoice? choice)
    {
        if (choice is null || !Guard())
        {
            return;
        }

        Guid? first = null;
        var areas = 0;
        var tables = 0;
        foreach (var area in choice.Template.Areas)
        {
            // Because created areas are appended to _areas below, two template areas with the same
            // name inside one run get distinct names, such as "Salon" and "Salon 2".
            var name = UniqueAreaName(area.Name);
            var request = new QuickTablesRequest
            {
                AreaName = name,
                TableCount = area.TableCount,
                Prefix = area.Prefix,
                StartNumber = 1,
                Capacity = area.Capacity,
            };

            // The token is created outside Run, so every retry that IdempotentRetry makes for this
            // area reuses it. Each area gets its own token.
            var token = IdempotencyToken.New();
            AreaDto? created = null;
            if (!await Run(async ct =>
            {
                created = await IdempotentRetry.RunAsync(token, t => Ctx.Api.QuickTablesAsync(request, t, ct), ct: ct);
            }) || created is null)
            {
                // Also stops when the call returns no area. The counters then describe only what
                // was created before this point.
                break;
            }

            first ??= created.Id;
            areas++;
            tables += created.Tables.Count;
            _areas = _areas.Append(created).ToList();
        }

        await ReloadAsync(first);
        if (areas > 0)
        {
            // No message is shown when not a single area was created.
            Message = string.Format("Masa planı hazır: {0} salon, {1} masa.", areas, tables);
        }
    }

    /// <summary>Aynı ad iki kez açılmasın diye adın sonuna " 2", " 3" … ekler.</summary>
    private string UniqueAreaName(string name)
    {
        // The comparison is case-insensitive in the current culture. With "Bahçe" and "Bahçe 2"
        // present, the name "bahçe" becomes "Bahçe 3"... more exactly "bahçe 3", since the given
        // name is kept as typed and only the suffix is added.
        if (!_areas.Any(a => string.Equals(a.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            return name;
        }

        // The loop ends because _areas is finite, so some suffix is always free.
        for (var i = 2; ; i++)
        {
            if (!_areas.Any(a => string.Equals(a.Name, $"{name} {i}", StringComparison.CurrentCultureIgnoreCase)))
            {
                return $"{name} {i}";
            }
        }
    }

    [RelayCommand]
    private void NewArea()
    {
        Error = null;
        _prefixTouched = false;
        // Changing NewAreaName already suggests a prefix through OnNewAreaNameChanged. The
        // explicit call below also covers the case where the name keeps its previous value and no
        // change event fires.
        NewAreaName = _areas.Count == 0 ? "Salon" : string.Empty;
        SetPrefixQuietly(FloorTemplates.SuggestedPrefix(NewAreaName, _areas.Count == 0));
        NewCount = _areas.Count == 0 ? "10" : "6";
        NewStart = "1";
        NewCapacity = "4";
        FormOpen = true;
        // Form yeni görününce imleci ada otur; değer zaten true kalmışsa değişiklik olmayacağı için
        // önce false'a çekiliyor.
        FocusNewArea = false;
        FocusNewArea = true;
    }

    [RelayCommand]
    private void PickAreaName(string? name)
    {
        if (name is not null)
        {
            NewAreaName = name;
        }
    }

    [RelayCommand]
    private void CancelForm()
    {
        // Leaves the field values as they are. NewArea overwrites them the next time the form
        // opens.
        FormOpen = false;
        Error = null;
    }

    [RelayCommand]
    private void ChangeCount(string? delta)
    {
        if (!int.TryParse(NewCount, out var c))
        {
            c = 0;
        }

        c = Math.Clamp(c + (delta == "-" ? -1 : 1), 1, 200);
        NewCount = c.ToString(Money.Turkish);
    }

    [RelayCommand]
    private void ChangeAddCount(string? delta)
    {
        if (!int.TryParse(AddCount, out var c))
        {
            c = 0;
        }

        c = Math.Clamp(c + (delta == "-" ? -1 : 1), 1, 200);
        AddCount = c.ToString(Money.Turkish);
    }

    /// <summary>
    /// Checks count, start, capacity and then name length, and sets Error for the first failure. s
    /// and cap get values first so that every out parameter is assigned on the early return after
    /// the count check.
    /// </summary>
    private bool ReadNumbers(string count, string start, string capacity, string prefix, out Int32 c, out Int32 s, out Int32 cap)
    {
        s = 1;
        cap = 4;
        if (!int.TryParse(count, out c) || c is < 1 or > 200)
        {
            Error = "Masa sayısını 1 ile 200 arasında yazın.";
            return false;
        }

        // Start may be 0 and at most 99999.
        if (!int.TryParse(start, out s) || s is < 0 or > 99_999)
        {
            Error = "Rakamla yazın, örnek: 85 ya da 85,50.";
            return false;
        }

        if (!int.TryParse(capacity, out cap) || cap is < 1 or > 99)
        {
            Error = "Rakamla yazın, örnek: 85 ya da 85,50.";
            return false;
        }

        // The last number is the longest name, so only it is checked. With prefix "Masa ", start 1
        // and count 200, TableName for 200 must stay within 30 characters.
        if (prefix.Length > 20 || FloorTemplates.TableName(prefix, s + c - 1).Length > 30)
        {
            Error = "Rakamla yazın, örnek: 85 ya da 85,50.";
            return false;
        }

        return true;
    }

    [RelayCommand]
    private async Task CreateAreaAsync()
    {
        if (!Guard())
        {
            return;
        }

        var name = NewAreaName.Trim();
        if (name.Length == 0)
        {
            Error = "Salon adını yazın (ör. Salon, Bahçe).";
            return;
        }

        if (_areas.Any(a => string.Equals(a.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            Error = string.Format("\"{0}\" adında bir salon zaten var.", name);
            return;
        }

        if (!ReadNumbers(NewCount, NewStart, NewCapacity, NewPrefix, out var count, out var start, out var capacity))
        {
            return;
        }

        var request = new QuickTablesRequest
        {
            AreaName = name,
            TableCount = count,
            StartNumber = start,
            Prefix = NewPrefix,
            Capacity = capacity,
        };
        // One token for the whole command, so a retry inside IdempotentRetry reuses it and does
        // not open a second area.
        var token = IdempotencyToken.New();
        AreaDto? created = null;
        var ok = await Run(async ct =>
        {
            created = await IdempotentRetry.RunAsync(token, t => Ctx.Api.QuickTablesAsync(request, t, ct), ct: ct);
        });
        if (!ok || created is null)
        {
            return;
        }

        // Closing the form first raises the layout through OnFormOpenChanged. The reload then
        // selects the new area.
        FormOpen = false;
        await ReloadAsync(created.Id);
        Message = string.Format("\"{0}\" açıldı: {1} masa.", created.Name, created.Tables.Count);
    }

    [RelayCommand]
    private async Task AddTablesAsync()
    {
        // Captured before any await, so the request and the reselection target the area that was
        // selected when the command started.
        var area = SelectedArea;
        if (area is null || !Guard())
        {
            return;
        }

        if (!ReadNumbers(AddCount, AddStart, AddCapacity, AddPrefix, out var count, out var start, out var capacity))
        {
            return;
        }

        // Setting AreaId instead of AreaName sends tables to the existing area.
        var request = new QuickTablesRequest
        {
            AreaId = area.Id,
            TableCount = count,
            StartNumber = start,
            Prefix = AddPrefix,
            Capacity = capacity,
        };
        var token = IdempotencyToken.New();
        AreaDto? updated = null;
        var ok = await Run(async ct =>
        {
            updated = await IdempotentRetry.RunAsync(token, t => Ctx.Api.QuickTablesAsync(request, t, ct), ct: ct);
        });
        if (!ok || updated is null)
        {
            return;
        }

        // Reselecting the area runs OnSelectedAreaChanged, which recomputes NextNumber, so the add
        // form moves on to the next free number.
        await ReloadAsync(area.Id);
        // Reports the requested count, not a count read back from the server.
        Message = string.Format("{0} masa eklendi.", count);
    }

    [RelayCommand]
    private async Task RenameAreaAsync()
    {
        var area = SelectedArea;
        if (area is null || !Guard())
        {
            return;
        }

        // A cancelled dialog (null), blank text or an unchanged name ends without a request.
        var name = (await Ctx.Dialogs.AskTextAsync("Salonun yeni adı", area.Name, 60))?.Trim();
        if (string.IsNullOrEmpty(name) || name == area.Name)
        {
            return;
        }

        // The area itself is excluded from the check, so a change that only alters letter case,
        // such as "salon" to "Salon", is accepted.
        if (_areas.Any(a => a.Id != area.Id && string.Equals(a.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            Error = string.Format("\"{0}\" adında bir salon zaten var.", name);
            return;
        }

        // SortOrder and ServiceChargePercent are copied from the loaded area so they are sent back
        // unchanged next to the new name.
        var request = new AreaRequest
        {
            Name = name,
            SortOrder = area.Dto.SortOrder,
            ServiceChargePercent = area.Dto.ServiceChargePercent,
            IsActive = true,
        };
        if (!await Run(ct => Ctx.Api.SaveAreaAsync(area.Id, request, ct)))
        {
            return;
        }

        await ReloadAsync(area.Id);
        Message = string.Format("Kaydedildi: {0}", name);
    }

    [RelayCommand]
    private async Task CopyAreaAsync()
    {
        var area = SelectedArea;
        if (area is null || !Guard())
        {
            return;
        }

        // Offers a unique name, for example "Teras 2" when copying "Teras". The user can still
        // type a taken name, which the check below rejects.
        var name = (await Ctx.Dialogs.AskTextAsync("Yeni salonun adı", UniqueAreaName(area.Name), 60))?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        if (_areas.Any(a => string.Equals(a.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            Error = string.Format("\"{0}\" adında bir salon zaten var.", name);
            return;
        }

        // The table prefix is suggested from the new area's name. The server decides which tables
        // get copied.
        var request = new CopyAreaRequest { Name = name, Prefix = FloorTemplates.SuggestedPrefix(name, false) };
        var token = IdempotencyToken.New();
        AreaDto? created = null;
        var ok = await Run(async ct =>
        {
            created = await IdempotentRetry.RunAsync(token, t => Ctx.Api.CopyAreaAsync(area.Id, request, t, ct), ct: ct);
        });
        if (!ok || created is null)
        {
            return;
        }

        await ReloadAsync(created.Id);
        Message = string.Format("\"{0}\" açıldı ({1} masa, aynı kişi sayılarıyla).", created.Name, created.Tables.Count);
    }

    [RelayCommand]
    private async Task DeleteAreaAsync()
    {
        var area = SelectedArea;
        if (area is null || !Guard())
        {
            return;
        }

        // The count in the prompt is TableCount of the loaded row.
        if (!await Ctx.Dialogs.ConfirmAsync("Salonu sil",
            string.Format("\"{0}\" ve içindeki {1} masa kaldırılsın mı? Geçmiş adisyonlar etkilenmez.", area.Name, area.TableCount),
            "Sil", "Vazgeç", true))
        {
            return;
        }

        bool qrPrinted = false;
        if (!await Run(async ct =>
        {
            // The exception is caught inside the lambda, so Run reports success. The flag tells
            // that case apart from a real deletion.
            try { await Ctx.Api.DeleteAreaAsync(area.Id, false, ct); }
            catch (ApiException ex) when (ex.Code == "table_qr_printed") { qrPrinted = true; }
        }))
        {
            return;
        }

        if (qrPrinted)
        {
            if (!await Ctx.Dialogs.ConfirmAsync("Bu masanın QR kartı var",
                string.Format("Bu salondaki masaların QR kartları geçersiz olur. Yine de \"{0}\" ve {1} masası kalıcı olarak silinsin mi?\n\nQR kartlarını korumak için masaları tek tek pasifleştirebilirsiniz.", area.Name, area.TableCount),
                "Yine de kalıcı sil", "Vazgeç", true))
                return;
            // The second call passes true after the user confirms that QR cards will stop working.
            if (!await Run(ct => Ctx.Api.DeleteAreaAsync(area.Id, true, ct)))
                return;
        }

        // Clearing the selection before the reload makes LoadAsync fall back to the first area
        // instead of searching for the deleted id.
        SelectedArea = null;
        await ReloadAsync();
        Message = string.Format("\"{0}\" kaldırıldı.", area.Name);
    }

    /// <summary>Masa güncelleme isteğini mevcut masanın alanlarından kurar; verilen ad ya da
    /// kapasite mevcut değerin yerine geçer.</summary>
    private TableRequest RequestOf(TableDto t, string? name = null, int? capacity = null) => new()
    {
        AreaId = t.AreaId,
        Name = name ?? t.Name,
        Capacity = capacity ?? t.Capacity,
        SortOrder = t.SortOrder,
        PosX = t.PosX,
        PosY = t.PosY,
        IsActive = true,
    };

    [RelayCommand]
    private async Task CommitTableNameAsync(FloorTableRow? row)
    {
        if (row is null)
        {
            return;
        }

        var name = row.NameText.Trim();
        if (name == row.Dto.Name)
        {
            return;
        }

        if (name.Length == 0 || name.Length > 30)
        {
            Error = "Masa adı boş olamaz.";
            row.NameText = row.Dto.Name;
            return;
        }

        if (!Guard())
        {
            row.NameText = row.Dto.Name;
            return;
        }

        TableDto? saved = null;
        var ok = await Run(async ct =>
        {
            saved = await Ctx.Api.SaveTableAsync(row.Id, RequestOf(row.Dto, name: name), ct);
        });
        if (!ok || saved is null)
        {
            row.NameText = row.Dto.Name;
            return;
        }

        // Only the saved name is taken from the server reply. The rest of the row keeps its local
        // data.
        row.Apply(row.Dto with { Name = saved.Name });
        Message = string.Format("Masa adı \"{0}\" oldu.", saved.Name);
    }

    [RelayCommand]
    private async Task CommitCapacityAsync(FloorTableRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (!int.TryParse(row.CapacityText, out var capacity) || capacity is < 1 or > 99)
        {
            Error = "Rakamla yazın, örnek: 85 ya da 85,50.";
            row.CapacityText = row.Dto.Capacity.ToString(Money.Turkish);
            return;
        }

        if (capacity == row.Dto.Capacity)
        {
            return;
        }

        if (!Guard())
        {
            row.CapacityText = row.Dto.Capacity.ToString(Money.Turkish);
            return;
        }

        TableDto? saved = null;
        var ok = await Run(async ct =>
        {
            saved = await Ctx.Api.SaveTableAsync(row.Id, RequestOf(row.Dto, capacity: capacity), ct);
        });
        if (!ok || saved is null)
        {
            return;
        }

        row.Apply(row.Dto with { Capacity = saved.Capacity });
        Message = string.Format("Kaydedildi: {0}", row.Dto.Name);
    }

    [RelayCommand]
    private async Task DeleteTableAsync(FloorTableRow? row)
    {
        if (row is null || !Guard())
        {
            return;
        }

        if (!await Ctx.Dialogs.ConfirmAsync("Masayı sil",
            string.Format("\"{0}\" kaldırılsın mı? Geçmiş adisyonlar etkilenmez.", row.Dto.Name),
            "Sil", "Vazgeç", true))
        {
            return;
        }

        // The first attempt passes false. The table_qr_printed reply switches to the choice dialog
        // below, and other errors are handled by Run.
        bool qrPrinted = false;
        if (!await Run(async ct =>
        {
            try { await Ctx.Api.DeleteTableAsync(row.Id, false, ct); }
            catch (ApiException ex) when (ex.Code == "table_qr_printed") { qrPrinted = true; }
        }))
        {
            return;
        }

        if (qrPrinted)
        {
            // QR kartı basılmış masada önce pasifleştirme önerilir; kalıcı silme ayrıca onay ister.
            var choice = await Ctx.Dialogs.ChooseAsync(
                "Bu masanın QR kartı var",
                "Bu masanın QR kartı geçersiz olur. Silmek yerine pasifleştirin.\n\nPasif masa salonda görünmez; masadaki QR kartı çalışmaya devam eder ve istediğinizde yeniden etkinleştirirsiniz.",
                new[] { "Pasifleştir", "Yine de kalıcı sil" },
                0, 1);

            // Option 0 deactivates the table instead of deleting it. After the reload it shows up
            // in the passive list.
            if (choice == 0)
            {
                if (!await Run(ct => Ctx.Api.DeactivateTableAsync(row.Id, ct)))
                    return;
                await ReloadAsync(SelectedArea?.Id);
                Message = string.Format("\"{0}\" pasifleştirildi; QR kartı geçerli.", row.Dto.Name);
                return;
            }

            // Any result other than 0 or 1 ends without changes.
            if (choice != 1)
                return;

            if (!await Ctx.Dialogs.ConfirmAsync("Kalıcı silme",
                string.Format("\"{0}\" kalıcı olarak silinecek ve masadaki QR kartı artık çalışmayacak. Emin misiniz?", row.Dto.Name),
                "Yine de kalıcı sil", "Vazgeç", true))
                return;
            if (!await Run(ct => Ctx.Api.DeleteTableAsync(row.Id, true, ct)))
                return;
        }

        // Reached after a normal delete or a confirmed forced delete. Both reload the current
        // area.
        await ReloadAsync(SelectedArea?.Id);
        Message = string.Format("\"{0}\" kaldırıldı.", row.Dto.Name);
    }

    [RelayCommand]
    private async Task ActivateTableAsync(PassiveTableRow? row)
    {
        // The reload rebuilds both the area tables and the passive list from the server.
        if (row is null || !Guard())
        {
            return;
        }

        if (!await Run(ct => Ctx.Api.ActivateTableAsync(row.Id, ct)))
        {
            return;
        }

        await ReloadAsync(SelectedArea?.Id);
        Message = string.Format("\"{0}\" yeniden etkin.", row.Name);
    }

    [ObservableProperty]
    private bool _rentEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TcExample))]
    private bool _tcEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TcExample))]
    private TimeChargeProductChoice? _tcProduct;

    public System.Collections.ObjectModel.ObservableCollection<TimeChargeProductChoice> TcProducts { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<TableRentRow> TcTables { get; } = new();
    /// <summary>
    /// Allowed unit lengths in minutes. LoadTimeCharge falls back to 60 for any other stored value.
    /// </summary>
    public IReadOnlyList<int> TcUnits { get; } = new[] { 60, 30, 15 };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TcExample))]
    private int _tcUnit = 60;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TcExample))]
    private string _tcTolerance = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TcExample))]
    private string _tcMinimum = "1";

    [ObservableProperty]
    private bool _tcAutoStart = true;

    public bool TcNoProducts => TcProducts.Count == 0;
    /// <summary>
    /// Empty while tolerance or minimum is invalid. Without a selected product, 200 serves as the
    /// sample price.
    /// </summary>
    public string TcExample
    {
        get
        {
            if (!TryReadTimeCharge(out var tolerance, out var minimum))
            {
                return string.Empty;
            }

            var price = TcProduct?.Product.Price ?? 200m;
            return TimeChargeTexts.Example(TcUnit, tolerance, minimum, price);
        }
    }

    /// <summary>
    /// Only active products with a fixed price are offered, sorted by name. An API error leaves the
    /// list empty, and TcNoProducts reports that.
    /// </summary>
    private async Task LoadTimeChargeProductsAsync(FloorDto floor, CancellationToken ct)
    {
        RentEnabled = floor.TableRentEnabled;

        IReadOnlyList<ProductDto> products;
        try { products = await Ctx.Api.GetProductsAsync(ct); }
        catch (ApiException) { products = Array.Empty<ProductDto>(); }

        var previous = TcProduct?.Id;
        TcProducts.Clear();
        foreach (var p in products.Where(p => p.IsActive && !p.IsOpenPrice).OrderBy(p => p.Name, StringComparer.CurrentCulture))
        {
            TcProducts.Add(new TimeChargeProductChoice(p));
        }

        OnPropertyChanged(nameof(TcNoProducts));
        // The earlier choice is looked up again by id among the new objects. It becomes null if
        // that product is no longer offered.
        if (previous is { } id)
        {
            TcProduct = TcProducts.FirstOrDefault(x => x.Id == id);
        }
    }

    [RelayCommand]
    private async Task ToggleRentAsync()
    {
        // The toggle has already changed RentEnabled through binding. On missing permission or a
        // failed call it is flipped back, so the switch matches the server.
        var enabled = RentEnabled;
        if (!Guard() || !await Run(ct => Ctx.Api.SetTableRentAsync(enabled, ct)))
        {
            RentEnabled = !enabled;
            return;
        }
        Message = enabled ? "Masa kirası açıldı. Salon ya da masa seçip ücret ürününü bağlayın." : "Masa kirası kapatıldı.";
    }

    /// <summary>Satırın kendi masa kirası seçimini yalnız o masa için kaydeder.</summary>
    private async Task SaveTableRentAsync(TableRentRow row)
    {
        var choice = row.Selected;
        if (choice is null || !Guard())
        {
            return;
        }

        // Sends the whole table with the row's mode and product. Inherit and Off carry a null
        // ProductId.
        var request = new TableRequest
        {
            AreaId = row.Dto.AreaId,
            Name = row.Dto.Name,
            Capacity = row.Dto.Capacity,
            SortOrder = row.Dto.SortOrder,
            PosX = row.Dto.PosX,
            PosY = row.Dto.PosY,
            IsActive = true,
            TimeCharge = new TableTimeChargeRequest { Mode = choice.Mode, ProductId = choice.ProductId },
        };

        TableDto? saved = null;
        if (!await Run(async ct => saved = await Ctx.Api.SaveTableAsync(row.Dto.Id, request, ct)) || saved is null)
        {
            return;
        }

        row.Dto = row.Dto with { TimeChargeMode = choice.Mode, TimeChargeProductId = choice.ProductId };
        Message = string.Format("{0}: masa kirası kaydedildi.", row.Name);
    }

    private bool TryReadTimeCharge(out Int32 tolerance, out Int32 minimum)
    {
        // Set before the chained checks because && may skip the TryParse that assigns it. With
        // unit 15, tolerance 14 passes and 15 fails. The minimum must be 1–24.
        minimum = 0;
        return int.TryParse(TcTolerance, out tolerance)
               && tolerance >= 0 && tolerance < TcUnit
               && int.TryParse(TcMinimum, out minimum) && minimum is >= 1 and <= 24;
    }

    /// <summary>
    /// Loads the area's time charge into the form (no area or no settings gives the defaults: off,
    /// hourly, no tolerance, one unit, automatic start) and lists its tables with their own choice.
    /// </summary>
    private void LoadTimeCharge(FloorAreaRow? area)
    {
        var tc = area?.Dto.TimeCharge;
        // The area counts as enabled only when it has a product id.
        TcEnabled = tc?.ProductId is not null;
        // A stored product that is missing from TcProducts, such as an inactive or open-price one,
        // gives null here while TcEnabled stays true. Saving then asks for a product.
        TcProduct = TcProducts.FirstOrDefault(p => p.Id == tc?.ProductId);
        TcUnit = tc is { } set && TcUnits.Contains(set.UnitMinutes) ? set.UnitMinutes : 60;
        TcTolerance = (tc?.ToleranceMinutes ?? 0).ToString(Money.Turkish);
        TcMinimum = (tc?.MinimumUnits ?? 1).ToString(Money.Turkish);
        TcAutoStart = tc?.AutoStart ?? true;
        TcTables.Clear();
        if (area is null) return;
        // One shared list for all rows: Inherit, Off, then one Custom entry for each offered
        // product.
        IReadOnlyList<TableRentChoice> choices =
        [
            new(TableTimeChargeMode.Inherit, null, "Salonun ayarı"),
            new(TableTimeChargeMode.Off, null, "Bu masada kira yok"),
            .. TcProducts.Select(p => new TableRentChoice(TableTimeChargeMode.Custom, p.Id, p.Text)),
        ];
        foreach (var t in area.Dto.Tables) TcTables.Add(new TableRentRow(t, choices, SaveTableRentAsync));
    }

    [RelayCommand]
    private async Task SaveTimeChargeAsync()
    {
        var area = SelectedArea;
        if (area is null || !Guard())
        {
            return;
        }

        if (TcEnabled && TcProduct is null)
        {
            Error = "Ücret ürününü seçin.";
            return;
        }

        if (!TryReadTimeCharge(out var tolerance, out var minimum))
        {
            Error = "Tolerans birimden küçük, en az birim 1–24 olmalı.";
            return;
        }

        var request = new AreaRequest
        {
            Name = area.Name,
            SortOrder = area.Dto.SortOrder,
            ServiceChargePercent = area.Dto.ServiceChargePercent,
            IsActive = true,
            TimeCharge = new AreaTimeChargeRequest
            {
                ProductId = TcEnabled ? TcProduct!.Id : null,
                UnitMinutes = TcUnit,
                ToleranceMinutes = tolerance,
                MinimumUnits = minimum,
                AutoStart = TcAutoStart,
            },
        };
        if (!await Run(ct => Ctx.Api.SaveAreaAsync(area.Id, request, ct)))
        {
            return;
        }

        await ReloadAsync(area.Id);
        Message = TcEnabled ? "Masa kirası kaydedildi." : "Bu salonda masa kirası kapatıldı.";
    }

    /// <summary>
    /// Runs whenever the selection changes, and LoadAsync also calls it directly for null. It
    /// rebuilds the table rows, resets the add form from NextNumber with a count of 1, and reloads
    /// the time-charge form.
    /// </summary>
    partial void OnSelectedAreaChanged(FloorAreaRow? value)
    {
        Tables.Clear();
        foreach (var t in value?.Dto.Tables ?? Array.Empty<TableDto>())
        {
            Tables.Add(new FloorTableRow(t));
        }

        var (prefix, start) = NextNumber(value);
        AddPrefix = prefix;
        AddStart = start.ToString(Money.Turkish);
        AddCount = "1";

        // Ekleme formunda varsayılan kapasiteyi diğer salonlardan değil, o anki salondaki son
        // masadan al — bar'da 2 kişilik masa ekliyorsak, bir sonraki de büyük gelmesin.
        AddCapacity = (value?.Dto.Tables.LastOrDefault()?.Capacity ?? 4).ToString(Money.Turkish);

        LoadTimeCharge(value);
        RaiseLayout();
    }

    /// <summary>
    /// FormOpen feeds ShowEmptyState, ShowDetail and ShowList.
    /// </summary>
    partial void OnFormOpenChanged(bool value) => RaiseLayout();

    /// <summary>
    /// The second argument is true while no area exists yet, matching the call in NewArea.
    /// </summary>
    partial void OnNewAreaNameChanged(string value)
    {
        if (!_prefixTouched)
        {
            SetPrefixQuietly(FloorTemplates.SuggestedPrefix(value, _areas.Count == 0));
        }
    }

    /// <summary>
    /// The previews are computed from these fields, so each change raises the matching preview.
    /// </summary>
    partial void OnNewCountChanged(string value) => OnPropertyChanged(nameof(NewPreview));
    partial void OnNewPrefixChanged(string value) => OnPropertyChanged(nameof(NewPreview));
    partial void OnNewStartChanged(string value) => OnPropertyChanged(nameof(NewPreview));
    partial void OnAddCountChanged(string value) => OnPropertyChanged(nameof(AddPreview));
    partial void OnAddPrefixChanged(string value) => OnPropertyChanged(nameof(AddPreview));
    partial void OnAddStartChanged(string value) => OnPropertyChanged(nameof(AddPreview));
}
