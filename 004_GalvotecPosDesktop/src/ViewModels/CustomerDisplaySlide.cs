/*
 * Holds one customer display slide: a media path and whether it is video.
 */
namespace Galvotec.Pos.Desktop.ViewModels;

public sealed record CustomerDisplaySlide(string Path, bool IsVideo);
