/*
 * Builds admin route strings by joining fixed pieces from baa.gaz with the given id, which appears
 * in its default hyphenated Guid form.
 */
using System;

namespace Galvotec.Pos.Desktop.Services.Api;

public static class AdminRoutes
{
    public static string UserUnlock(Guid id) => $"{baa.gaz.Vo()}{baa.gaz.VP()}{id}{baa.gaz.Vp()}";

    public static string Device(Guid id) => $"{baa.gaz.VQ()}{baa.gaz.VP()}{id}";

    /// <summary>
    /// Same pieces as UserUnlock except the leading one, and also Device plus a trailing piece.
    /// </summary>
    public static string DeviceUnlock(Guid id) => $"{baa.gaz.VQ()}{baa.gaz.VP()}{id}{baa.gaz.Vp()}";

    public static string AccountPayments(Guid id) => $"{baa.gaz.Vq()}{baa.gaz.VP()}{id}{baa.gaz.VR()}";
}
