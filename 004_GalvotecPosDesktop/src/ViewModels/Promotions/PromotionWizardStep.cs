/*
 * Promotion wizard stages, in declared order from template through preview to saving.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>Promosyon sihirbazının aşamaları.</summary>
public enum PromotionWizardStep
{
    Template,
    Target,
    Reward,
    Schedule,
    Priority,
    Preview,
    Save
}
