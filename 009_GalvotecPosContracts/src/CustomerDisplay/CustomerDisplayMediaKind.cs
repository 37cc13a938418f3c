namespace Galvotec.Pos.Contracts.CustomerDisplay;

public enum CustomerDisplayMediaKind
{
    Logo = 1,
    Image = 2,
    Video = 3
}
