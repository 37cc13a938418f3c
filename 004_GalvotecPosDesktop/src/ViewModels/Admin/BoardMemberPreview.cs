/*
 * Bundles a name, text and board preview model, optionally with a screen id.
 */
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed record BoardMemberPreview(
    string Name,
    string Text,
    BoardPreviewModel Model,
    Guid ScreenId = default);
