using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;

namespace Galvotec.Pos.Desktop.Services.QrMenu;

/// <summary>
/// Masa istekleri: canlı olayları dinler, istek listesini tutar ve her masa için açık istek sayısını
/// ve en öncelikli istek türünü verir.
/// </summary>
public sealed partial class QrRequestCenter : ObservableObject
{
   private readonly IRealtimeService _realtime;
   private readonly ISessionContext _session;
   private readonly ILicenseState? _license;
   private readonly IQrRequestAlert _alert;
   private readonly ObservableCollection<QrRequestItem> _items = [];
   private bool _attached;
   [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOpen), nameof(OpenText))] private int _openCount;

   public QrRequestCenter(IRealtimeService realtime, ISessionContext session, IQrRequestAlert alert,
      ILicenseState? license = null)
   {
      _realtime = realtime;
      _session = session;
      _alert = alert;
      _license = license;
   }

   /// <summary>İstekler: açıklar önce, yeniden eskiye.</summary>
   public ObservableCollection<QrRequestItem> Items => _items;

   /// <summary>Açık istek var mı.</summary>
   public bool HasOpen => OpenCount > 0;

   /// <summary>Açık istek sayısının metni.</summary>
   public string OpenText => QrRequestTexts.OpenCount(OpenCount);

   /// <summary>
   /// Bu makinede istekler görünür mü? Görüntüleme yetkisi ve QR menü lisans modülü gerekir;
   /// lisans durumu yoksa yalnız yetkiye bakılır.
   /// </summary>
   public bool Available => _session.Has(Permission.OrderCreate)
      && (_license?.HasModule(LicensedModule.QrMenu) ?? true);

   /// <summary>Liste değişti (masa rozetleri ve yönetim ekranı için).</summary>
   public event Action? Changed;

   /// <summary>Canlı bir istek olayı geldi; yönetim ekranı bunu dinleyip listesini yeniler.</summary>
   public event Action<TableRequestEvent>? RefreshRequested;

   /// <summary>
   /// Canlı kanalın istek olaylarına bir kez bağlanır. Olaylar yalnız istekler bu makinede görünürse işlenir;
   /// yeni istekte ayrıca uyarı verilir.
   /// </summary>
   public void Attach()
   {
      if (_attached)
      {
         return;
      }

      // The flag is set before subscribing. A second call returns early and never adds the
      // handlers twice, which would double alerts. There is no matching detach.
      _attached = true;
      _realtime.TableRequestReceived += OnReceived;
      _realtime.TableRequestChanged += OnChanged;
   }

   /// <summary>Bir masadaki açık istek sayısı.</summary>
   public int OpenCountFor(Guid tableId) =>
      Snapshot().Count(i => i.IsOpen && i.TableId == tableId);

   /// <summary>Bir masanın en öncelikli açık isteği: hazır sipariş &gt; hesap &gt; diğerleri.</summary>
   public QrTableRequestKind? TopKindFor(Guid tableId) =>
      Snapshot().Where(i => i.IsOpen && i.TableId == tableId).Select(i => (QrTableRequestKind?)i.Kind)
         .OrderByDescending(k => k is QrTableRequestKind.Order ? 3 : k is QrTableRequestKind.Bill ? 2 : 1)
         .FirstOrDefault();

   /// <summary>İstekleri sunucudan yükler; istekler bu makinede görünmüyorsa listeyi boşaltır.</summary>
   public async Task LoadAsync(IPosApi api, CancellationToken ct)
   {
      if (!Available)
      {
         // Clearing the list keeps requests loaded under an earlier permission or license from
         // staying visible. Replace still raises Changed so badges reset.
         Replace([]);
         return;
      }

      Replace(await api.GetQrRequestsAsync(ct));
   }

   /// <summary>
   /// Tek bir isteği listeye uygular: aynı istek varsa yerindeki satırı günceller, yoksa başa ekler.
   /// </summary>
   public void Apply(QrTableRequestDto dto)
   {
      // Apply, Replace and Snapshot lock the same collection instance, so a snapshot never sees a
      // half-rebuilt list. Collection change events fire inside the lock on the calling thread.
      lock (Items)
      {
         var mevcut = Items.FirstOrDefault(i => i.Id == dto.Id);
         if (mevcut is null)
         {
            // New requests go to the top without re-sorting, so the open-first order is only fully
            // restored by the next Replace.
            Items.Insert(0, new QrRequestItem(dto));
         }
         else
         {
            mevcut.Dto = dto;
         }

         OpenCount = Items.Count(i => i.IsOpen);
      }

      // Raised outside the lock so handlers can call Snapshot or OpenCountFor without holding it.
      Changed?.Invoke();
   }

   public IReadOnlyList<QrRequestItem> Snapshot()
   {
      lock (Items)
      {
         return [.. Items];
      }
   }

   private void OnReceived(object? sender, TableRequestEvent e)
   {
      if (!Available)
      {
         return;
      }

      // Only a new request plays the alert. Changes to an existing request go through OnChanged
      // and stay silent.
      _alert.Notify(e.Kind, e.TableName);
      RefreshRequested?.Invoke(e);
   }

   private void OnChanged(object? sender, TableRequestEvent e)
   {
      if (!Available)
      {
         return;
      }

      RefreshRequested?.Invoke(e);
   }

   /// <summary>Listeyi yenisiyle değiştirir. Aynı kimlikli istek için mevcut satır nesnesi korunur ve
   /// yeni kayıtla güncellenir.</summary>
   public void Replace(IReadOnlyList<QrTableRequestDto> rows)
   {
      lock (Items)
      {
         // ToDictionary throws on duplicate Ids, so Items must hold each Id once. Apply keeps that
         // by updating in place instead of inserting again.
         var mevcut = Items.ToDictionary(i => i.Id);
         // Open requests come first, then newest first within each group, matching the order
         // documented on Items.
         var yeni = rows.OrderByDescending(r => r.IsOpen).ThenByDescending(r => r.CreatedAt)
            .Select(r =>
            {
               if (!mevcut.TryGetValue(r.Id, out var kalan))
               {
                  return new QrRequestItem(r);
               }

               // The existing row object is reused so bindings and selection on it survive the
               // reload. Only its Dto changes.
               kalan.Dto = r;
               return kalan;
            }).ToList();

         Items.Clear();
         foreach (var item in yeni)
         {
            Items.Add(item);
         }

         OpenCount = Items.Count(i => i.IsOpen);
      }

      Changed?.Invoke();
   }
}
