namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Zilin kalıcı tercihleri: ipucu gösterildi mi, hangi bilgi bildirimleri görüldü.</summary>
public interface IBellPreferences
{
    bool HintShown { get; }
    void MarkHintShown();
    bool IsSeen(string key);
    void MarkSeen(string key);
}
