/*
 * Checks what a plain start shows: a visible menu with a guest player label, and an exclusive
 * dialog that reports the alpha as expired and requests quitting once it is confirmed.
 */
using System.Linq;
using Godot;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheStartShowsTheMenuAndTheExpiredAlphaHoldsIt()
    {
        using var game = new GameFixture();
        var menu = game.Get<MainMenu>("MainMenu");
        Assert.True(menu.Visible);
        Assert.Contains(menu.FindChildren("*", "Label", true, false).OfType<Label>(), l => l.Text.StartsWith("👤 Gast-Spieler #"));
        var alpha = menu.FindChildren("*", "AcceptDialog", true, false).OfType<AcceptDialog>().Single(d => d.Title.Contains("Alpha abgelaufen"));
        Assert.True(alpha.Visible && alpha.Exclusive);
        alpha.EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.True(game.Tree.QuitRequested);
    }
}
