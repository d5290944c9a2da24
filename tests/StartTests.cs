using Godot;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainCreatesEveryManagerAndShowsTheMenu()
    {
        using var game = new GameFixture();
        foreach (var name in new[] { "GameManager", "InputManager", "Settings", "CommunityGoalManager", "AccountManager",
                                     "LiveMatchManager", "AchievementManager", "ProfileManager", "MainMenu" })
            Assert.NotNull(game.Main.GetNodeOrNull("/root/Main/" + name));
        Assert.True(game.Get<MainMenu>("MainMenu").Visible);
    }
}
