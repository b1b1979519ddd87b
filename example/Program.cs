using System;

/// <summary>
/// The start: loads MainMenu and plays the game from typed commands, one a line, until quit, the
/// end of the input, or Application.Quit.
/// </summary>
public static class Program
{
    public static void Main()
    {
        var player = new Player();
        Console.WriteLine(Player.Usage);
        string line;
        while ((line = Console.ReadLine()) != null && player.Run(line)) { }
    }
}
