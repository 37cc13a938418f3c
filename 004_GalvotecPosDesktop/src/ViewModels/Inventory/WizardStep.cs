namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Envanter kurulum sihirbazının adımları.</summary>
public enum WizardStep
{
    /// <summary>
    /// Numbering starts at one, so the default value zero matches no step.
    /// </summary>
    Products = 1,
    Opening = 2,
    Done = 3
}
