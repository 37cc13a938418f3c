using System.Globalization;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Liste satırı — GALVOTEC Destek göndereni çıplak GUID yerine GALVOTEC + onaylayan + bağlantı numarası olarak gösterilir.</summary>
public sealed record RemoteSessionRow(Galvotec.Pos.Contracts.Health.RemoteSupportSessionDto Dto)
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The connection number is appended only when ConnectionId is present. Modes other than
    /// "galvotec-destek" show the staff name instead.
    /// </summary>
    public string Title => Dto.Mode == "galvotec-destek"
        ? "GALVOTEC Destek · onaylayan " + Dto.ApprovedBy +
          (Dto.ConnectionId is null ? "" : " · no " + Galvotec.Destek.Kod16DestekProcess.FormatId(Dto.ConnectionId))
        : Dto.StaffName + " · onaylayan " + Dto.ApprovedBy;

    /// <summary>
    /// For a closed session with no EndedAt, the end time falls back to ExpiresAt. All times are
    /// shown in local time with the Turkish culture, for example "05.03 14:20 – 15:00".
    /// </summary>
    public string Period => Dto.IsActive
        ? "Açık — " + Dto.ExpiresAt.ToLocalTime().ToString("HH:mm", Tr) + "'e kadar"
        : Dto.StartedAt.ToLocalTime().ToString("dd.MM HH:mm", Tr) + " – " +
          (Dto.EndedAt ?? Dto.ExpiresAt).ToLocalTime().ToString("HH:mm", Tr);

    public bool IsActive => Dto.IsActive;
}
