/*
 * Wraps a connection card DTO for display, passing its text fields straight through and turning
 * its state into a kind string through ConnectionsTexts.
 */
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Bağlantılar sekmesinde gösterilen tek bir kart.</summary>
public sealed record ConnectionCardModel(ConnectionCardDto Card)
{
    public string Key => Card.Key;
    public string Title => Card.Title;
    public string StateText => Card.StateText;
    public string Summary => Card.Summary;
    public string NextStep => Card.NextStep;
    public string StateKind => ConnectionsTexts.StateKind(Card.State);
}
