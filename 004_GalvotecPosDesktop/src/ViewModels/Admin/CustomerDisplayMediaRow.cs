/*
 * Wraps a customer display media DTO as a row, turning its file name, kind and byte size into
 * display text.
 */
using System;
using Galvotec.Pos.Contracts.CustomerDisplay;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed record CustomerDisplayMediaRow(Galvotec.Pos.Contracts.CustomerDisplay.CustomerDisplayMediaDto Dto)
{
    public string Title => Dto.FileName;
    /// <summary>
    /// Any kind other than Video or Logo shows as "Görsel".
    /// </summary>
    public string KindText => Dto.Kind switch
    {
        Galvotec.Pos.Contracts.CustomerDisplay.CustomerDisplayMediaKind.Video => "Video",
        Galvotec.Pos.Contracts.CustomerDisplay.CustomerDisplayMediaKind.Logo => "Logo",
        _ => "Görsel"
    };
    /// <summary>
    /// Below 1 MiB this shows whole KB rounded down, at least 1, so 500 bytes gives "1 KB"; larger
    /// sizes show MB with one decimal, so 1572864 bytes gives "1.5 MB".
    /// </summary>
    public string SizeText => Dto.SizeBytes < 1024 * 1024 ? $"{Math.Max(1, Dto.SizeBytes / 1024)} KB" : $"{Dto.SizeBytes / 1024d / 1024d:0.0} MB";
}
