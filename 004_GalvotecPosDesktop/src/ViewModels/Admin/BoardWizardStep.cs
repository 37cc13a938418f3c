namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ekran ekleme sihirbazının adımları, akış sırasıyla.</summary>
public enum BoardWizardStep
{
    Code,
    Orientation,
    Rotation,
    Group,
    Content,
    Done
}
