namespace Galvotec.Pos.Printing.Labels;

/// <summary>İçeceğin sıcak / soğuk simgesi; bilinmiyorsa simge çizilmez.</summary>
public enum CupTemperature
{
    Unknown,
    Hot,
    Cold,
}
