namespace LantaVia;

/// <summary>A game the launcher offers, as launcher.json names it.</summary>
public class GameConfig
{
    /// <summary>The short name of the game, used by --game and for its install folder.</summary>
    public string Id { get; set; } = "";

    /// <summary>The name the user sees.</summary>
    public string Name { get; set; } = "";

    /// <summary>The game's program file in its install folder.</summary>
    public string ExeName { get; set; } = "";
}
